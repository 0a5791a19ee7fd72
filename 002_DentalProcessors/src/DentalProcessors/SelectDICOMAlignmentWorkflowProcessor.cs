/*
 * Lets the user pick the DICOM alignment workflow for the static and the moving jaw, stored in the
 * jaw's two registration information objects. PrepareAction snapshots both selections once per
 * instance and focuses the view on the DICOM object, and UndoAction writes the snapshots back
 * after the base undo. Applicability and forbidden parts each run their own dongle check once for
 * this class, and IsCriticallyInfluencingOutputData reports the flag set through
 * OutputDataNeedsToBeDeleted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{   
    public class SelectDICOMAlignmentWorkflowProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Separate states for the two entry points: 0 not checked, 1 check started or failed, 2
        /// passed; static, so shared by every instance of this class.
        /// </summary>
        private static int                                              _applicableTeethDongleCheckState;
        private static int                                              _forbiddenPartsDongleCheckState;

        private bool                                                    _outputDataNeedsToBeDeleted;
        private bool                                                    _revertAlignmentForStaticJaw;
        private bool                                                    _revertAlignmentForMovingJaw;

        /// <summary>
        /// Guards the snapshot so a later PrepareAction cannot overwrite the selections that were
        /// in place when the processor first started.
        /// </summary>
        private bool                                                    _selectedWorflowOptionBackupIsSet;
        private DicomRegistrationInformation.DICOMAlignmentWorkflowOptions         _selectedWorflowOptionForStaticJawAtProcessorStart;
        private DicomRegistrationInformation.DICOMAlignmentWorkflowOptions         _selectedWorflowOptionForMovingJawAtProcessorStart;

        private Enum _lastSelectedWorflowForNoneMovingJaw;
        private Enum _lastSelectedWorflowForMovingJaw;

        public SelectDICOMAlignmentWorkflowProcessor()
        {
            bool callDispose = true;
            
            _outputDataNeedsToBeDeleted = false;
            _revertAlignmentForStaticJaw = false;
            _revertAlignmentForMovingJaw = false;
            _selectedWorflowOptionBackupIsSet = false;
            // Defaults used by UndoAction if PrepareAction never ran, so undo would then set both
            // selections to None wherever registration information exists.
            _selectedWorflowOptionForStaticJawAtProcessorStart = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None;
            _selectedWorflowOptionForMovingJawAtProcessorStart = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None;

            // If setup throws, the finally block disposes the base part before the exception
            // leaves the constructor.
            try
            {
                ControlTypeName              = "DentalProcessorControls.SelectDICOMAlignmentWorkflowProcessorControl";
                m_DongleModuleID             = 11;
                MultithreadAction            = false;

                callDispose = false;
            }
            finally
            {
                if (callDispose) base.Dispose(true);
            }
        }

        private void ReleaseUnmanagedResources()
        {
        }

        private void ReleaseManagedResources()
        {
            ReleaseUnmanagedResources();
        }

        public override void PrepareAction()
        {            
            base.PrepareAction();

            // The snapshot is read through the properties, so a missing jaw or registration object
            // stores None.
            if(!_selectedWorflowOptionBackupIsSet) 
            {
                _selectedWorflowOptionForStaticJawAtProcessorStart = SelectedWorflowOptionForStaticJaw;
                _selectedWorflowOptionForMovingJawAtProcessorStart = SelectedWorflowOptionForMovingJaw;

                _selectedWorflowOptionBackupIsSet = true;
            }

            Scene scene = this.GetScene();
            Jaw jaw     = this.GetJaw();
            
            ImplantPlanningHelper.FocusViewerObject(this.DicomObject, jaw, scene, 1.2);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Needs a non-empty base list, head scans and static jaw registration information on
            // the first tooth's jaw, and an inspection state other than SetAnchorPins; the dongle
            // check runs only after these pass.
            if (retVal != null && retVal.Count > 0 && retVal[0].Jaw != null && tryTeeth[0].Jaw.DicomHeadScans != null && tryTeeth[0].Jaw.DicomHeadScans.Count > 0 && retVal[0].Jaw.ImplantPlanningData.RegistrationInformation != null && GetCurrentInspectionModeState(retVal[0].Jaw) != InspectionModeState.SetAnchorPins)
            {
                if (_applicableTeethDongleCheckState == 0)
                {
                    // Set to 1 before checking, so a failed check makes every later call return an
                    // empty list without checking again.
                    _applicableTeethDongleCheckState = 1;

                    if (!Module1.DongleActivatorCheckSyncT(11, 0))
                    {
                        Module1.auog();
                        return new List<Tooth>();
                    }

                    _applicableTeethDongleCheckState = 2;
                }
                else if (_applicableTeethDongleCheckState == 1) return new List<Tooth>();

                // Priority drops to 0 once a static jaw workflow has been chosen, or, with None
                // chosen, when any head scan has been handled by this processor or by
                // RegisterDicomProcessor; otherwise the base priority stands. Example: workflow
                // None and no scan processed keeps the base priority.
                if (tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None) priority = 0;
                else
                {
                    foreach (DicomScan ds in tryTeeth[0].Jaw.DicomHeadScans) 
                        if (ds.GetProcessorUsed(this.GetType()) || ds.GetProcessorUsed(typeof(RegisterDicomProcessor))) priority = 0;
                }

                return retVal;
            }
            else return new List<Tooth>();
        }
        
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // While the dongle check is pending or has failed, every part type is forbidden; after
            // a pass none are.
            if (_forbiddenPartsDongleCheckState == 0)
            {
                _forbiddenPartsDongleCheckState = 1;

                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();
                    return ToothPartTypeCollection.All;
                }

                _forbiddenPartsDongleCheckState = 2;
            }
            else if (_forbiddenPartsDongleCheckState == 1) return ToothPartTypeCollection.All;

            return ToothPartTypeCollection.None;
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return new bool?(false);
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                // False until a caller sets OutputDataNeedsToBeDeleted.
                return _outputDataNeedsToBeDeleted;
            }
        }

        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                return false;
            }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // Extends the base collection with IntraOralScanScan before returning it.
                ToothPartTypeCollection retVal = base.SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted;
                retVal.Add(ToothPartType.IntraOralScanScan);

                return retVal;
            }
        }

        public bool OutputDataNeedsToBeDeleted
        {
            get
            {
                return _outputDataNeedsToBeDeleted;
            }
            set
            {
                _outputDataNeedsToBeDeleted = value;
            }
        }

        public bool RevertAlignmentForStaticJaw
        {
            get
            {
                return _revertAlignmentForStaticJaw;
            }
            set
            {
                _revertAlignmentForStaticJaw = value;
            }
        }

        public bool RevertAlignmentForMovingJaw
        {
            get
            {
                return _revertAlignmentForMovingJaw;
            }
            set
            {
                _revertAlignmentForMovingJaw = value;
            }
        }

        public DicomRegistrationInformation.DICOMAlignmentWorkflowOptions SelectedWorflowOptionForStaticJaw
        {
            get
            {
                // Reads the static jaw's RegistrationInformation; with any link in the chain
                // missing the getter returns None and the setter does nothing.
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformation != null) return GetJaw().ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser;
                else return DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None;
            }
            set
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformation != null) GetJaw().ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser = value;
            }
        }

        public DicomRegistrationInformation.DICOMAlignmentWorkflowOptions SelectedWorflowOptionForMovingJaw
        {
            get
            {
                // Same pattern against RegistrationInformationForMovingJaw, which is separate from
                // the static jaw's information.
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw != null) return GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser;
                else return DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None;
            }
            set
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw != null) GetJaw().ImplantPlanningData.RegistrationInformationForMovingJaw.SelectedDICOMAlignmentWorkflowByUser = value;
            }
        }

        public Enum LastSelectedWorflowForMovingJaw  { get => _lastSelectedWorflowForMovingJaw; set => _lastSelectedWorflowForMovingJaw = value; }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }
        
        public override void UndoAction()
        {
            // The base undo runs first, then both workflow selections return to the snapshot from
            // the first PrepareAction.
            base.UndoAction();
            
            SelectedWorflowOptionForStaticJaw   = _selectedWorflowOptionForStaticJawAtProcessorStart;
            SelectedWorflowOptionForMovingJaw   = _selectedWorflowOptionForMovingJawAtProcessorStart;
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
                return ToothPartTypeCollection.VisibleInSelectDICOMAlignmentWorkflowProcessor;
            }
        }

        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                return ViewerObjectVisibilities.VisibleInSelectDICOMAlignmentWorkflowProcessor;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Each path calls the base Dispose in finally, so the base still runs if releasing
            // this class's resources throws.
            if (disposing)
            {
                try
                {
                    ReleaseManagedResources();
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
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
