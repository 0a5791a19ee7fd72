/*
 * Keeps three kinds of per-part backup. Texture-coordinate backups go through the parts' own
 * backup API. Deformation weights are held by a helper object under id 0, with a fallback copy
 * saved as mesh metadata under a configurable name. Vertex-data flags are kept in an in-memory
 * dictionary. Two boolean switches decide whether weights are restored when a brush is created and
 * stored when it is disposed. BackupAdditionalVertexDataFlags must run before
 * RestoreAdditionalVertexDataFlagsFromBackup, and Dispose drops any flag backup that was never
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;

namespace DentalProcessors;

/// <summary>
/// Erlaubt Rückgängigmachen und Wiederholen der Pinsel-Selektion durch Sichern und Wiederherstellen
/// von Textur-Backups, Deform-Gewichten und Vertex-Daten-Flags der Parts.
/// </summary>
public partial class BrushSelectionUndoRedo : IDisposable
{
	/// <summary>
	/// Does the actual storing and restoring of deformation weights. The shown code never reassigns
	/// it, yet every use is still null-checked.
	/// </summary>
	private Registration3DVertexPerfomanceFunctions registration3DVertexPerfomanceFunctions;

	/// <summary>
	/// Default metadata key used by every overload that takes no explicit name. Changing it
	/// redirects both later stores and later restores.
	/// </summary>
	private string _TempValuesBackupMetaDataName;

	private bool _RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation;

	private bool _StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing;

	/// <summary>
	/// Stays null until the first non-empty flag backup. Each entry maps a part to the flags it had
	/// before the texture-coordinate bits were stripped.
	/// </summary>
	private Dictionary<ToothPart, AdditionalVertexDataFlags>? _additionalVertexDataFlagsBackup;

	public BrushSelectionUndoRedo()
	{
		registration3DVertexPerfomanceFunctions = new Registration3DVertexPerfomanceFunctions();
		_TempValuesBackupMetaDataName = "BrushSelectionUndoRedo_Backup";
		_RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation = false;
		_StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing = false;
		_additionalVertexDataFlagsBackup = null;
	}

	private void ClearAdditionalVertexDataFlagsBackup()
	{
		Dictionary<ToothPart, AdditionalVertexDataFlags>? backup = _additionalVertexDataFlagsBackup;
		if (backup != null)
		{
			backup.Clear();
		}
		// Setting the field to null, not just clearing it, means the next backup starts with a
		// fresh dictionary.
		_additionalVertexDataFlagsBackup = null;
	}

	public string TempValuesBackupMetaDataName
	{
		get
		{
			return _TempValuesBackupMetaDataName;
		}
		set
		{
			_TempValuesBackupMetaDataName = value;
		}
	}

	public bool RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return _RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation;
		}
		[param: MarshalAs(UnmanagedType.U1)]
		set
		{
			_RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation = value;
		}
	}

	public bool StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return _StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing;
		}
		[param: MarshalAs(UnmanagedType.U1)]
		set
		{
			_StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing = value;
		}
	}

	/// <summary>
	/// Überprüft, ob für den Part ein TextureCoord-Backup vorhanden ist.
	/// </summary>
	/// <param name="part"></param>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool HasTextureCoordBackup(ViewerObject part)
	{
		if (part == null)
		{
			return false;
		}
		AdditionalVertexDataFlags @value = part.Backup_GetAdditionalVertexDataFlags();
		// Any one of the three texture-coordinate flags counts as having a backup. The result is
		// false only when all three are absent.
		if (!@value.HasFlag(AdditionalVertexDataFlags.TextureCoord) && !@value.HasFlag(AdditionalVertexDataFlags.TextureCoord_KeepIfFlag) && !@value.HasFlag(AdditionalVertexDataFlags.TextureCoord_HasEclusiveBackup))
		{
			return false;
		}
		// Keeps this instance reachable until the check has finished.
		GC.KeepAlive(this);
		return true;
	}

	public void BackupAllWithBrushSelection(List<ViewerObject>? parts)
	{
		if (parts == null)
		{
			GC.KeepAlive(this);
			return;
		}
		// Stores texture data only, using the same three-flag mask that
		// BackupAdditionalVertexDataFlags strips from the parts.
		ViewerObject.Backup_StoreData_And_Synchronize(parts, 0uL, AdditionalVertexDataFlags.TextureCoord | AdditionalVertexDataFlags.TextureCoord_KeepIfFlag | AdditionalVertexDataFlags.TextureCoord_HasEclusiveBackup);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Deform-Wichtungsarrays Dieser Parts parallel speichern
	/// </summary>
	/// <param name="parts"></param>
	public void StoreDeformWidthsParallel(List<ViewerObject>? parts)
	{
		// A null or empty list does nothing, so the helper is never called with no parts.
		if (parts != null && parts.Count >= 1)
		{
			registration3DVertexPerfomanceFunctions?.StoreMeshDeformationWeightsParallel(parts);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Deform-Wichtungsarrays Dieser Parts parallel wiederherstellen
	/// </summary>
	/// <param name="parts"></param>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool RestoreDeformWidthsParallel(List<ViewerObject>? parts)
	{
		if (parts != null && parts.Count >= 1)
		{
			Registration3DVertexPerfomanceFunctions? performanceFunctions = registration3DVertexPerfomanceFunctions;
			if (performanceFunctions != null)
			{
				bool result = performanceFunctions.RestoreMeshDeformationWeightsParallel(parts);
				GC.KeepAlive(this);
				return result;
			}
		}
		// Returns false for a null or empty list and also when the helper is missing, so a caller
		// cannot tell these cases from a failed restore.
		return false;
	}

	/// <summary>
	/// Speichert die Werte als Metadaten, je nach Parameter
	/// "directFromMeshElseFromQuickBackup" direkt aus dem Mesh oder aus dem Quick-Backup.
	/// </summary>
	/// <param name="parts"></param>
	/// <param name="directFromMeshElseFromQuickBackup"></param>
	public void StoreTempValuesBackupAsMetaData(List<ViewerObject>? parts, [MarshalAs(UnmanagedType.U1)] bool directFromMeshElseFromQuickBackup)
	{
		// True saves straight from the mesh under the default name. False saves from the quick
		// backup instead.
		if (directFromMeshElseFromQuickBackup)
		{
			StoreTempValuesBackupAsMetaData(parts, _TempValuesBackupMetaDataName);
		}
		else
		{
			StoreQuickBackupAsMetaData(parts);
		}
	}

	/// <summary>
	/// Speichert für jeden Part die Werte unter dem angegebenen Namen als Metadaten;
	/// bei gemeinsamen Deform-Gewichten werden diese Metadaten stattdessen gelöscht.
	/// </summary>
	/// <param name="parts"></param>
	/// <param name="name"></param>
	public void StoreTempValuesBackupAsMetaData(List<ViewerObject>? parts, string name)
	{
		if (parts != null)
		{
			foreach (ViewerObject part in parts)
			{
				// Parts whose weights are all the common value 1.0 have nothing worth saving. For
				// them, any metadata under this name is removed, so no older entry remains for
				// that part.
				if (!part.IsCommonDeformationWeight(1.0))
				{
					StoreTempValuesBackupAsMetaData(part, name);
				}
				else
				{
					part.ClearMeshData(name);
				}
			}
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Speichert die Werte der Parts unter dem Standardnamen als Metadaten.
	/// </summary>
	/// <param name="parts"></param>
	public void StoreTempValuesBackupAsMetaData(List<ViewerObject>? parts)
	{
		StoreTempValuesBackupAsMetaData(parts, _TempValuesBackupMetaDataName);
	}

	/// <summary>
	/// Speichert die Werte des Parts unter dem Standardnamen als Metadaten.
	/// </summary>
	/// <param name="tp"></param>
	public void StoreTempValuesBackupAsMetaData(ViewerObject tp)
	{
		StoreTempValuesBackupAsMetaData(tp, _TempValuesBackupMetaDataName);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool RestoreTempValuesBackupAsMetaData(List<ViewerObject>? parts, string name)
	{
		if (parts == null)
		{
			return false;
		}
		bool allRestored = true;
		foreach (ViewerObject part in parts)
		{
			// The compound &= always evaluates its right side, so every part gets a restore
			// attempt even after an earlier one fails. For example, results Ok, failure, Ok give
			// false overall, but all three parts are still processed.
			allRestored &= RestoreTempValuesBackupAsMetaData(part, name) == RetVal.Ok;
		}
		return allRestored;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool RestoreTempValuesBackupAsMetaData(List<ViewerObject>? parts)
	{
		return RestoreTempValuesBackupAsMetaData(parts, _TempValuesBackupMetaDataName);
	}

	public RetVal RestoreTempValuesBackupAsMetaData(ViewerObject tp)
	{
		return RestoreTempValuesBackupAsMetaData(tp, _TempValuesBackupMetaDataName);
	}

	/// <summary>
	/// Falls RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation-Flag gesetzt ist, werden die Deform-Gewichte
	/// des Parts wiederhergestellt. Schlägt das fehl, wird das Metadaten-Backup verwendet und gegebenenfalls
	/// eine Warnung angezeigt.
	/// </summary>
	public void RestoreMeshDeformationWeightsOnBrushCreationIfNecessary(ViewerObject part)
	{
		if (_RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation)
		{
			// First tries the helper's in-memory weights for id 0. The metadata backup is only
			// read when that attempt does not return Ok.
			RetVal retVal = RestoreDeformWidthsOfPart(part);
			if (retVal != RetVal.Ok)
			{
				RetVal retVal2 = RestoreTempValuesBackupAsMetaData(part, _TempValuesBackupMetaDataName);
				// The warning appears only when the fallback also fails and at least one of the
				// two results is ResultNotCommon. For example, ResultNotCommon then
				// ValueNotInizialized shows it, while ValueNotInizialized twice stays silent.
				if (retVal2 != RetVal.Ok && (retVal == RetVal.ResultNotCommon || retVal2 == RetVal.ResultNotCommon))
				{
					string message = ConfigBase.Translation["Registration3DTool.RestoreWarning"];
					string title = ConfigBase.Translation["BrushSelectionUndoRedo"];
					// Shows the translated texts as an exclamation-style notification.
					SolverenNotification.Show(message, title, MessageBoxImage.Exclamation, true);
				}
			}
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Falls StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing-Flag gesetzt ist, werden die
	/// Deform-Gewichte der Parts parallel gespeichert.
	/// </summary>
	public void StoreMeshDeformationWeightsOnBrushDisposingIfNecessary(List<ViewerObject>? parts)
	{
		// With the switch off, the weights are not saved at all when the brush is disposed.
		if (_StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing)
		{
			StoreDeformWidthsParallel(parts);
		}
	}

	/// <summary>
	/// Sichert die zu speichernden Vertex-Daten-Flags der Parts und entfernt dabei die TextureCoord-Flags.
	/// </summary>
	/// <param name="parts"></param>
	public void BackupAdditionalVertexDataFlags(List<ToothPart>? parts)
	{
		if (parts != null && parts.Count >= 1)
		{
			// The dictionary is created lazily. Entries from earlier calls stay in it, and a part
			// passed again keeps its first entry.
			if (_additionalVertexDataFlagsBackup == null)
			{
				_additionalVertexDataFlagsBackup = new Dictionary<ToothPart, AdditionalVertexDataFlags>();
			}
			foreach (ToothPart part in parts)
			{
				AdditionalVertexDataFlags backup_AdditionalVertexDataFlagsToStore = part.Backup_AdditionalVertexDataFlagsToStore;
				if (!_additionalVertexDataFlagsBackup.ContainsKey(part))
					_additionalVertexDataFlagsBackup[part] = backup_AdditionalVertexDataFlagsToStore;
				// Clears only the three texture-coordinate bits and keeps every other flag. For
				// example, a value holding TextureCoord plus one unrelated flag keeps just the
				// unrelated flag.
				part.Backup_AdditionalVertexDataFlagsToStore = backup_AdditionalVertexDataFlagsToStore & ~(AdditionalVertexDataFlags.TextureCoord | AdditionalVertexDataFlags.TextureCoord_KeepIfFlag | AdditionalVertexDataFlags.TextureCoord_HasEclusiveBackup);
			}
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	public void RestoreAdditionalVertexDataFlagsFromBackup()
	{
		Dictionary<ToothPart, AdditionalVertexDataFlags>? additionalVertexDataFlagsBackup = _additionalVertexDataFlagsBackup;
		if (additionalVertexDataFlagsBackup != null)
		{
			foreach (ToothPart item in additionalVertexDataFlagsBackup.Keys)
			{
				// Null or disposed parts are skipped and keep no restored value. Their entries are
				// still discarded by the Clear below.
				if (item != null && !item.IsDisposedViewerObject)
				{
					item.Backup_AdditionalVertexDataFlagsToStore = _additionalVertexDataFlagsBackup[item];
				}
			}
			// The dictionary is emptied but kept, so a second restore without a new backup changes
			// nothing.
			_additionalVertexDataFlagsBackup.Clear();
			GC.KeepAlive(this);
		}
	}

	public void DeleteBackups()
	{
		Registration3DVertexPerfomanceFunctions? performanceFunctions = registration3DVertexPerfomanceFunctions;
		if (performanceFunctions != null)
		{
			// Passes the same id 0 that the per-part store and restore calls use.
			performanceFunctions.DeleteBackupsAfterId(0);
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Deform-Gewichte eines Parts speichern.
	/// </summary>
	/// <param name="part"></param>
	public void StoreDeformWidthsOfPart(ViewerObject part)
	{
		if (part != null)
		{
			// Saves under id 0. RestoreDeformWidthsOfPart reads that same slot.
			registration3DVertexPerfomanceFunctions?.StoreMeshDeformationWeights(part, 0);
			GC.KeepAlive(this);
		}
	}

	public RetVal RestoreDeformWidthsOfPart(ViewerObject part)
	{
		if (part != null)
		{
			Registration3DVertexPerfomanceFunctions? performanceFunctions = registration3DVertexPerfomanceFunctions;
			if (performanceFunctions != null)
			{
				RetVal result = performanceFunctions.RestoreMeshDeformationWeights(part, 0);
				GC.KeepAlive(this);
				return result;
			}
		}
		// A null part and a missing helper both give ValueNotInizialized. In
		// RestoreMeshDeformationWeightsOnBrushCreationIfNecessary, that result sends the code to
		// the metadata fallback.
		return RetVal.ValueNotInizialized;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// The disposing argument is ignored. Both the explicit and the virtual path only drop the
		// flag backup and do not touch the weight backups held by the helper.
		ClearAdditionalVertexDataFlagsBackup();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		// Suppresses finalization so that derived types which add a finalizer do not clean up
		// twice.
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
}
