using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

public partial class ModelAlignmentProcessor
{
	/// <summary>
	/// The printer preset selected when the step was prepared; the undo selects it again.
	/// </summary>
	private string _selectedPrinterPresetBackup;

	private void BackupSelectedPrinterPreset()
	{
		_selectedPrinterPresetBackup = PrinterPresetLibrary.SingleInstance.SelectedPresetName;
	}

	private void RestoreSelectedPrinterPreset()
	{
		PrinterPresetLibrary.SingleInstance.SelectedPresetName = _selectedPrinterPresetBackup;
	}

	/// <summary>
	/// Whether the two objects' meshes (world coordinates) intersect: their bounding boxes overlap
	/// and, with exact, an edge of a triangle of one crosses a triangle of the other.
	/// </summary>
	public static unsafe bool intersect(ViewerObject objectOne, ViewerObject objectTwo, bool exact)
	{
		if (objectOne == null || objectTwo == null || objectOne.GetMesh() == null || objectTwo.GetMesh() == null)
			return false;
		ABox3 a = objectOne.BoundingBox, b = objectTwo.BoundingBox;
		if (a.Max.x < b.Min.x || b.Max.x < a.Min.x || a.Max.y < b.Min.y || b.Max.y < a.Min.y || a.Max.z < b.Min.z || b.Max.z < a.Min.z)
			return false;
		return !exact || EdgeCrossesTriangle(objectOne, objectTwo) || EdgeCrossesTriangle(objectTwo, objectOne);
	}

	private static unsafe bool EdgeCrossesTriangle(ViewerObject edges, ViewerObject triangles)
	{
		DentalBase.IMesh* e = edges.GetMesh(), t = triangles.GetMesh();
		Vec3[] ev = edges.GetVerticesInWorld(), tv = triangles.GetVerticesInWorld();
		for (int i = 0; i < e->TriangleCount; i++)
			for (int k = 0; k < 3; k++)
			{
				Vec3 p = ev[e->Triangles[3 * i + k]], q = ev[e->Triangles[3 * i + (k + 1) % 3]];
				for (int j = 0; j < t->TriangleCount; j++)
					if (SegmentCrossesTriangle(p, q, tv[t->Triangles[3 * j]], tv[t->Triangles[3 * j + 1]], tv[t->Triangles[3 * j + 2]]))
						return true;
			}
		return false;
	}

	private static bool SegmentCrossesTriangle(Vec3 p, Vec3 q, Vec3 a, Vec3 b, Vec3 c)
	{
		Vec3 d = q - p, e1 = b - a, e2 = c - a;
		Vec3 h = d.Cross(e2);
		double det = e1.Dot(h);
		if (System.Math.Abs(det) < 1e-12)
			return false;
		Vec3 s = p - a;
		double u = s.Dot(h) / det;
		if (u < 0.0 || u > 1.0)
			return false;
		Vec3 r = s.Cross(e1);
		double v = d.Dot(r) / det;
		if (v < 0.0 || u + v > 1.0)
			return false;
		double f = e2.Dot(r) / det;
		return f >= 0.0 && f <= 1.0;
	}
}
