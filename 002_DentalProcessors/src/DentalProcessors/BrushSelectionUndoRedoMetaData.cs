/*
 * The metadata side of BrushSelectionUndoRedo that its file calls: the deformation weights of a
 * part saved as mesh metadata under a name and read back, and the quick backup (the helper's
 * weights under id 0) saved as metadata under the default name.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors;

public partial class BrushSelectionUndoRedo
{
	/// <summary>
	/// Speichert die Deform-Gewichte des Parts unter dem angegebenen Namen als Metadaten.
	/// </summary>
	public void StoreTempValuesBackupAsMetaData(ViewerObject tp, string name)
	{
		if (tp != null)
		{
			tp.SetMeshData_DoubleArray(name, tp.GetDeformationWeights());
		}
	}

	/// <summary>
	/// Stellt die unter dem Namen gespeicherten Deform-Gewichte wieder her: ValueNotInizialized ohne
	/// Metadaten, ResultNotCommon wenn sie nicht mehr zum Mesh passen.
	/// </summary>
	public RetVal RestoreTempValuesBackupAsMetaData(ViewerObject tp, string name)
	{
		double[]? weights = tp?.GetMeshData_DoubleArray(name);
		if (weights == null)
		{
			return RetVal.ValueNotInizialized;
		}
		if (weights.Length != tp!.VertexCount)
		{
			return RetVal.ResultNotCommon;
		}
		tp.SetDeformationWeights(weights);
		return RetVal.Ok;
	}

	/// <summary>
	/// Speichert das Quick-Backup (Deform-Gewichte unter id 0) der Parts unter dem Standardnamen als
	/// Metadaten; die aktuellen Gewichte des Meshes bleiben dabei unverändert.
	/// </summary>
	private void StoreQuickBackupAsMetaData(List<ViewerObject>? parts)
	{
		if (parts == null || registration3DVertexPerfomanceFunctions == null)
		{
			return;
		}
		foreach (ViewerObject part in parts)
		{
			double[] current = part.GetDeformationWeights();
			if (registration3DVertexPerfomanceFunctions.RestoreMeshDeformationWeights(part, 0) == RetVal.Ok)
			{
				StoreTempValuesBackupAsMetaData(part, _TempValuesBackupMetaDataName);
				part.SetDeformationWeights(current);
			}
		}
	}
}
