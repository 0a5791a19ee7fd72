/*
 * Manages the tissue, bone, tooth and threshold density references for a jaw's DICOM head scans.
 * Writes go through SetReferenceValue to three places: the first head scan, the DICOM object of
 * each opened implant planning view, and the jaw's DicomDataSettings. Reads go through the
 * properties, which use this.DicomObject. PrepareAction takes a one-time snapshot of the jaw
 * settings, and UndoAction writes that snapshot back. FinalizeAction can save the DicomObject's
 * values to the recent-values XML file, and it stamps each head scan's use count with 0 or 1;
 * GetApplicableTeeth reads that count to choose a priority. The recent-values file is cached in a
 * static field that every instance shares.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;

using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using ImplantPlanningInfoFile;
using DentalData.ImplantPlanning;

namespace DentalProcessors
{
	public class BoneDensityReferenceDefinitionProcessor : ImplantPlanningProcessorBase, IDisposable
	{
        private const int CHECK_NONE = 0;
        /// <summary>
        /// Bit flags that CheckReferences adds together. Because they are distinct powers of two
        /// they never overlap: bone below tissue plus tooth below bone gives 8 + 32 = 40.
        /// </summary>
        private const int CHECK_BONE_LOWER_THAN_TISSUE = 8;
        private const int CHECK_TOOTH_LOWER_THAN_TISSUE = 16;
        private const int CHECK_TOOTH_LOWER_THAN_BONE = 32;

        /// <summary>
        /// Cache of the recent-values file, shared by every instance including the automatic
        /// subclass. GetRecentlyUsedDensityValuesFromFile fills it on first read and
        /// SaveReferencesToFile replaces it. While it is non-null the file is never read again.
        /// </summary>
        public static ImplantPlanningDensityReferences m_loadedDensityReferences;

        /// <summary>
        /// Copies of the jaw's DicomDataSettings references, taken by StoreBackupReferences and
        /// written back by RestoreBackupReferences. They stay null when no jaw or settings existed
        /// at capture time.
        /// </summary>
        private float? _tissueReferenceBackup;
        private float? _boneReferenceBackup;
        private float? _toothReferenceBackup;
        private float? _thresholdReferenceBackup;
        /// <summary>
        /// No member of this class sets this back to false after the constructor, so repeated
        /// PrepareAction calls keep the first snapshot.
        /// </summary>
        private bool _BackupCreated = false;
        /// <summary>
        /// Cleared in PrepareAction and set only after SaveReferencesToFile has written the file,
        /// so it reflects the latest run only.
        /// </summary>
        private bool _savedReferencesToFile = false;

		/// <summary>
		/// The constructor leaves all four backups null; they are filled on the first
		/// PrepareAction.
		/// </summary>
		public BoneDensityReferenceDefinitionProcessor() : base()
		{
            this.ControlTypeName = "DentalProcessorControls.BoneDensityReferenceDefinitionProcessorControl";
            m_DongleModuleID = 11;
            this.MultithreadAction = false;
            _BackupCreated = false;
            ResetBackup();

            return;
        }
		
		/// <summary>
		/// Returns an empty list when the base finds no teeth, the first tooth has no jaw, or no
		/// DICOM objects are loaded. In every other case it returns the base teeth and may only
		/// lower priority to 0.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if ((teeth == null) || (teeth.Count == 0)) return new List<Tooth>();
            if (teeth[0].Jaw == null) return new List<Tooth>();
            if (!ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded()) return new List<Tooth>();

            Jaw jaw = teeth[0].Jaw;
            // The skip setting does not end the method; later branches still run and return the
            // teeth.
            if (DentalData.Config.ApplicationSettings.SkipBoneDensityReferenceDefinitionProcessor)
            {
                priority = 0;
            }

            if (jaw.DicomDataSettings != null)
            {
                // When all four jaw references are set, the loop below re-tests the same
                // condition. It therefore zeroes priority on the first head scan, but only if the
                // jaw has at least one head scan.
                if ((jaw.DicomDataSettings.ReferenceForTissue != null) &&
                    (jaw.DicomDataSettings.ReferenceForBone != null) &&
                    (jaw.DicomDataSettings.ReferenceForTooth != null) &&
                    (jaw.DicomDataSettings.ReferenceForThreshold != null))
                {
                    foreach (DicomScan dicomScan in jaw.DicomHeadScans)
                    {
                        if (jaw.DicomDataSettings.ReferenceForTissue != null &&
                            jaw.DicomDataSettings.ReferenceForBone != null &&
                            jaw.DicomDataSettings.ReferenceForTooth != null &&
                            jaw.DicomDataSettings.ReferenceForThreshold != null)
                        {
                            priority = 0;
                            break;
                        }
                    }

                    return teeth;
                }
            }

            // A use count of 1 is what FinalizeAction stores when a reference was still missing,
            // so a scan left incomplete by an earlier run lowers priority here.
            foreach (DicomScan dicomScan in jaw.DicomHeadScans)
            {
                if (dicomScan.GetProcessorUseCount(this.GetType()) == 1)
                {
                    priority = 0;
                    break;
                }
            }

            return teeth;
		}

        /// <summary>
        /// Clears the saved flag so SavedReferencesToFile describes only this run, then takes the
        /// undo snapshot if none exists yet.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            _savedReferencesToFile = false;

            if (_BackupCreated == false)
            {
                StoreBackupReferences();
            }
        }

        /// <summary>
        /// If the locked-file check in SaveReferencesToFile throws, the use-count updates below are
        /// skipped.
        /// </summary>
        public override void FinalizeAction()
        {
            if (ApplicationSettingsProviderImplantPlanning.Instance.LoadRecentlyUsedDensityValuesAsSuggestedValues)
            {
                SaveReferencesToFile();
            }

            if (this.GetJaw() != null)
            {
                // Each head scan gets count 0 when all four jaw references are set and 1
                // otherwise; GetApplicableTeeth reads the 1 to lower priority.
                foreach (DicomScan dicomScan in this.GetJaw().DicomHeadScans)
                {
                    if ((this.GetJaw().DicomDataSettings != null) &&
                        (this.GetJaw().DicomDataSettings.ReferenceForTissue != null) &&
                        (this.GetJaw().DicomDataSettings.ReferenceForBone != null) &&
                        (this.GetJaw().DicomDataSettings.ReferenceForTooth != null) &&
                        (this.GetJaw().DicomDataSettings.ReferenceForThreshold != null))
                    {
                        dicomScan.SetProcessorUseCount(this.GetType(), 0);
                    }
                    else
                    {
                        dicomScan.SetProcessorUseCount(this.GetType(), 1);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the jaw settings and DicomObject from the snapshot before the base undo runs.
        /// </summary>
        public override void UndoAction()
        {
            RestoreBackupReferences();
            base.UndoAction();
        }

        /// <summary>
        /// Returns true when CheckReferences finds no flag. Otherwise it shows an error box and
        /// returns false. Because of the else-if chain only one specific text is used, in the order
        /// bone/tissue, then tooth/tissue, then tooth/bone. A result of 40 therefore shows only the
        /// tissue/bone text.
        /// </summary>
        public bool RunReferenceCheckAndShowWarning()
        {
            int referenceCheckResult = CheckReferences();

            if (referenceCheckResult != 0)
            {
                string caption = ConfigBase.Translation["BoneDensityReferencesNotReasonableCaption"];
                string message = "";

                if ((referenceCheckResult & CHECK_BONE_LOWER_THAN_TISSUE) != 0)
                {
                    message += ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_TissueBone"];
                }
                else if ((referenceCheckResult & CHECK_TOOTH_LOWER_THAN_TISSUE) != 0)
                {
                    message += ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_TissueTooth"];
                }
                else if ((referenceCheckResult & CHECK_TOOTH_LOWER_THAN_BONE) != 0)
                {
                    message += ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_BoneTooth"];
                }

                string stringPart2 = ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_Main"];

                // The interpolation yields "!" followed by two newlines, which separates the
                // specific text from the main question.
                string str1 = $"!{"\n\n"}";
                message += str1 + stringPart2;

                ExoMessageBox.Show(message, caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the values read from DicomObject and skips any pair with a null side. Equal
        /// values raise no flag because the test is strict. Example: tissue 500, bone 300 and tooth
        /// 200 give 8 + 16 + 32 = 56.
        /// </summary>
        public int CheckReferences()
        {
            int referenceCheckResult = CHECK_NONE;

            if ((TissueReferenceValue != null) && (BoneReferenceValue != null))
            {
                if (BoneReferenceValue.Value < TissueReferenceValue.Value)
                {
                    referenceCheckResult = CHECK_BONE_LOWER_THAN_TISSUE;
                }
            }

            if ((TissueReferenceValue != null) && (ToothReferenceValue != null))
            {
                if (ToothReferenceValue.Value < TissueReferenceValue.Value)
                {
                    referenceCheckResult += CHECK_TOOTH_LOWER_THAN_TISSUE;
                }
            }

            if ((BoneReferenceValue != null) && (ToothReferenceValue != null))
            {
                if (ToothReferenceValue.Value < BoneReferenceValue.Value)
                {
                    referenceCheckResult += CHECK_TOOTH_LOWER_THAN_BONE;
                }
            }

            return referenceCheckResult;
        }

        /// <summary>
        /// Zeroing every head scan's count stops the use-count branch of GetApplicableTeeth from
        /// lowering priority.
        /// </summary>
        public void ResetProcessorUsedState()
        {
            foreach (DicomScan dicomScan in this.GetJaw().DicomHeadScans)
            {
                dicomScan.SetProcessorUseCount(this.GetType(), 0);
            }
        }

        /// <summary>
        /// Returns without change when there is no jaw, no head scan, a null first scan or no
        /// DicomDataSettings. The old value is read from the first head scan only.
        /// </summary>
        public void SetReferenceValue(VoxelationObject.density_t densityType, float? newValue)
        {
            if (this.GetJaw() != null && this.GetJaw().DicomHeadScans.Count > 0)
            {
                DicomScan dicomScan = this.GetJaw().DicomHeadScans[0];
                if (dicomScan == null)
                    return;
                if (this.GetJaw().DicomDataSettings == null)
                    return;

                float? oldValue = dicomScan.GetDensityReferenceValue(densityType);

                // Nothing is written when both values are null or when they are equal. Example:
                // old null and new 400 writes 400 to the first scan, to each open view's
                // DicomObject and to the matching settings field.
                if ((oldValue != null) || (newValue != null))
                {
                    if ((oldValue != null) && (newValue != null) && (oldValue.Value == newValue.Value))
                        return;

                    dicomScan.SetDensityReferenceValue(densityType, newValue);

                    foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (view.DicomObject != null)
                        {
                            view.DicomObject.SetDensityReferenceValue(densityType, newValue);
                        }
                    }

                // The switch sits inside the change check above, so the jaw settings are written
                // only when a scan value changed. A density type with no case leaves the settings
                // untouched.
                switch (densityType)
                {
                    case VoxelationObject.density_t.denstTissue:
                        this.GetJaw().DicomDataSettings.ReferenceForTissue = newValue;
                        break;

                    case VoxelationObject.density_t.denstBone:
                        this.GetJaw().DicomDataSettings.ReferenceForBone = newValue;
                        break;

                    case VoxelationObject.density_t.denstTooth:
                        this.GetJaw().DicomDataSettings.ReferenceForTooth = newValue;
                        break;

                    case VoxelationObject.density_t.denstThreshold:
                        this.GetJaw().DicomDataSettings.ReferenceForThreshold = newValue;
                        break;
                }
            }
            }
        }

        /// <summary>
        /// A missing file returns null and leaves the cache empty, so the next call tries again. A
        /// locked file throws UnauthorizedAccessException. Deserialization errors propagate after
        /// the finally block closes the stream.
        /// </summary>
        public ImplantPlanningDensityReferences GetRecentlyUsedDensityValuesFromFile()
        {
            if (m_loadedDensityReferences == null)
            {
                if (File.Exists(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC) == false) { return null; }

                if (File.IsLocked(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC) == true)
                {
                    throw new System.UnauthorizedAccessException();
                }

                XmlSerializer cXmlSerializer = ConfigBase.GetXmlSerializer(typeof(ImplantPlanningDensityReferences));
                FileStream cFileStream = File.Open(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC, FileMode.Open);
                try
                {
                    m_loadedDensityReferences = (ImplantPlanningDensityReferences)cXmlSerializer.Deserialize(cFileStream);
                }
                finally
                {
                    cFileStream.Close();
                }
            }

            return m_loadedDensityReferences;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region Properties

        /// <summary>
        /// Each getter reads this.DicomObject and returns null without one. Each setter goes
        /// through SetReferenceValue, which compares against and writes the first head scan, the
        /// views and the jaw settings.
        /// </summary>
        public float? TissueReferenceValue
        {
            get {
                if (this.DicomObject == null)
                {
                    return null;
                }
                float? result = DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.denstTissue);
                return result;
            }
            set { SetReferenceValue(VoxelationObject.density_t.denstTissue, value); }
        }

        public float? BoneReferenceValue
        {
            get {
                if (this.DicomObject == null)
                {
                    return null;
                }
                float? result = DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.denstBone);
                return result;
            }
            set { SetReferenceValue(VoxelationObject.density_t.denstBone, value); }
        }

        public float? ToothReferenceValue
        {
            get {
                if (this.DicomObject == null)
                {
                    return null;
                }
                float? result = DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.denstTooth);
                return result;
            }
            set { SetReferenceValue(VoxelationObject.density_t.denstTooth, value); }
        }

        public float? ThresholdReferenceValue
        {
            get {
                if (this.DicomObject == null)
                {
                    return null;
                }
                float? result = DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.denstThreshold);
                return result;
            }
            set { SetReferenceValue(VoxelationObject.density_t.denstThreshold, value); }
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            get { return false; }
        }

        /// <summary>
        /// Specifies whether this implant planning processor uses dicom data as input (true), creates new dicom data (false), or works independently (null)
        /// </summary>
        public override bool? DicomDataIsInputPart
        {
            get { return true; }
        }

        /// <summary>
        /// True only when the most recent FinalizeAction since PrepareAction actually wrote the
        /// recent-values file.
        /// </summary>
        public bool SavedReferencesToFile
        {
            get { return _savedReferencesToFile; }
        }

        #endregion

        #region Visibility Presets
        /// <summary>
        /// These overrides each return a fixed preset named for this processor; none depends on
        /// instance state.
        /// </summary>
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                return ImplantPlanningVisualizationPreset.StandardCAD;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                return ToothPartTypeCollection.VisibleInBoneDensityReferenceDefinitionProcessor;
            }
        }

        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                return ViewerObjectVisibilities.BoneDensityReferenceDefinitionProcessorVisibilities;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get
            {
                return ToothPartTypeCollection.MouseColliderInBoneDensityReferenceDefinitionProcessor;
            }
        }

        protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                return ViewerObjectMouseColliders.BoneDensityReferenceDefinitionProcessorMouseColliders;
            }
        }

        protected override int DisabledDicomVisualizationTypes
        {
            get
            {
                return DicomVisualizationRestrictions.BoneDensityReferenceDefinitionProcessorRestrictions;
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns null when no jaw is attached instead of dereferencing GetJaw().
        /// </summary>
        private DentalData.DicomDataSettings DicomSettings
        {
            get
            {
                if (this.GetJaw() == null)
                {
                    return null;
                }
                return this.GetJaw().DicomDataSettings;
            }
        }

        /// <summary>
        /// When the jaw or its settings are missing, the snapshot is all nulls, and a later undo
        /// would write those nulls back. The created flag is set in both cases.
        /// </summary>
        private void StoreBackupReferences()
        {
            if (_BackupCreated == false)
            {
                if (this.GetJaw() != null && this.GetJaw().DicomDataSettings != null)
                {
                    _tissueReferenceBackup = this.GetJaw().DicomDataSettings.ReferenceForTissue;
                    _boneReferenceBackup = this.GetJaw().DicomDataSettings.ReferenceForBone;
                    _toothReferenceBackup = this.GetJaw().DicomDataSettings.ReferenceForTooth;
                    _thresholdReferenceBackup = this.GetJaw().DicomDataSettings.ReferenceForThreshold;
                }
                else
                {
                    ResetBackup();
                }

                _BackupCreated = true;
            }
        }

        /// <summary>
        /// Writes directly to the jaw settings and this.DicomObject without going through
        /// SetReferenceValue, so the first head scan and the other open views are not touched here.
        /// </summary>
        private void RestoreBackupReferences()
        {
            if (this.GetJaw() != null)
            {
                if (this.GetJaw().DicomDataSettings != null)
                {
                    this.GetJaw().DicomDataSettings.ReferenceForTissue = _tissueReferenceBackup;
                    this.GetJaw().DicomDataSettings.ReferenceForBone = _boneReferenceBackup;
                    this.GetJaw().DicomDataSettings.ReferenceForTooth = _toothReferenceBackup;
                    this.GetJaw().DicomDataSettings.ReferenceForThreshold = _thresholdReferenceBackup;
                }

                // Runs even when DicomDataSettings is null, as long as a jaw exists.
                if (this.DicomObject != null)
                {
                    this.DicomObject.SetDensityReferenceValue(VoxelationObject.density_t.denstBone, _boneReferenceBackup);
                    this.DicomObject.SetDensityReferenceValue(VoxelationObject.density_t.denstTissue, _tissueReferenceBackup);
                    this.DicomObject.SetDensityReferenceValue(VoxelationObject.density_t.denstTooth, _toothReferenceBackup);
                    this.DicomObject.SetDensityReferenceValue(VoxelationObject.density_t.denstThreshold, _thresholdReferenceBackup);
                }
            }
        }

        private void ResetBackup()
        {
            _tissueReferenceBackup = null;
            _boneReferenceBackup = null;
            _toothReferenceBackup = null;
            _thresholdReferenceBackup = null;
        }

        /// <summary>
        /// Builds the references from DicomObject and writes the file only if at least one of the
        /// four values is non-null.
        /// </summary>
        private void SaveReferencesToFile()
        {
            ImplantPlanningDensityReferences implantPlanningDensityReferences = ImplantPlanningInfoFileManager.CreateImplantPlanningDensityReferences(this.DicomObject);
            if (implantPlanningDensityReferences != null)
            {
                if (implantPlanningDensityReferences.TissueReferenceValue != null ||
                    implantPlanningDensityReferences.BoneReferenceValue != null ||
                    implantPlanningDensityReferences.ToothReferenceValue != null ||
                    implantPlanningDensityReferences.ThresholdReferenceValue != null)
                {
                    // The cache is replaced before the file is written, so it holds the new values
                    // even if the lock check or the write then throws.
                    m_loadedDensityReferences = implantPlanningDensityReferences;

                    if (File.Exists(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC))
                    {
                        if (File.IsLocked(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC) == true)
                        {
                            throw new System.UnauthorizedAccessException();
                        }
                    }

                    XmlSerializer cXmlSerializer = ConfigBase.GetXmlSerializer(typeof(ImplantPlanningDensityReferences));
                    // FileMode.Create overwrites any existing file. The saved flag is set only
                    // after Serialize returns.
                    FileStream cFileStream = File.Open(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC, FileMode.Create);
                    try
                    {
                        cXmlSerializer.Serialize(cFileStream, implantPlanningDensityReferences);
                    }
                    finally
                    {
                        cFileStream.Close();
                    }

                    _savedReferencesToFile = true;
                }
            }
        }
        #endregion
    }
}
