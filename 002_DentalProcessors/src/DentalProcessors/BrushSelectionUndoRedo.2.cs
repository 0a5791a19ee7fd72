/*
 * Stores and restores per-part brush edit state in three forms. Mesh deformation weights are kept
 * by a Registration3DVertexPerfomanceFunctions helper, with the single-part calls using id 0. Temp
 * values are written as named mesh metadata under TempValuesBackupMetaDataName. Each part's
 * AdditionalVertexDataFlags are saved in a dictionary and cleared on the part. On brush creation,
 * weight restore falls back from the id-0 backup to the metadata copy.
 * BackupAdditionalVertexDataFlags must come before RestoreAdditionalVertexDataFlagsFromBackup, and
 * Dispose drops any saved flags without writing them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class BrushSelectionUndoRedo : IDisposable
    {
        /// <summary>
        /// Holds the weight backups used by the deform-width methods and DeleteBackups; every
        /// caller still checks it for null before use.
        /// </summary>
        private Registration3DVertexPerfomanceFunctions registration3DVertexPerfomanceFunctions = new Registration3DVertexPerfomanceFunctions();
        /// <summary>
        /// Default metadata name for the overloads without a name argument; changing it between a
        /// store and a restore makes the restore look under a different name.
        /// </summary>
        private string _TempValuesBackupMetaDataName = "BrushSelectionUndoRedo_Backup";
        public string TempValuesBackupMetaDataName
        {
            get { return _TempValuesBackupMetaDataName; }
            set { _TempValuesBackupMetaDataName = value; }
        }
        /// <summary>
        /// When false, RestoreMeshDeformationWeightsOnBrushCreationIfNecessary only reaches its
        /// GC.KeepAlive call and changes nothing.
        /// </summary>
        private bool _RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation = false;
        public bool RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation
        {
            get { return _RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation; }
            set { _RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation = value; }
        }
        /// <summary>
        /// When false, StoreMeshDeformationWeightsOnBrushDisposingIfNecessary does nothing.
        /// </summary>
        private bool _StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing = false;
        public bool StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing
        {
            get { return _StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing; }
            set { _StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing = value; }
        }
        /// <summary>
        /// Returns true when the part's backup flags include at least one of TextureCoord,
        /// TextureCoord1 or TextureCoord2, and false for a null part or when none is set.
        /// </summary>
        public bool HasTextureCoordBackup(ViewerObject part)
        {
            if (part == null)
                return (false);
            AdditionalVertexDataFlags flags = part.Backup_GetAdditionalVertexDataFlags();
            if (!flags.HasFlag(DentalBaseDotNet.AdditionalVertexDataFlags.TextureCoord) &&
                !flags.HasFlag(DentalBaseDotNet.AdditionalVertexDataFlags.TextureCoord2) &&
                !flags.HasFlag(DentalBaseDotNet.AdditionalVertexDataFlags.TextureCoord1))
                return (false);
            // Keeps this instance reachable until this point of the method; the same call ends
            // most methods in this class.
            GC.KeepAlive(this);
            return (true);
        }
        public void BackupAllWithBrushSelection(List<ViewerObject> parts)
        {
            if (parts == null)
                return;
            // Passes AdditionalVertexDataFlags.All, so the call asks for every additional vertex
            // data kind for all parts in one synchronized call.
            ViewerObject.Backup_StoreData_And_Synchronize(parts, (uint)0, AdditionalVertexDataFlags.All);
            GC.KeepAlive(this);
        }
        // Deform
        public void StoreDeformWidthsParallel(List<ViewerObject> parts)
        {
            // Null or empty input returns before the helper is touched, so nothing is stored.
            if ((parts == null) || (parts.Count <= 0))
                return;
            Registration3DVertexPerfomanceFunctions regfunc = registration3DVertexPerfomanceFunctions;
            if (regfunc == null)
                return;
            regfunc.StoreMeshDeformationWeightsParallel(parts);
            GC.KeepAlive(this);
        }
        public bool RestoreDeformWidthsParallel(List<ViewerObject> parts)
        {
            // Null or empty input, or a missing helper, gives false; otherwise the helper's own
            // result is returned.
            if ((parts == null) || (parts.Count <= 0))
                return (false);
            Registration3DVertexPerfomanceFunctions regfunc = registration3DVertexPerfomanceFunctions;
            if (regfunc == null)
                return (false);
            bool ret = regfunc.RestoreMeshDeformationWeightsParallel(parts);
            GC.KeepAlive(this);
            return (ret);
        }
        public void StoreTempValuesBackupAsMetaData(List<ViewerObject> parts, bool directFromMeshElseFromQuickBackup)
        {
            String name = _TempValuesBackupMetaDataName;
            // True stores directly from the mesh under the default name; false takes the quick
            // backup path instead.
            if (directFromMeshElseFromQuickBackup)
                StoreTempValuesBackupAsMetaData(parts, name);
            else
                StoreQuickBackupAsMetaData(parts);
        }
        public void StoreTempValuesBackupAsMetaData(List<ViewerObject> parts, String name)
        {
            if (parts != null)
            {
                foreach (ViewerObject vo in parts)
                {
                    // A part for which IsCommonDeformationWeight(1.0) holds has any metadata under
                    // this name removed rather than stored, so an older copy cannot be restored
                    // for it later.
                    if (!vo.IsCommonDeformationWeight(1.0))
                        StoreTempValuesBackupAsMetaData(vo, name);
                    else
                        vo.ClearMeshData(name);
                }
                GC.KeepAlive(this);
            }
            return;
        }
        public void StoreTempValuesBackupAsMetaData(List<ViewerObject> parts)
        {
            String name = _TempValuesBackupMetaDataName;
            StoreTempValuesBackupAsMetaData(parts, name);
            return;
        }
        public void StoreTempValuesBackupAsMetaData(ViewerObject tp)
        {
            String name = _TempValuesBackupMetaDataName;
            StoreTempValuesBackupAsMetaData(tp, name);
            return;
        }

        public bool RestoreTempValuesBackupAsMetaData(List<ViewerObject> parts, String name)
        {
            if (parts == null)
                return (false);
            // Every part is restored, even after a failure. The result is true only if each one
            // returned RetVal.OK, so an empty list gives true and a null list gives false.
            bool ret = true;
            foreach (ViewerObject vo in parts)
            {
                ret &= (RestoreTempValuesBackupAsMetaData(vo, name) == RetVal.OK);
            }
            return (ret);
        }
        public bool RestoreTempValuesBackupAsMetaData(List<ViewerObject> parts)
        {
            String name = _TempValuesBackupMetaDataName;
            return (RestoreTempValuesBackupAsMetaData(parts, name));
        }
        public RetVal RestoreTempValuesBackupAsMetaData(ViewerObject tp)
        {
            String name = _TempValuesBackupMetaDataName;
            return (RestoreTempValuesBackupAsMetaData(tp, name));
        }
        public void RestoreMeshDeformationWeightsOnBrushCreationIfNecessary(ViewerObject part)
        {
            if (_RestoreMeshDeformationWeightsOnRegistration3DToolBrushCreation)
            {
                // First tries the id-0 weight backup; only a result other than OK leads on to the
                // metadata copy.
                RetVal retVal1 = RestoreDeformWidthsOfPart(part);
                if (retVal1 != RetVal.OK)
                {
                    String name = _TempValuesBackupMetaDataName;
                    RetVal retVal = RestoreTempValuesBackupAsMetaData(part, name);
                    if (retVal != RetVal.OK)
                    {
                        // The warning needs both attempts to fail and at least one of them to
                        // report ERR_NOT_CREATED. For example, ERR_NOT_CREATED then INVALID_PARAMS
                        // shows it, while two INVALID_PARAMS results stay silent.
                        if ((retVal1 == RetVal.ERR_NOT_CREATED) || (retVal == RetVal.ERR_NOT_CREATED))
                        {
                            // Caption and message text come from translation keys, so the shown
                            // wording depends on the active configuration.
                            String q = ConfigBase.Translation["BrushSelectionUndoRedo"];
                            String s = ConfigBase.Translation["Registration3DTool.RestoreWarning"];
                            SolverenNotification.Show(s, q, MessageBoxImage.Warning, true);
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }
        public void StoreMeshDeformationWeightsOnBrushDisposingIfNecessary(List<ViewerObject> parts)
        {
            // Null or empty lists are handled inside StoreDeformWidthsParallel, which returns
            // without storing.
            if (_StoreQuickMeshDeformationWeightsOnRegistration3DToolBrushDisposing)
                StoreDeformWidthsParallel(parts);
        }

        // AdditionalVertexDataFlags
        private Dictionary<ToothPart, AdditionalVertexDataFlags> _additionalVertexDataFlagsBackup = null;
        /// <summary>
        /// Saves each part's Backup_AdditionalVertexDataFlagsToStore, then clears all those flags
        /// so later backups skip the extra vertex data. A part passed twice keeps the first saved
        /// value, because a part already in the backup is not saved again. Pair
        /// with RestoreAdditionalVertexDataFlagsFromBackup.
        /// </summary>
        public void BackupAdditionalVertexDataFlags(List<ToothPart> parts)
        {
            // Null or empty input leaves any earlier backup untouched.
            if ((parts == null) || (parts.Count <= 0))
            {
                GC.KeepAlive(this);
                return;
            }
            // The dictionary is created once and reused, so backups from several calls build up
            // until a restore or Dispose empties it.
            if (_additionalVertexDataFlagsBackup == null)
                _additionalVertexDataFlagsBackup = new Dictionary<ToothPart, AdditionalVertexDataFlags>();
            for (int j = 0; j < parts.Count; ++j)
            {
                ToothPart toothPart = parts[j];
                if (!_additionalVertexDataFlagsBackup.ContainsKey(toothPart))
                    _additionalVertexDataFlagsBackup[toothPart] = toothPart.Backup_AdditionalVertexDataFlagsToStore;
                // Clearing runs for every listed part, including ones already saved, so a repeated
                // call keeps the flags cleared while the first saved value survives.
                toothPart.Backup_AdditionalVertexDataFlagsToStore &= ~(DentalBaseDotNet.AdditionalVertexDataFlags.All);
            }
            GC.KeepAlive(this);
        }
        public void RestoreAdditionalVertexDataFlagsFromBackup()
        {
            // With no backup ever made this does nothing.
            if (_additionalVertexDataFlagsBackup != null)
            {
                foreach (ToothPart toothPart in _additionalVertexDataFlagsBackup.Keys)
                {
                    // Null or disposed parts are skipped, so their saved values are dropped when
                    // the dictionary is cleared.
                    if ((toothPart != null) && !toothPart.IsDisposedViewerObject)
                        toothPart.Backup_AdditionalVertexDataFlagsToStore = _additionalVertexDataFlagsBackup[toothPart];
                }
                // Clearing after restore makes a second call a no-op until a new backup is taken.
                _additionalVertexDataFlagsBackup.Clear();
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// Discards the saved flags without writing them back, so parts keep their cleared flags;
        /// setting the field to null makes the next backup start a new dictionary.
        /// </summary>
        private void ClearAdditionalVertexDataFlagsBackup()
        {
            Dictionary<ToothPart, AdditionalVertexDataFlags> backup = _additionalVertexDataFlagsBackup;
            if (backup != null)
                backup.Clear();
            _additionalVertexDataFlagsBackup = null;
        }

        public void DeleteBackups()
        {
            if (registration3DVertexPerfomanceFunctions != null)
                registration3DVertexPerfomanceFunctions.DeleteBackupsAfterId((int)0);
            GC.KeepAlive(this);
        }

        public void StoreDeformWidthsOfPart(ViewerObject part)
        {
            if (part == null)
                return;
            Registration3DVertexPerfomanceFunctions regfunc = registration3DVertexPerfomanceFunctions;
            if (regfunc == null)
                return;
            // Always uses id 0, so each call replaces what RestoreDeformWidthsOfPart will read for
            // this part.
            regfunc.StoreMeshDeformationWeights(part, (int)0);
            GC.KeepAlive(this);
        }
        public RetVal RestoreDeformWidthsOfPart(ViewerObject part)
        {
            // A null part and a missing helper both give INVALID_PARAMS, which the brush-creation
            // restore treats as a failure and answers by trying the metadata copy.
            if (part == null)
                return (RetVal.INVALID_PARAMS);
            Registration3DVertexPerfomanceFunctions regfunc = registration3DVertexPerfomanceFunctions;
            if (regfunc == null)
                return (RetVal.INVALID_PARAMS);
            RetVal retVal = regfunc.RestoreMeshDeformationWeights(part, (int)0);
            GC.KeepAlive(this);
            return (retVal);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both branches only clear the managed flags backup; there is no unmanaged state to
            // release here.
            if (disposing)
                ClearAdditionalVertexDataFlagsBackup();
            else
                ClearAdditionalVertexDataFlagsBackup();
        }
        public void Dispose()
        {
            Dispose(true);
            // Disposal already ran, so any finalization for this instance is suppressed.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
