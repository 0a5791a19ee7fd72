using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalServices;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    /// <summary>
    /// Processor step in which the user picks how CT scan data is aligned to the jaw; the choice is
    /// stored on the jaw's registration information, not on the processor.
    /// </summary>
    public class SelectDICOMAlignmentWorkflowProcessor : ImplantPlanningProcessorBase
    {
        private Enum _lastSelectedWorflowForNoneMovingJaw;
        private Enum _lastSelectedWorflowForMovingJaw;

        public SelectDICOMAlignmentWorkflowProcessor()
        {
            _lastSelectedWorflowForNoneMovingJaw = null;
            _lastSelectedWorflowForMovingJaw = null;

            try
            {
                ControlTypeName = "DentalProcessorControls.SelectDICOMAlignmentWorkflowProcessorControl";

                // Module 11 is also the id passed to DongleActivatorCheckSyncT in
                // GetApplicableTeeth and GetForbiddenParts; change all three together.
                m_DongleModuleID = 11;
                MultithreadAction = false;
            }
            catch
            {
                // If setup throws, release base resources before rethrowing, because the caller
                // never receives the half-built object to dispose.
                Dispose(true);
                throw;
            }
        }

        ~SelectDICOMAlignmentWorkflowProcessor()
        {
            // Finalizer path: only unmanaged cleanup runs here, since managed objects may already
            // have been collected.
            Dispose(false);
        }

        protected override void Dispose(bool A_0)
        {
            if (A_0)
            {
                try
                {
                    //delete managed resources
                }
                finally
                {
                    // Base disposal sits in finally so it runs even if the local cleanup throws.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    //delete unmanaged resources
                }
                finally { base.Dispose(false); }
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            var Jaw = GetJaw();
            var Scene = GetScene();

            // update the scene overview
            ImplantPlanningHelper.FocusViewerObject(DicomObject, Jaw, Scene, 1.2);
        }

        /// <summary>
        /// Returns an empty list, never null, whenever the step must not be offered; priority is
        /// set to 0 to demote it without hiding it.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // return if no teeth are applicable
            if (applicableTeeth == null || applicableTeeth.Count == 0)
                return new List<Tooth>();

            // do not allow the processor is no jaw is part of tryTeeth
            if (applicableTeeth[0].Jaw == null)
                return new List<Tooth>();

            // do not allow the processor if there are no dicom scans loaded
            if (tryTeeth[0].Jaw.DicomHeadScans == null || tryTeeth[0].Jaw.DicomHeadScans.Count == 0)
                return new List<Tooth>();

            // do not allow the preocessor if the jaw does not feature registration information
            if (applicableTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation == null)
                return new List<Tooth>();

            // don't offer the processor if we are in inspection mode
            if (GetCurrentInspectionModeState(applicableTeeth[0].Jaw) == InspectionModeState.On)
                return new List<Tooth>();

            // Without the licence for module 11 the step is hidden entirely, even when every other
            // check passed.
            if (Config.Dongles.DongleActivatorCheckSyncT(11))
            {
                // if the user has already selected a workflow, we don't need to promote it any more
                if (tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser !=
                    DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.NotSet)
                    priority = 0;
                else
                {
                    // demote the processor once it or the registration
                    // has been used at least once
                    foreach (DicomScan scan in tryTeeth[0].Jaw.DicomHeadScans)
                    {
                        // Any one scan that has used this step or RegisterDicomProcessor is enough
                        // to demote it; later scans cannot restore the priority.
                        if (scan.GetProcessorUsed(GetType()) || scan.GetProcessorUsed(typeof(RegisterDicomProcessor)))
                            priority = 0;
                    }
                }

                // Teeth are returned here whether or not the priority was lowered.
                return applicableTeeth;
            }

            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Without the licence every part is forbidden, which keeps the step from running on
            // anything.
            if (Config.Dongles.DongleActivatorCheckSyncT(11))
                return ToothPartTypeCollection.None;
            else
                return ToothPartTypeCollection.All;
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        /// <summary>
        /// False lets the workflow stop before expensive volume work such as GetFullVoxel.
        /// </summary>
        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                // stop before performing GetFullVoxel etc operations
                return false;
            }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                // it is possible for the user to continue to basic data registration if
                // there is no DICOM data available
                return false;
            }
        }

        /// <summary>
        /// Reads NotSet and silently ignores writes while the jaw, its planning data or its
        /// registration information is missing.
        /// </summary>
        public DicomRegistrationInformation.DICOMAlignmentWorkflowOptions SelectedWorflowOptionForStaticJaw
        {
            get =>
                GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformation != null
                ? GetJaw().ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser
                : DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.NotSet;
            set 
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformation != null)
                    GetJaw().ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser = value;
            }
        }


        /// <summary>
        /// Same rules as the static-jaw property, but backed by
        /// RegistrationInformationForMovingJaw.
        /// </summary>
        public DicomRegistrationInformation.DICOMAlignmentWorkflowOptions SelectedWorflowOptionForMovingJaw
        {
            get =>
                GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw != null
                ? GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser
                : DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.NotSet;
            set
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw != null)
                    GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser = value;
            }
        }

        public Enum LastSelectedWorflowForMovingJaw  { get => _lastSelectedWorflowForMovingJaw; set => _lastSelectedWorflowForMovingJaw = value; }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        /// <summary>
        /// Only the static-jaw choice is reset to NotSet; the moving-jaw choice survives an undo.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();

            // undo any changes made to the registration information
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformation != null)
                GetJaw().ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.NotSet;
        }

        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset => ImplantPlanningVisualizationPreset.StandardCAD;

        /// <summary>
        /// this property holds the toothpart visibilities attributed as default to this processer
        /// </summary>
        protected override ToothPartTypeCollection DefaultToothPartVisibilities => ToothPartTypeCollection.VisibleInSelectDICOMAlignmentWorkflowProcessor;

        /// <summary>
        /// this property holds the visualisation object visibilities attributed as default to this processer
        /// </summary>
        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities => ViewerObjectVisibilities.VisibleInSelectDICOMAlignmentWorkflowProcessor;
    }
}
