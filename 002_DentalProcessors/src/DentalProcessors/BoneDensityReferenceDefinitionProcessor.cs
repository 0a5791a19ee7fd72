/*
 * Lets a user, or an automatic step, set four density reference values (tissue, bone, tooth,
 * threshold) for the jaw's CT head scans. Values written through the reference properties go to
 * the first head scan, to every open planning view's scan object and to the jaw's DICOM data
 * settings, while reads come from this processor's own scan object. PrepareAction takes a one-time
 * snapshot of the jaw settings, UndoAction writes it back, and FinalizeAction can save the current
 * values to the recent-values XML file and marks each head scan with a use count of 1 while any
 * value is unset. The automatic subclass offers itself only when it may run without prompting, and
 * fills the values from that file or from settings defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;

using DentalBaseDotNet;
using static DentalBaseDotNet.VoxelationObject;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using ImplantPlanningInfoFile;

namespace DentalProcessors
{
    /// <summary>
    /// Interactive step that shows its control and runs with multithreaded action turned off.
    /// </summary>
    public class BoneDensityReferenceDefinitionProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Cache of the recent-values file, shared by every instance. Once set,
        /// GetRecentlyUsedDensityValuesFromFile returns it without reading the file again, and
        /// SaveReferencesToFile replaces it with whatever it writes.
        /// </summary>
        public static ImplantPlanningDensityReferences m_loadedDensityReferences;

        /// <summary>
        /// Snapshot taken by StoreBackupReferences. Null means the value was unset, or that there
        /// was no jaw or settings when the snapshot was taken.
        /// </summary>
        private float? _tissueReferenceBackup;
        private float? _boneReferenceBackup;
        private float? _toothReferenceBackup;
        private float? _thresholdReferenceBackup;
        /// <summary>
        /// Nothing in this class clears this flag after the constructor. One instance therefore
        /// keeps its first snapshot for every later undo, instead of overwriting it with values
        /// edited since.
        /// </summary>
        private bool _BackupCreated;

        /// <summary>
        /// True only after SaveReferencesToFile has written the file. PrepareAction clears it at
        /// the start of each run.
        /// </summary>
        private bool _savedReferencesToFile;

        /// <summary>
        /// Bit flags returned by CheckReferences. Each check sets its own bit, so several can be
        /// combined, e.g. 8 + 32 = 40 means bone below tissue and tooth below bone.
        /// </summary>
        private const int CHECK_NONE = 0;
        private const int CHECK_BONE_LOWER_THAN_TISSUE = 8;
        private const int CHECK_TOOTH_LOWER_THAN_TISSUE = 16;
        private const int CHECK_TOOTH_LOWER_THAN_BONE = 32;

        public BoneDensityReferenceDefinitionProcessor()
        {
            _BackupCreated = false;
            _savedReferencesToFile = false;

            // If any step below throws, the finally block disposes the base before the exception
            // leaves the constructor.
            bool success = false;

            try
            {
                this.ControlTypeName = "DentalProcessorControls.BoneDensityReferenceDefinitionProcessorControl";

                m_DongleModuleID = 11;
                this.MultithreadAction = false;

                _BackupCreated = false;
                ResetBackup();

                success = true;
            }
            finally
            {
                if (!success)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Returns the base result unchanged when the first tooth has a jaw and DICOM data is
        /// loaded, and otherwise returns an empty list. Priority is changed only by being set to 0.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Only the first tooth's jaw decides the result for the whole list.
            if (applicableTeeth != null && applicableTeeth.Count != 0 && applicableTeeth[0].Jaw != null && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
            {
                DentalData.Jaw jaw = applicableTeeth[0].Jaw;

                if (DentalData.Config.ApplicationSettings.SkipBoneDensityReferenceDefinitionProcessor)
                {
                    // Setting priority to 0 here still returns the teeth; only the priority
                    // changes.
                    priority = 0;
                }
                //if all references are set manually
                else if (jaw.DicomDataSettings != null && jaw.DicomDataSettings.ReferenceForTissue != null && jaw.DicomDataSettings.ReferenceForBone != null && jaw.DicomDataSettings.ReferenceForTooth != null && jaw.DicomDataSettings.ReferenceForThreshold != null)
                {
                    // The inner test repeats the outer one, so priority becomes 0 as soon as the
                    // jaw has at least one head scan. With no head scans it stays as the base set
                    // it.
                    foreach (DicomScan dicomScan in jaw.DicomHeadScans)
                    {
                        if (jaw.DicomDataSettings.ReferenceForTissue != null && jaw.DicomDataSettings.ReferenceForBone != null && jaw.DicomDataSettings.ReferenceForTooth != null && jaw.DicomDataSettings.ReferenceForThreshold != null)
                        {
                            priority = 0;
                            break;
                        }
                    }
                }
                else
                {
                    // FinalizeAction writes use count 1 to a scan while some reference is still
                    // unset, and 0 once all four are set.
                    foreach (DicomScan dicomScan in jaw.DicomHeadScans)
                    {
                        if (dicomScan.GetProcessorUseCount(this.GetType()) == 1)
                        {
                            priority = 0;
                            break;
                        }
                    }
                }

                return applicableTeeth;
            }

            return new List<Tooth>();
        }

        /// <summary>
        /// The snapshot must be taken before any setter call, because the setters write straight
        /// into the jaw settings that the snapshot copies.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            _savedReferencesToFile = false;

            if (!_BackupCreated)
                this.StoreBackupReferences();
        }

        /// <summary>
        /// Saving comes first, so if the file is locked an UnauthorizedAccessException is thrown
        /// before any use counts are written.
        /// </summary>
        public override void FinalizeAction()
        {
            if (ApplicationSettingsProviderImplantPlanning.Instance.LoadRecentlyUsedDensityValuesAsSuggestedValues)
            {
                this.SaveReferencesToFile();
            }

            // Every head scan gets the same count, from the jaw-level references: 1 if any of the
            // four is null, 0 if all are set. GetApplicableTeeth reads this count back.
            if (GetJaw() != null)
            {
                foreach (DicomScan dicomScan in GetJaw().DicomHeadScans)
                {
                    if (GetJaw().DicomDataSettings == null || GetJaw().DicomDataSettings.ReferenceForTissue == null || GetJaw().DicomDataSettings.ReferenceForBone == null || GetJaw().DicomDataSettings.ReferenceForTooth == null || GetJaw().DicomDataSettings.ReferenceForThreshold == null)
                        dicomScan.SetProcessorUseCount(this.GetType(), 1);
                    else
                        dicomScan.SetProcessorUseCount(this.GetType(), 0);
                }
            }
        }

        /// <summary>
        /// References are written back before the base undo runs.
        /// </summary>
        public override void UndoAction()
        {
            RestoreBackupReferences();
            base.UndoAction();
        }

        /// <summary>
        /// this method checks if the references are okay
        /// 
        /// 0 : ok
        /// 8 : tc > b
        /// 16: tc > e
        /// 32: b  > e
        /// </summary>
        /// <returns></returns>
        public bool RunReferenceCheckAndShowWarning()
        {
            // Returns true only when the check gives 0. Only the first set flag, in the order 8,
            // 16, 32, chooses the specific text. For example, tissue 400, bone 300 and tooth 200
            // give 8 + 16 + 32 = 56, and only the tissue-bone text is shown.
            int value = CheckReferences();
            if (value == 0)
                return true;
            string message = "";
            if ((value & 8) != 0)
            {
                message += ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_TissueBone"];
            }
            else if ((value & 16) != 0)
            {
                message += ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_TissueTooth"];
            }
            else if ((value & 32) != 0)
            {
                message += ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_BoneTooth"];
            }
            // The main question text is appended after whichever specific text was chosen, or
            // alone if none was.
            message += "!\n\n" + ConfigBase.Translation["BoneDensityReferencesNotReasonableQuestion_Main"];
            // Shows the warning with a single OK button and the hand icon, then returns false. The
            // reference values themselves are left unchanged.
            SolverenMessageBox.Show(message, ConfigBase.Translation["BoneDensityReferencesNotReasonableCaption"], MessageBoxButton.OK, MessageBoxImage.Hand);

            return false;

        }

        /// <summary>
        /// Returns 0 if the references are in a reasonable order, otherwise a combination of the flags 8, 16 and 32
        /// </summary>
        /// <returns></returns>
        public int CheckReferences()
        {
            // A pair is compared only when both of its values are set, and equal values never
            // raise a flag. For example, tissue 500, bone 300 and tooth 200 give 8, then 8 + 16 =
            // 24, then 24 + 32 = 56. Without a scan object every getter returns null, so the
            // result is 0.
            int check = 0;

            if (this.TissueReferenceValue != null)
            {
                if (this.BoneReferenceValue != null)
                {
                    if (this.BoneReferenceValue.Value < this.TissueReferenceValue.Value)
                        check = 8;
                }
                if (this.ToothReferenceValue != null)
                {
                    if (this.ToothReferenceValue.Value < this.TissueReferenceValue.Value)
                        check = check + 16;
                }
            }

            if (this.BoneReferenceValue != null)
            {
                if (this.ToothReferenceValue != null)
                {
                    if (this.ToothReferenceValue.Value < this.BoneReferenceValue.Value)
                        check = check + 32;
                }
            }

            return check;
        }

        /// <summary>
        /// the dicomscan has to be refetched each time after a processing run
        /// therefore jaw in DentalData has to be refreshed first
        /// </summary>
        public void ResetProcessorUsedState()
        {
            // Requires a jaw. Clearing every head scan's count to 0 means the use-count branch of
            // GetApplicableTeeth no longer sets priority to 0.
            foreach (DicomScan dicomScan in this.GetJaw().DicomHeadScans)
            {
                dicomScan.SetProcessorUseCount(this.GetType(), 0);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newValue"></param>
        public void SetReferenceValue(density_t densityType, float? newValue)
        {
            // Does nothing unless there is a jaw, at least one head scan, a non-null first head
            // scan and jaw settings.
            if (this.GetJaw() != null && this.GetJaw().DicomHeadScans.Count != 0)
            {
                // Only the first head scan is compared and updated. When it already holds the new
                // value, neither the views nor the jaw settings are touched.
                DicomScan head = this.GetJaw().DicomHeadScans[0];

                if (head != null && this.GetJaw().DicomDataSettings != null)
                {
                    if (head.GetDensityReferenceValue(densityType) != newValue)
                    {
                        //apply on affected dicom scan

                        head.SetDensityReferenceValue(densityType, newValue);

                        //apply on tool windows
                        foreach (ImplantPlanningView implantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            // Every open planning view that has a scan object gets the same value.
                            if (implantPlanningView.DicomObject != null)
                                implantPlanningView.DicomObject.SetDensityReferenceValue(densityType, newValue);
                        }

                        // ENAMEL maps to the tooth reference. Any density type not listed changes
                        // the scan and the views but no jaw setting.
                        switch (densityType)
                        {
                            case density_t.THRESHOLD:
                                this.GetJaw().DicomDataSettings.ReferenceForThreshold = newValue;
                                break;
                            case density_t.BONE:
                                this.GetJaw().DicomDataSettings.ReferenceForBone = newValue;
                                break;
                            case density_t.ENAMEL:
                                this.GetJaw().DicomDataSettings.ReferenceForTooth = newValue;
                                break;
                            case density_t.TISSUE:
                                this.GetJaw().DicomDataSettings.ReferenceForTissue = newValue;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the file does not exist and throws UnauthorizedAccessException when it
        /// is locked. Otherwise it reads the XML once into the static cache, and later calls return
        /// the cache even if the file has changed since. Read and deserialization errors propagate
        /// to the caller.
        /// </summary>
        public ImplantPlanningDensityReferences GetRecentlyUsedDensityValuesFromFile()
        {
            if (m_loadedDensityReferences == null)
            {
                if (!FileUtil.FileExists(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC))
                    return null;

                if (FileUtil.IsFileLocked(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC))
                    throw new UnauthorizedAccessException();

                XmlSerializer serializer = ConfigBase.GetXmlSerializer(typeof(ImplantPlanningDensityReferences));

                // Open mode requires the file to exist, so the existence check above is what turns
                // a missing file into a null result.
                var stream = FileUtil.OpenFile(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC, System.IO.FileMode.Open);
                try
                {
                    m_loadedDensityReferences = (ImplantPlanningDensityReferences)serializer.Deserialize(stream);
                }
                finally
                {
                    stream.Close();
                }
            }

            return m_loadedDensityReferences;
        }

        // ncrunch: no coverage start

        public float? TissueReferenceValue
        {
            // Reads come from this processor's scan object, while writes go through
            // SetReferenceValue to the first head scan, the open views and the jaw settings.
            // Returns null when there is no scan object.
            get
            {
                //just because it can be accessed directly from control
                if (this.DicomObject == null)
                    return null;

                return this.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.TISSUE);
            }
            set
            {
                this.SetReferenceValue(density_t.TISSUE, value);
            }
        }

        public float? BoneReferenceValue
        {
            get
            {
                if (this.DicomObject == null)
                    return null;

                return this.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.BONE);
            }
            set
            {
                this.SetReferenceValue(density_t.BONE, value);
            }
        }

        public float? ToothReferenceValue
        {
            get
            {
                if (this.DicomObject == null)
                    return null;

                // The tooth reference is stored under the ENAMEL density type.
                return this.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.ENAMEL);
            }
            set
            {
                this.SetReferenceValue(density_t.ENAMEL, value);
            }
        }

        public float? ThresholdReferenceValue
        {
            get
            {
                if (this.DicomObject == null)
                    return null;

                return this.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.THRESHOLD);
            }
            set
            {
                this.SetReferenceValue(density_t.THRESHOLD, value);
            }
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                return false;
            }
        }

        public override Nullable<bool> DicomDataIsInputPart
        {
            get { return true; }
        }

        /// <summary>
        /// Tells callers whether the current run has written the recent-values file.
        /// </summary>
        public bool SavedReferencesToFile
        {
            get { return _savedReferencesToFile; }
        }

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

        private DicomDataSettings DicomSettings
        {
            get
            {
                if (this.GetJaw() == null)
                    return null;

                return this.GetJaw().DicomDataSettings;
            }
        }

        // ncrunch: no coverage end

        private void ResetBackup()
        {
            // Clearing all four backups to null makes a later restore clear every reference.
            _tissueReferenceBackup = null;
            _boneReferenceBackup = null;
            _toothReferenceBackup = null;
            _thresholdReferenceBackup = null;
        }

        /// <summary>
        /// Copies the four jaw references only once. With no jaw or no settings, the backup stays
        /// all null and is still marked as created.
        /// </summary>
        private void StoreBackupReferences()
        {
            if (!_BackupCreated)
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
                    this.ResetBackup();
                }
                _BackupCreated = true;
            }
        }

        /// <summary>
        /// Writes the snapshot into the jaw settings and, when it exists, into this processor's
        /// scan object. The values are set directly rather than through SetReferenceValue, so only
        /// these two targets change here. A jaw without a settings object keeps none.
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
                if (this.DicomObject != null)
                {
                    this.DicomObject.SetDensityReferenceValue(density_t.BONE, _boneReferenceBackup);
                    this.DicomObject.SetDensityReferenceValue(density_t.TISSUE, _tissueReferenceBackup);
                    this.DicomObject.SetDensityReferenceValue(density_t.ENAMEL, _toothReferenceBackup);
                    this.DicomObject.SetDensityReferenceValue(density_t.THRESHOLD, _thresholdReferenceBackup);
                }
            }
        }

        /// <summary>
        /// Builds the references from this processor's scan object. Nothing is written, cached or
        /// flagged when none of the four values is set.
        /// </summary>
        private void SaveReferencesToFile()
        {
            ImplantPlanningDensityReferences references = ImplantPlanningInfoFileManager.CreateImplantPlanningDensityReferences(this.DicomObject);

            if (references != null && (references.TissueReferenceValue != null || references.BoneReferenceValue != null || references.ToothReferenceValue != null || references.ThresholdReferenceValue != null))
            {
                //don't load first, just override the existing file
                m_loadedDensityReferences = references;

                // The cache has already been replaced at this point, so even if the file is locked
                // and this throws, later reads get the new values.
                if (FileUtil.FileExists(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC) && FileUtil.IsFileLocked(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC))
                    throw new UnauthorizedAccessException();

                XmlSerializer serializer = ConfigBase.GetXmlSerializer(typeof(ImplantPlanningDensityReferences));

                // Create mode creates the file or truncates an existing one, so the old contents
                // are fully replaced.
                var stream = FileUtil.OpenFile(ImplantPlanningHelper.DensityReferencesRecentFileNameUNC, System.IO.FileMode.Create);
                try
                {
                    serializer.Serialize(stream, references);
                }
                finally
                {
                    stream.Close();
                }
                // Reached only after serialization succeeded.
                _savedReferencesToFile = true;
            }
        }

        /// <summary>
        /// The finally blocks make sure the base disposal runs, with the same argument, even if
        /// releasing this class's resources throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.ReleaseManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

		private void ReleaseManagedResources()
		{
			this.ReleaseUnmanagedResources();
		}

		private void ReleaseUnmanagedResources()
		{
		}
    }

    /// <summary>
    /// Runs with no control and no user interaction, and fills the references from the
    /// recent-values file or from settings defaults.
    /// </summary>
    public class BoneDensityReferenceDefinitionProcessorAutomatic : BoneDensityReferenceDefinitionProcessor
    {
        public BoneDensityReferenceDefinitionProcessorAutomatic()
        {
            bool success = false;

            try
            {
                // With no control type set, no control is shown for this step.
                this.ControlTypeName = null;

                m_DongleModuleID = 11;
                this.InteractivityRequired = false;
                this.MultithreadAction = false;

                success = true;
            }
            finally
            {
                if (!success)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Offers itself only when the base found teeth and left priority nonzero, and also only
        /// when prompting is not forced or the jaw is in teeth inspection mode.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // The base never returns null here, because it returns either its non-empty list or a
            // new empty list.
            if (applicableTeeth.Count != 0 && priority != 0)
            {
                if (!ApplicationSettingsProviderImplantPlanning.Instance.AlwaysPromptForDensityReferenceDefinition || GetCurrentInspectionModeState(applicableTeeth[0].Jaw) == InspectionModeState.Teeth)
                {
                    ImplantPlanningDensityReferences references = null;

                    try
                    {
                        // The file is read only when recent values are used as suggestions;
                        // otherwise references stays null.
                        if (ApplicationSettingsProviderImplantPlanning.Instance.LoadRecentlyUsedDensityValuesAsSuggestedValues)
                            references = this.GetRecentlyUsedDensityValuesFromFile();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A locked or unreadable file makes this step return no teeth, so it is
                        // not offered.
                        return new List<Tooth>();
                    }
                    catch (System.IO.IOException)
                    {
                        return new List<Tooth>();
                    }

                    // Example: outside teeth mode, a file whose bone value is unspecified makes
                    // this step return no teeth. In teeth mode the step is offered anyway, and
                    // FinalizeAction fills any gaps with defaults.
                    if (references == null || references.TissueReferenceValueSpecified == false || references.BoneReferenceValueSpecified == false || references.ToothReferenceValueSpecified == false || references.ThresholdReferenceValueSpecified == false)
                    {
                        if (GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.Teeth)
                        {
                            return new List<Tooth>();
                        }
                    }
                    return applicableTeeth;
                }
            }
            return new List<Tooth>();
        }

        public override void FinalizeAction()
        {
            // Replaces the base FinalizeAction without calling it, so no file is written and no
            // use counts change. The file is read regardless of the suggestion setting, and the
            // cache may already hold values from GetApplicableTeeth or from an earlier save.
            ImplantPlanningDensityReferences references = GetRecentlyUsedDensityValuesFromFile();

            if (references != null)
            {
                // Each assignment goes through SetReferenceValue. A value missing from the file is
                // assigned as null, and the checks below replace it if the getter then reads null.
                this.TissueReferenceValue = references.TissueReferenceValue;
                this.BoneReferenceValue = references.BoneReferenceValue;
                this.ToothReferenceValue = references.ToothReferenceValue;
                this.ThresholdReferenceValue = references.ThresholdReferenceValue;
            }

            // Settings defaults are converted to float before being set.
            if (this.TissueReferenceValue == null)
                this.TissueReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityTissue;
            if (this.BoneReferenceValue == null)
                this.BoneReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityBone;
            if (this.ToothReferenceValue == null)
                this.ToothReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityEnamel;
            if (this.ThresholdReferenceValue == null)
                this.ThresholdReferenceValue = (float)ApplicationSettingsProviderImplantPlanning.Instance.DefaultSuggestionDensityThreshold;

            if (this.GetJaw() != null && this.GetJaw().DicomDataSettings != null)
            {
                // In teeth inspection mode the iso-surface threshold follows the bone reference.
                // The literal 300 is used only if the getter still returns null, for example when
                // there is no scan object.
                if (this.CurrentInspectionModeState == InspectionModeState.Teeth)
                {
                    this.GetJaw().DicomDataSettings.CurrentIsoSurfaceThresholdValue = (double)(this.BoneReferenceValue ?? 300f);
                }
            }
        }

        /// <summary>
        /// The finally blocks make sure the base disposal runs, with the same argument, even if
        /// releasing this class's resources throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.ReleaseManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

		private void ReleaseManagedResources()
		{
			this.ReleaseUnmanagedResources();
		}

		private void ReleaseUnmanagedResources()
		{
		}
    }
}
