using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
    /// <summary>
    /// Registers a DICOM scan onto an existing model through interactively defined 3 Points or through Automatic Registration of a DRB/MUA mesh.
    /// </summary>
    public partial class RegisterDicomProcessor : RegisterDicomProcessorBase, System.ComponentModel.INotifyPropertyChanged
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

        #region Members of RegisterDicomProcessor.2.cs

        // Statics
        public const string MeshDataDeformationWeightsForRegistrationObjectLabel =
            "DeformationWeightsForRegistrationObject";

        //////////////////////////////////////////////////////////////////////////////
        // State Requried for Processor Restore //////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////
        bool _hasDicomRegistrationMeshAtProcessorStart = false;

        /// <summary>
        /// Captured on activation so that cancel can put the best-fit matrix back; identity means
        /// nothing has been captured yet.
        /// </summary>
        Matrix4 _bestFitRegistrationAtProcessorStart = Matrix4.Identity;
        OBox3 _dicomRegistrationMeshROIAtProcessorStart = OBox3.EmptyBox;
        /// <summary>
        /// NaN marks that no iso threshold was captured, so it cannot be mistaken for a real
        /// threshold.
        /// </summary>
        double _dicomRegistrationMeshIsoThresholdAtProcessorStart = double.NaN;
        /// <summary>
        /// Native mesh pointer captured on activation; null means no mesh existed or none was
        /// captured.
        /// </summary>
        unsafe IMesh* _dicomRegistrationMeshAtProcessorStart;
        bool _markedRegionsOnRegistrationObjectExistAtProcessorStart = false;
        Dictionary<ToothPart, int> _registrationObjectsToothPartsBackupIDsAtProcessorStart = new Dictionary<ToothPart, int>();
        /// <summary>
        /// -1 means no registration mesh has been set up yet. It becomes the vertex count in
        /// SetupExtractedDicomRegistrationMesh.
        /// </summary>
        int _dicomRegistrationMeshVertexCountUnprocessed = -1;
        /// <summary>
        /// NaN marks that no best-fit error was recorded at activation.
        /// </summary>
        double _bfrErrorAtProcessorStart = double.NaN;

        /// <summary>
        /// The label that marks regions to leave out of best-fit registration. FinalizeAction and
        /// UndoAction clear it from every registration object through
        /// ResetDeformationWeightsAndUsedFeatureLabelForAllRegistrationObjects.
        /// </summary>
        public FeatureLabel UsedFeatureLabelForBFR
        {
            get
            {
                return FeatureLabel.IgnoreForBestFitRegistration;
            }
        }

        public void ResetDeformationWeightsAndUsedFeatureLabelForAllRegistrationObjects()
        {
            if (this.GetJaw() != null)
            {
                Jaw jaw = this.GetJaw();
                // Only the part types in RegisterOntoTheseInRegisterDicomProcessor are reset.
                foreach (ToothPart registrationObject in
                         jaw.AllPartsOfTypes(ToothPartTypeCollection
                             .RegisterOntoTheseInRegisterDicomProcessor))
                {
                    // A weight of 1.0 on every vertex means uniform deformation, so no region is
                    // held back.
                    registrationObject.ResetMeshDeformationWeights(1.0f);

                    // Clears the best-fit ignore label so that later best-fit runs use the whole
                    // surface.
                    registrationObject.SetFeatureLabels(FeatureLabel.None,
                                                        UsedFeatureLabelForBFR);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Builds the registration mesh from the DICOM volume inside roi. Returns InvalidArgument
        /// when the scan, scene, watchdog or registration information is missing. Returns an error,
        /// leaving no registration mesh behind, when extraction fails or gives too small a result.
        /// </summary>
        public RetVal ExtractDicomRegistrationMesh(OBox3 roi, AsyncOperationWatchDog wd)
        {
            if (this.DicomObject != null &&
                this.GetScene() != null &&
                wd != null &&
                RegInfo != null)
            {
                ViewerObject roiExtractedMesh = new ViewerObject(this.GetScene());
                RetVal retval = RetVal.GenericError;
                try
                {
                    // Determine isovalue for mesh 
                    Vec3 voxelSize = this.DicomObject.LoadedSeries.Images[0].Spacing;
                    // Uses the smallest voxel spacing. For example, a spacing of (0.3, 0.3, 0.25)
                    // gives 0.25.
                    float isoValue = (float) Math.Min(Math.Min(voxelSize.x, voxelSize.y), voxelSize.z);

                    // Components with fewer vertices than this setting are dropped as noise before
                    // the mesh is used.
                    int removeMeshComponentsWithLessThanThisNumberOfVertices = ApplicationSettingsProviderImplantPlanning.Instance.RemoveMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices;

                    retval = this.DicomObject.GenerateIsosurfaceMesh(roiExtractedMesh,
                                                                     wd,
                                                                     roi,
                                                                     removeMeshComponentsWithLessThanThisNumberOfVertices,
                                                                     0.1f,
                                                                     isoValue);
                    // Both checks are needed: a successful return with a degenerate result is
                    // still rejected by the size check below.
                    if (retval == RetVal.OK && roiExtractedMesh != null)
                    {
                        // Check that sufficient triangles were extracted
                        OBox3 bbox = roiExtractedMesh.BoundingBox;
                        Vec3 ext = bbox.Extends;
                        // Every side of the bounding box must be at least 5 mm. A box of 40 x 30 x
                        // 4 mm is rejected, and retval is then an error.
                        retval = RetVal.GenericError;
                        if (ext.Min >= 5) // in mm
                        {
                            // Get rid of previous registration mesh
                            if (this.RegInfo.DicomRegistrationMesh != null)
                            {
                                // The old mesh is removed only after the new extraction has passed
                                // the size check.
                                this.GetScene().RemoveObject(this.RegInfo.DicomRegistrationMesh, true);
                                this.RegInfo.DicomRegistrationMesh = null;
                            }

                            // Take over the transformation of the DICOM volume
                            Matrix4 vol_m = this.DicomObject.MatrixToWorld;
                            // The extracted mesh is in volume coordinates, so it takes on the
                            // volume's placement before that transform is baked into the vertices.
                            roiExtractedMesh.MatrixToWorld = vol_m;
                            // Bake Reset WCS matrices (move according to the
                            // transformation we took from the volume object)
                            roiExtractedMesh.ApplyTransformationToMesh();

                            // Create new registration mesh
                            ToothPart registrationMesh = new ToothPart(
                                ToothPartType.XXRegistrationMesh,
                                this.GetScene());
                            this.RegInfo.DicomRegistrationMesh = registrationMesh;
                            // Copies the mesh out of the temporary object, which is disposed in
                            // the finally block below.
                            this.RegInfo.DicomRegistrationMesh.SetMeshFrom(roiExtractedMesh, false);

                            this.RegInfo.DicomRegistrationMeshIsoThreshold = this.DicomObject.IsoInnerThreshold;
                            // Three-point alignment has to use the same threshold that produced
                            // this mesh.
                            this.RegInfo.ThreePointAlignmentInfo.IsoThreshold = this.RegInfo.DicomRegistrationMeshIsoThreshold;

                            SetupExtractedDicomRegistrationMesh();

                            retval = RetVal.OK;
                        }
                    }
                }
                catch (OutOfMemoryException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // retval is an error after a failed size check, a failing generator or an
                    // exception; in each case the registration mesh is removed.
                    if (retval != RetVal.OK)
                    {
                        // Get rid of registration mesh in the event of
                        // DICOM processing failure's
                        this.GetScene().RemoveObject(this.RegInfo.DicomRegistrationMesh, true);
                        this.RegInfo.DicomRegistrationMesh = null;
                    }

                    // The temporary extraction object is always disposed, whether extraction
                    // succeeded or failed.
                    if (roiExtractedMesh != null)
                    {
                        roiExtractedMesh.Dispose();
                        roiExtractedMesh = null;
                    }
                }
                GC.KeepAlive(this);
                return retval;
            }
            return RetVal.InvalidArgument;
        }

        /// <summary>
        /// Makes the new registration mesh visible and saved with the case, and records its raw
        /// vertex count.
        /// </summary>
        public void SetupExtractedDicomRegistrationMesh()
        {
            if (this.RegInfo != null &&
                this.RegInfo.DicomRegistrationMesh != null)
            {
                // Set the color of the registration mesh to blanched almond
                RenderMaterial renderMaterial = this.RegInfo.DicomRegistrationMesh.RenderMaterial;
                // RenderMaterial is read, changed and written back as a whole. Setting the colour
                // in place might not reach the object.
                renderMaterial.ColorDiffuse = Color.BlanchedAlmond;
                this.RegInfo.DicomRegistrationMesh.RenderMaterial = renderMaterial;
                this.RegInfo.DicomRegistrationMesh.IsAddedToViewer = true;
                // Serialization is turned on so that the extracted mesh is saved with the case.
                this.RegInfo.DicomRegistrationMesh.SerializationDisabled = false;

                this.DicomRegistrationMeshVertexCountUnprocessed = this.RegInfo.DicomRegistrationMesh.VertexCount;
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Colours the selected registration object by its distance to the DICOM registration mesh.
        /// Does nothing without a selected object.
        /// </summary>
        public void InitializeDistanceColoringOfSelectedRegistrationObject()
        {
            if (this.SelectedRegistrationToothPart != null)
            {
                // Uses the FalseColorMaxDistance property, with its 1.0 mm fallback.
                double maxFalseColorDistance = this.FalseColorMaxDistance;

                int textureID = this._falseColorTextureID;
                ToothPart registrationHullMesh = this.RegInfo.DicomRegistrationMesh;
                // RegInfo and its registration mesh are not null-checked here. Callers go through
                // FalseColorModeEnabled or OnMeshChanged.
                ViewerObject.VisualizeDistancesWithFalseColorsInTexture(this.SelectedRegistrationToothPart, // Registration Object
                                                                        registrationHullMesh,                // Target
                                                                        textureID,                           // TextureID to use for the false colors
                                                                        maxFalseColorDistance,               // Max Distance in mm before color coding = maxColor
                                                                        0.0,
                                                                        0.0,
                                                                        false);
                GC.KeepAlive(this);
            }
        }

        public bool HasDicomRegistrationMeshAtProcessorStart
        {
            get
            {
                return (this._hasDicomRegistrationMeshAtProcessorStart);
            }
            set
            {
                this._hasDicomRegistrationMeshAtProcessorStart = value;
            }
        }

        public int DicomRegistrationMeshVertexCountUnprocessed
        {
            get
            {
                return (this._dicomRegistrationMeshVertexCountUnprocessed);
            }
            set
            {
                this._dicomRegistrationMeshVertexCountUnprocessed = value;
            }
        }

        bool _falseColorModeEnabled = false;
        /// <summary>
        /// Turning this on takes effect only when a registration mesh exists and best-fit or manual
        /// registration is done. Otherwise the texture is cleared and the flag is forced back to
        /// false, so reading it shows whether colouring is really active.
        /// </summary>
        public bool FalseColorModeEnabled
        {
            get
            {
                return (this._falseColorModeEnabled);
            }
            set
            {
                this._falseColorModeEnabled = value;

                if (value &&
                    this.RegInfo != null &&
                    this.RegInfo.DicomRegistrationMesh != null &&
                    (this.CurrentProcessorState == RegisterDicomProcessorState.BestFitRegistrationDone ||
                    this.CurrentProcessorState == RegisterDicomProcessorState.ManualRegistrationDone))
                {
                    this.InitializeDistanceColoringOfSelectedRegistrationObject();
                }
                else
                {
                    if (this.RegInfo != null &&
                        this.RegInfo.SelectedRegistrationObject != null &&
                        this.RegInfo.SelectedRegistrationObject.RegistrationObjectInPrimaryView != null)
                    {
                        // Removes the colour texture so that stale distance colours do not stay
                        // visible.
                        this.RegInfo.SelectedRegistrationObject.RegistrationObjectInPrimaryView.SetTexture(this._falseColorTextureID, false, null);
                    }
                    this._falseColorModeEnabled = false;
                }
                if (this.GetScene() != null)
                {
                    this.GetScene().EnforceDrawSoon();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The texture slot used for distance colours. The same ID is used to draw and to clear
        /// them.
        /// </summary>
        int _falseColorTextureID = 2;
        bool _isDistanceColoringUpdateRequired = false;
        double _falseColorMaxDistance = 1.0f;

        public double FalseColorMaxDistance
        {
            get
            {
                return (this._falseColorMaxDistance);
            }
            set
            {
                this._falseColorMaxDistance = value;
            }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // A new collection is built on every call, so callers can change it freely.
                ToothPartTypeCollection retval = new ToothPartTypeCollection();
                retval.Add(ToothPartType.LowerStentStriations);
                retval.Add(ToothPartType.UpperStentStriations);
                return retval;
            }
        }

        public override void TurnOnFreeformingForSelectedRegistrationObject()
        {
            if (this.SelectedRegistrationToothPart != null)
            {
                base.TurnOnFreeformingForSelectedRegistrationObject();

                // Initialize false color visualization
                FalseColorModeEnabled = !ApplicationSettingsProviderImplantPlanning.Instance.DisableDistanceVisualizationUpdateDuringManualAlignment;

                // Update the distance visualization whenever the mesh changes
                this.SelectedRegistrationToothPart.OnMeshChanged -= this.OnMeshChanged;
                this.SelectedRegistrationToothPart.OnMeshChanged += this.OnMeshChanged;
                GC.KeepAlive(this);
            }
        }
        public override void TurnOffFreeformingForSelectedRegistrationObject()
        {
            if (this.SelectedRegistrationToothPart != null)
            {
                base.TurnOffFreeformingForSelectedRegistrationObject();

                // Enable false color visualization
                FalseColorModeEnabled = true;

                // Stop listening to mesh changes
                this.SelectedRegistrationToothPart.OnMeshChanged -= this.OnMeshChanged;
                GC.KeepAlive(this);
            }
        }

        private void OnMeshChanged(ViewerObject objThatChanged,
                                   bool MeshCoordinateSystemTransformationChanged,
                                   bool VertexPositionDataChanged,
                                   bool TriangleIndexDataChanged,
                                   int MeshChangeIdentifier,
                                   ref bool sendLaterAgainPlease)
        {
            // Only changes to the selected registration object trigger recolouring; other objects'
            // events are ignored.
            if (this.FalseColorModeEnabled == true &&
                objThatChanged != null &&
                objThatChanged.Equals(this.SelectedRegistrationToothPart))
            {
                this.InitializeDistanceColoringOfSelectedRegistrationObject();
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        }

        private void DisposeManaged()
        {
            this.DisposeNative();
        }

        /// <summary>
        /// Native resources are released on both paths. The base dispose always runs, even if this
        /// class's own cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeManaged();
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
                    this.DisposeNative();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        #endregion Members of RegisterDicomProcessor.2.cs
    }
}
