using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

public partial class LoadSecondDicomDatasetAndExtractMeshProcessor
{
	/// <summary>
	/// Takes the lowest and highest density of the second volume (MinDataValue, MaxDataValue), the range the
	/// threshold is chosen in.
	/// </summary>
	private void UpdateHistogramInformation()
	{
		DicomScan dicomScan = DicomScanInSecondaryScene;
		if (dicomScan == null)
		{
			return;
		}
		foreach (float density in dicomScan.Densities)
		{
			_minDataValue = System.Math.Min(_minDataValue, density);
			_maxDataValue = System.Math.Max(_maxDataValue, density);
		}
	}

	/// <summary>
	/// The smallest box, along the second volume's axes and in world coordinates, that holds the centres of its
	/// voxels at or above the threshold (MinimalEnclosingOBoxOfThresholdedSecondaryDicomData); the empty box when
	/// there are none. The voxels are read from the volume (a native copy of its image, when given, holds the same).
	/// </summary>
	private unsafe void UpdateMinimalEnclosingOBoxThresholdedSecondaryDicomData(VoxelationShort* imageData, float threshold)
	{
		DicomScan dicomScan = DicomScanInSecondaryScene;
		_minimalEnclosingOBoxOfThresholdedSecondaryDicomData = OBox3.EmptyBox;
		if (dicomScan == null)
		{
			return;
		}
		Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
		Vec3 max = new Vec3(double.MinValue, double.MinValue, double.MinValue);
		bool any = false;
		for (int k = 0; k < dicomScan.SizeZ; k++)
		{
			for (int j = 0; j < dicomScan.SizeY; j++)
			{
				for (int i = 0; i < dicomScan.SizeX; i++)
				{
					if (dicomScan[i, j, k] < threshold)
					{
						continue;
					}
					Vec3 p = dicomScan.Origin + new Vec3(i, j, k) * dicomScan.VoxelSize;
					min = new Vec3(System.Math.Min(min.x, p.x), System.Math.Min(min.y, p.y), System.Math.Min(min.z, p.z));
					max = new Vec3(System.Math.Max(max.x, p.x), System.Math.Max(max.y, p.y), System.Math.Max(max.z, p.z));
					any = true;
				}
			}
		}
		if (!any)
		{
			return;
		}
		Matrix4 m = dicomScan.MatrixToWorld;
		Vec3 half = (max - min) / 2.0;
		_minimalEnclosingOBoxOfThresholdedSecondaryDicomData = new OBox3(m.Mult((min + max) / 2.0), m.MultDirMatrix(new Vec3(half.x, 0, 0)), m.MultDirMatrix(new Vec3(0, half.y, 0)), m.MultDirMatrix(new Vec3(0, 0, half.z)));
	}

	/// <summary>
	/// Ends the step's work in the secondary scene: the working mesh is deleted, the threshold highlighting is
	/// turned off and the second volume is taken out of the secondary scene (it stays the case's).
	/// </summary>
	private void CleanUp()
	{
		if (ExtractedProsthesisMeshInSceneSecondary != null)
		{
			DeleteMesh(ExtractedProsthesisMeshInSceneSecondary);
			ExtractedProsthesisMeshInSceneSecondary = null;
		}
		TurnOffThresholdHighlighting();
		if (GetSecondaryScene() != null && DicomScanInSecondaryScene != null)
		{
			GetSecondaryScene().RemoveObject(DicomScanInSecondaryScene);
		}
	}
}
