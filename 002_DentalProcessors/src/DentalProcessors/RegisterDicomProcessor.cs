using System;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Registers a DICOM scan onto an existing model through interactively defined 3 Points or through Automatic Registration of a DRB/MUA mesh.
    /// </summary>
    public class RegisterDicomProcessor : RegisterDicomProcessorBase, System.ComponentModel.INotifyPropertyChanged
    {
        #region MemberVariables

        /// <summary>
        /// Stores the original 3-point registration matrix at the start of the Processor.
        /// </summary>
        Matrix4 _threePointRegistrationAtProcessorStart;

        /// <summary>
        /// Stores the original automatic CT to mesh registration matrix at the start of the Processor.
        /// </summary>
        Matrix4 _automaticCTtoMeshRegistrationAtProcessorStart;

        /// <summary>
        /// Stores the original 3-point alignment information at the start of the Processor.
        /// </summary>
        ThreePointAlignmentInformation _threePointAlignmentInfoAtProcessorStart;

        /// <summary>
        /// Flag that allows for switching between automatic registration and 3 point registration.
        /// </summary>
        RegisterDicomProcessor.AlignmentMethods _selectedAlignmentMethod;
        #endregion MemberVariables

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterDicomProcessor"/> class.
        /// </summary>
        public RegisterDicomProcessor()
        {
        // Automatic is the starting method; MarkerBased has to be chosen explicitly.
        _selectedAlignmentMethod = AlignmentMethods.Automatic;

            try
            {
                this.ControlTypeName = "DentalProcessorControls.RegisterDicomProcessorControl";

                // Keep this value equal to the module number passed to DongleActivatorCheckSyncT
                // in GetApplicableTeeth.
                m_DongleModuleID = 11;

                MultithreadAction = false; // Since there are race conditions when simulating, we need to prevent multi-threaded simulation: this registration processor is very fast anyway.

                // save the initial registration matrices
                _threePointRegistrationAtProcessorStart = Matrix4.Identity;

                _automaticCTtoMeshRegistrationAtProcessorStart = Matrix4.Identity;

                // Set the initial value for the false color display distances from the user settings.
                FalseColorMaxDistance = DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.RegisterDicomProcessorFalseColorMaxDistance;
                // A NaN, zero or negative setting falls back to 1. For example, 0 or -2 becomes 1,
                // while 0.5 is kept.
                if (double.IsNaN(FalseColorMaxDistance) || FalseColorMaxDistance <= 0)
                    FalseColorMaxDistance = 1;

            }
            catch
            {
                // Dispose before rethrowing, because the caller never receives this half-built
                // instance to release it.
                Dispose(true);
                throw;
            }
        }

        #region Finalize/Prepare/Undo Actions
        /// <summary>
        /// FinalizeAction contains actions that need to be executed at
        /// the last moment, when the processor is finished.
        /// </summary>
        public override void FinalizeAction()
        {
            // NOTE: do not remove the jaw == null condition -> dll uses jaw object after it is destroyed in rare cases.
            if (GetJaw() != null)
            {
                // The base finalize and marking the scans as used both run only while the jaw
                // still exists.
                base.FinalizeAction();

                // mark DICOM series as "USED"
                foreach (DicomScan ds in GetJaw().DicomHeadScans)
                    ds.SetProcessorUsed(this.GetType());

                // Presently, we leave the 6 deformation weights at zero for all registration objects.
                ResetDeformationWeightsAndUsedFeatureLabelForAllRegistrationObjects();
            }
        }

        /// <summary>
        ///  PrepareAction contains actions that need to be executed at
        /// the moment the Processor is starting.
        /// </summary>
        public override void PrepareAction()
        {

            base.PrepareAction();

        }

        /// <summary>
        /// Undoes the processor while redrawing of the scene is suppressed, and redraws the scene afterwards.
        /// </summary>
        public override void UndoAction()
        {
            // The lock is taken only when a scene exists. It is released in the finally block, so
            // drawing resumes even if the base undo throws.
            DentalBaseDotNet.Viewer.SuppressDrawLock suppressDrawLock = null;
            if (GetScene() != null)
                suppressDrawLock = GetScene().GetSuppressDrawLock();

            try
            {
                // Set before the base undo so that RestoreToNonRegistrationState, if the undo
                // reaches it, leaves CurrentProcessorState unchanged.
                IsProcessorRejecting = true;
                base.UndoAction();
            }
            finally
            {
                if (suppressDrawLock != null)
                    suppressDrawLock.Dispose();

                // The forced redraw must come after the lock is disposed, or the suppression would
                // still be active.
                if (GetScene() != null)
                    GetScene().EnforceDrawNow();
            }
        }

        /// <summary>
        /// Gets the valid Teeth on which we can execute the processor.
        /// </summary>
        /// <param name="tryTeeth">The try teeth.</param>
        /// <param name="priority">The priority.</param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Every later check filters this base result and never adds teeth.
            var applicableTeethFound = base.GetApplicableTeeth(tryTeeth, ref priority);
            
                // Check dongle only if needed.
                if (Module1.DongleWasChecked == 0)
                {
                        // DongleWasChecked works as 0 for not checked, 1 for a check in progress
                        // and 2 for passed. Setting 1 before the check makes nested calls during
                        // the check return an empty list. After a failed check it stays at 1, so
                        // later calls also return empty.
                        Module1.DongleWasChecked = 1;
                        if (Module1.DongleActivatorCheckSyncT(11, 0) == false)
                        {
                            Module1.CloseProcessorWithoutDongleCheck();
                            return new List<Tooth>();
                        }
                        // After a passed check, later calls skip the licence check entirely.
                        Module1.DongleWasChecked = 2;
                }
                else if (Module1.DongleWasChecked == 1)
                {
                    // Circumventing to prevent sub-calls from performing the dongle check again.
                    return new List<Tooth>();
                }

                // Let's look for the implant planning registration information of the selected jaw.
                if (applicableTeethFound.Count != 0 && applicableTeethFound[0].Jaw != null && applicableTeethFound[0].Jaw.ImplantPlanningData != null && applicableTeethFound[0].Jaw.ImplantPlanningData.RegistrationInformation != null)
                {
                    // The jaw of the first found tooth stands for all found teeth.
                    var selectedJaw = applicableTeethFound[0].Jaw;

                    // If the selected jaw for planning is the entire mouth, the further checks are skipped.
                    if (selectedJaw.ImplantPlanningData.SelectedJawForPlanning == JawType.FullMouth)
                        return applicableTeethFound;

                    // A DRBmesh_Ortho_SlicesToMesh part excludes this step, unless the
                    // registration was done on an externally loaded prosthesis mesh for an
                    // edentulous case.
                    if (!selectedJaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase &&
                        selectedJaw.AllPartsOfType(ToothPartType.DRBmesh_Ortho_SlicesToMesh).Count > 0)
                        return new List<Tooth>();

                    // The ShapeAlign workflow excludes this step. SetDICOMAlignmentWorkflow sets
                    // RegisterDicomSeriesWithModel instead.
                    if (selectedJaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser ==
                        DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ShapeAlign)
                        return new List<Tooth>();

                    // All conditions met, return all found teeth.
                    return applicableTeethFound;
                }

            // Reached when no teeth were found, or when the jaw, its planning data or its
            // registration information is null.
            return new List<Tooth>();
        }

        /// <summary>
        /// Determines whether a particular tooth is applicable for the operation. This overrides the method on the <see cref="Processor"/> base class.
        /// </summary>
        /// <param name="t">The tooth to check.</param>
        /// <param name="tryTeeth">The try teeth.</param>
        /// <param name="toothPriority">The priority.</param>
        /// <returns>
        /// True if the tooth is applicable, otherwise false.<see cref="Nullable"/>An empty value indicates execution of the derived method
        /// should happen, and that result should be returned.
        /// </returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // The implementation of the base class might state, the tooth is not applicable. If this is the case, return its value.
            var returnValue = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            // Only an explicit false from the base ends the check here. Null and true go on to the
            // jaw-side check.
            if (returnValue != null && returnValue.Value == false)
                return returnValue;

            // Check the chosen jaw. If the processor is executable for the giving tooth does not fit the chosen model, we'll return false.
            if(t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Lower && t.IsLower.Value ||
               t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Upper && t.IsUpper.Value)
                return returnValue;

            // FullMouth planning ends here as well, since only Lower and Upper are matched above.
            // IsLower and IsUpper must have values, because .Value throws on null.
            return false;
        }

        /// <summary>
        /// Resets the matrix of the DICOM data to unity.
        /// </summary>
        public override void ResetDicomRegistrationMatrices(DicomRegistrationInformation regInfo)
        {
            // Without a registration object in the primary view, nothing is reset and the matrices
            // stay as they are.
            if (regInfo != null && regInfo.SelectedRegistrationObject != null && regInfo.SelectedRegistrationObject.RegistrationObjectInPrimaryView != null)
            {
                base.ResetDicomRegistrationMatrices(regInfo);
            }
        }

        /// <summary>
        /// Restores the teeth, other model parts and DICOM scans to its state as the processor is cancelled,
        /// almost as if the processor never started.
        /// </summary>
        public override void RestoreToNonRegistrationState(Jaw jaw, Scene scene, DicomRegistrationInformation regInfo)
        {
            // If any argument is null, this does nothing and the base restore is skipped.
            if (jaw == null || scene == null || regInfo == null)
                return;

            // Call base first.
            base.RestoreToNonRegistrationState(jaw, scene, regInfo);

            // This goes through the override, so the primary-view guard applies here too.
            ResetDicomRegistrationMatrices(regInfo);

            // During an undo the processor state is left unchanged.
            if (!IsProcessorRejecting)
            {
                CurrentProcessorState = RegisterDicomProcessorState.NoRegistrationDone;
            }
        }

        /// <summary>
        /// Restores the DICOM scans to their state at the moment processor was applied.
        /// </summary>
        public void RestoreToThreePointRegistrationState(DicomRegistrationInformation regInfo, Jaw jaw, Scene scene, bool keepCurrentBFRAlignment)
        {
            if (regInfo == null || regInfo.DicomScan == null || jaw == null || scene == null)
                return;

            // Multiplying by the inverse of the best-fit matrix undoes the best-fit step. Other
            // parts are moved back only when the current best-fit alignment is not kept.
            var invMat = regInfo.BestFitRegistrationMatrix.Inverse();

            if (!keepCurrentBFRAlignment)
                ApplyDicomTransformationToOtherParts(invMat, regInfo, jaw, scene);

            // Records the inverse under the three-point alignment type.
            regInfo.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.ThreePoint, invMat, keepCurrentBFRAlignment);
            regInfo.DicomScan.PrintOBox3CornersOnConsole(false);
            // After either restore method the state is BeforeBestFitRegistration, whichever
            // alignment type was rolled back.
            CurrentProcessorState = RegisterDicomProcessorState.BeforeBestFitRegistration;

        }

        /// <summary>
        /// Restores the DICOM scans to their state at the moment processor was applied.
        /// </summary>
        public void RestoreToAutoCTtoMeshAlignmentBeforeBFRState(DicomRegistrationInformation regInfo, Jaw jaw, Scene scene, bool keepCurrentBFRAlignment)
        {
            if (regInfo == null || regInfo.DicomScan == null || jaw == null || scene == null)
                return;

            // Same steps as the three-point restore, except the inverse is recorded under
            // AutomaticMeshToToothObjects.
            var invMat = regInfo.BestFitRegistrationMatrix.Inverse();

            if (!keepCurrentBFRAlignment)
                ApplyDicomTransformationToOtherParts(invMat, regInfo, jaw, scene);

            regInfo.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.AutomaticMeshToToothObjects, invMat, keepCurrentBFRAlignment);
            regInfo.DicomScan.PrintOBox3CornersOnConsole(false);
            CurrentProcessorState = RegisterDicomProcessorState.BeforeBestFitRegistration;
        }

        #endregion Finalize/Prepare/Undo Actions


        #region Overridden Methods

        /// <summary>
        /// Occurring when the scene is freeform moving something
        /// requiring the visualization of the dicom scan to update.
        /// </summary>
        public override void Scene_OnFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            // jaw may be null if the scene scans / meshes are deleted as part of the jaw removal.
            if (GetJaw() != null &&
               RegInfo != null &&
               vobj != null &&
               vobj.FreeformingAllowed &&
               !relativeMatrix.isNaN_Or_Infinity)
            {
                // Call base.
                base.Scene_OnFreeformMovement(vobj, relativeMatrix, vobjThatWasOriginallyMovedByMouseIfDifferent);

                // Update the panoramic rendering: do NOT update the 3D models, or else the matrix change of that 3D model itself will be applied twice.
                ImplantPlanningHelper.UpdatePanoramaIntersectionLineRenderEffect(vobj);
            }
        }

        #endregion Overridden Methods

        #region Enums
        /// <summary>
        /// None is never set by this class; the constructor starts with Automatic.
        /// </summary>
        public enum AlignmentMethods
        {
            None,
            Automatic,
            MarkerBased
        }
        #endregion Enums

        #region Properties

        /// <summary>
        /// Determines if a registration mesh, for registering a DICOM series onto, is loaded into the implant planning data of the jaw.
        /// </summary>
        public bool IsRegistrationMeshForDicomSeriesLoaded => this.RegInfo != null && this.RegInfo.DicomRegistrationMesh != null;

        /// <summary>
        /// Any value is accepted, None included, and no check is made against the loaded data.
        /// </summary>
        public AlignmentMethods SelectedAlignmentMethod
        {
            get
            {
                return _selectedAlignmentMethod;
            }
            set
            {
                _selectedAlignmentMethod = value;
            }
        }

        /// <summary>
        ///  Gets the default visualization preset for this processor.
        /// This property will automatically be used when <see cref="Processor.ToggleVisualizationPreset"/> is called.
        /// </summary>
        protected override DentalHelperLib.ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                // Before any registration the default preset is used. Any later state switches to
                // the preset focused on the main viewer.
                if (CurrentProcessorState == RegisterDicomProcessorState.NoRegistrationDone)
                    return DentalHelperLib.ImplantPlanningVisualizationPreset.RegisterDicomProcessorDefault;

                // After we perform any registration.
                return DentalHelperLib.ImplantPlanningVisualizationPreset.RegisterDicomProcessorFocusedOnMainViewerPreset; 
            }
        }

        /// <summary>
        /// Gets the default tooth part visibilities to use when visualizing this processor.
        /// </summary>
        protected override ToothPartTypeCollection DefaultToothPartVisibilities => DentalData.ToothPartTypeCollection.VisibleInRegisterDicomProcessor;

        /// <summary>
        /// Gets the default view visibilities for model parts to use when visualizing this processor.
        /// </summary>
        protected override DentalData.ImplantPlanning.ViewerObjectVisibilities DefaultViewerObjectVisibilities => DentalData.ImplantPlanning.ViewerObjectVisibilities.RegisterDicomProcessorVisibilities;

        /// <summary>
        /// Gets the default tooth part mouse colliders to use for this processor.
        /// </summary>
        protected override DentalData.ToothPartTypeCollection DefaultToothPartMouseColliders => DentalData.ToothPartTypeCollection.MouseColliderInRegisterDicomProcessor;

        /// <summary>
        /// Gets the default view object mouse colliders to use for this processor.
        /// </summary>
        protected override DentalData.ImplantPlanning.ViewerObjectMouseColliders DefaultViewerObjectMouseColliders => DentalData.ImplantPlanning.ViewerObjectMouseColliders.RegisterDicomProcessorMouseColliders;

        /// <summary>
        /// Defines the types of Dicom Visualizations needed to be disabled when restoring to a non-registration state.
        /// </summary>
        protected override int DisabledDicomVisualizationTypes => DicomVisualizationRestrictions.RegisterDicomProcessorRestrictions;

        /// <summary>
        /// This defines the specific registration workflow that the derived processor performs.
        /// </summary>
        protected override RegisterDicomWorkflow CurrentRegisterDicomWorkflow => RegisterDicomWorkflow.CT_to_Mesh;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Restores the original transformation matrices of the DICOM scans from the start of the processor.
        /// </summary>
        protected override void RestoreRegistrationInformationAtProcessorStart()
        {
            // With no DICOM object or registration information, there is nothing to restore.
            if (DicomObject == null || RegInfo == null)
                return;
            // Without a backup, the stored start values were never filled from the jaw, so nothing
            // is written back.
            if (!BackupCreatedForDICOMRegistrationInformation)
                return;

            // Restore original registration information.
            //    Call the base so that BestFitRegistrationMatrix is restored
            base.RestoreRegistrationInformationAtProcessorStart();

            // ... and then:
            if (_threePointRegistrationAtProcessorStart.isZero && !_bestFitRegistrationAtProcessorStart.isZero && Debugger.IsAttached)
                throw new Exception("3PR was zero but BFR was not.");
            
            // Written after the base call, which restores the best-fit matrix, so all four start
            // values return together.
            RegInfo.ThreePointRegistrationMatrix = _threePointRegistrationAtProcessorStart;
            RegInfo.AutomaticCTtoMeshMatrix = _automaticCTtoMeshRegistrationAtProcessorStart;
            RegInfo.ThreePointAlignmentInfo = _threePointAlignmentInfoAtProcessorStart;
        }

        /// <summary>
        /// Marks the jaw's workflow as RegisterDicomSeriesWithModel whenever registration
        /// information exists; otherwise it does nothing.
        /// </summary>
        protected override void SetDICOMAlignmentWorkflow(Jaw jaw)
        {
             //Set the registration workflow to the DICOM Series Registration option.
            if (jaw != null &&
                jaw.ImplantPlanningData != null &&
                this.GetDicomRegistrationInformation(jaw) != null)
            {
                this.GetDicomRegistrationInformation(jaw).SelectedDICOMAlignmentWorkflowByUser =
                    DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.RegisterDicomSeriesWithModel;
            }

        }

        /// <summary>
        /// Takes an automatic alignment matrix and evaluates whether it appears to be reliable enough to use.
        /// </summary>
        /// <param name="autoAlignmentMatrix">Matrix to evaluate.</param>
        /// <returns>True if the matrix is a valid transformation, otherwise false.</returns>
        private bool IsAutomaticAlignmentResultReliable(Matrix4 autoAlignmentMatrix)
        {
            // Minimal evaluation: no xform found, can't be reliable.
            if (autoAlignmentMatrix.isNaN_Or_Infinity || autoAlignmentMatrix.isZero)
                return false;

            // If I've gotten this far, I found a valid xform.
            return true;
        }

        #endregion Methods
    }
}
