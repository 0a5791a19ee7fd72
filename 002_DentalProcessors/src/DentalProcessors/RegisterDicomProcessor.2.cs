/*
 * Runs the step that aligns a DICOM head scan with a jaw's scanned registration objects, on top of
 * RegisterDicomProcessorBase. An isosurface of the volume inside a chosen box becomes the
 * registration mesh stored in the registration information. The distance from the selected
 * registration object to that mesh is then painted as a false-color texture whose full range is
 * FalseColorMaxDistance. The processor state (none, three-point, best-fit, manual) decides whether
 * coloring may turn on and which view preset applies. Freeforming the selected object subscribes
 * OnMeshChanged so the texture is recomputed on each mesh change, and undo returns the jaw, scene
 * and scan to their unregistered state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime;
using System.Linq;
using DentalBaseDotNet;
using DentalBase;
using DentalData;
using DentalData.ImplantPlanning;
using DentalNesting;
using DentalHelperLib;
using DentalProcessors;

namespace DentalProcessors
{
    /// <summary>
    /// Performs the registration of a DICOM head scan onto the object.
    /// </summary>
    public partial class RegisterDicomProcessor : RegisterDicomProcessorBase, INotifyPropertyChanged
    {
        // Statics
        public const string MeshDataDeformationWeightsForRegistrationObjectLabel =
            "DeformationWeightsForRegistrationObject";

        //////////////////////////////////////////////////////////////////////////////
        // State Requried for Processor Restore //////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////
        bool _hasDicomRegistrationMeshAtProcessorStart = false;


        //////////////////////////////////////////////////////////////////////////////
        // 3-Point State Requried for BFR Initialization /////////////////////////////
        //////////////////////////////////////////////////////////////////////////////
        Matrix4 _threePointRegistrationAtProcessorStart = Matrix4.Identity;
        /// <summary>
        /// Start-of-processor values begin neutral (identity matrices, an empty box, NaN threshold
        /// and error); the constructor sets the same values again.
        /// </summary>
        Matrix4 _bestFitRegistrationAtProcessorStart = Matrix4.Identity;
        OBox3 _dicomRegistrationMeshROIAtProcessorStart = OBox3.EmptyBox;
        double _dicomRegistrationMeshIsoThresholdAtProcessorStart = double.NaN;
        /// <summary>
        /// Raw native mesh pointer, not tracked by the garbage collector; the constructor sets it
        /// to null.
        /// </summary>
        unsafe IMesh* _dicomRegistrationMeshAtProcessorStart;
        bool _markedRegionsOnRegistrationObjectExistAtProcessorStart = false;
        Dictionary<ToothPart, int> _registrationObjectsToothPartsBackupIDsAtProcessorStart = new Dictionary<ToothPart, int>();
        /// <summary>
        /// -1 means no count recorded; SetupExtractedDicomRegistrationMesh stores the vertex count
        /// of each newly extracted mesh here.
        /// </summary>
        int _dicomRegistrationMeshVertexCountUnprocessed = -1;
        double _bfrErrorAtProcessorStart = double.NaN;

        /// <summary>
        /// Fixed label passed together with FeatureLabel.None to SetFeatureLabels when registration
        /// objects are reset.
        /// </summary>
        public FeatureLabel UsedFeatureLabelForBFR
        {
            get
            {
                return FeatureLabel.IgnoreForBestFitRegistration;
            }
        }

        /// ------------------------------------------    
        /// <summary>
        /// Returns if the registration mesh for the DICOM data
        /// has been loaded in the current jaw/scan.
        /// </summary>
        public bool IsRegistrationMeshForDicomSeriesLoaded
        {
            get
            {
                // False both when there is no registration information and when it holds no
                // registration mesh.
                bool retval;
                if (this.RegInfo != null &&
                    this.RegInfo.DicomRegistrationMesh != null)
                {
                    retval = true;
                }
                else
                {
                    retval = false;
                }

                GC.KeepAlive(this);
                return (retval);
            }
        }

        public unsafe RegisterDicomProcessor()
        {
            // Stays false if any step below throws, so the finally block disposes the base before
            // the exception leaves the constructor.
            bool _stream_ok = false;
            try
            {

                //////////////////////////////////////////////////////////////
                // Handle Defaults ///////////////////////////////////////////
                //////////////////////////////////////////////////////////////
                this.ControlTypeName = "DentalProcessorControls.RegisterDicomProcessorControl";
                // Same module ID that GetApplicableTeeth passes to the dongle check.
                this.m_DongleModuleID = 11;
                this.MultithreadAction = false;

                //////////////////////////////////////////////////////////////
                // Initialize Processor State Variables //////////////////////
                //////////////////////////////////////////////////////////////

                this._hasDicomRegistrationMeshAtProcessorStart = false;
                this._threePointRegistrationAtProcessorStart = Matrix4.Identity;
                this._bestFitRegistrationAtProcessorStart = Matrix4.Identity;
                this._dicomRegistrationMeshROIAtProcessorStart = OBox3.EmptyBox;
                this._dicomRegistrationMeshIsoThresholdAtProcessorStart = double.NaN;
                this._dicomRegistrationMeshAtProcessorStart = null;
                this._registrationObjectsToothPartsBackupIDsAtProcessorStart = new Dictionary<ToothPart, int>();
                this._dicomRegistrationMeshVertexCountUnprocessed = -1;
                this._bfrErrorAtProcessorStart = double.NaN;

                // A NaN or non-positive setting falls back to 1.0, e.g. a stored 0 becomes 1.0, so
                // the false-color range starts out positive.
                this.FalseColorMaxDistance = ApplicationSettingsProviderImplantPlanning.Instance.RegisterDicomProcessorFalseColorMaxDistance;
                if (double.IsNaN(this.FalseColorMaxDistance) || this.FalseColorMaxDistance <= 0)
                {
                    this.FalseColorMaxDistance = 1.0f;
                }

                //////////////////////////////////////////////////////////////
                // Finalize Processor State Initialization ///////////////////
                //////////////////////////////////////////////////////////////

                _stream_ok = true;
            }
            finally
            {
                if (!_stream_ok)
                {
                    base.Dispose(true);
                }
            }
        }

        public override void FinalizeAction()
        {
            // Without a jaw nothing is finalized, not even the base step.
            if (this.GetJaw() != null)
            {
                base.FinalizeAction();

                // Mark the DICOM Scan with the Processor that used it
                foreach (DicomScan dicomHeadScan in this.GetJaw().DicomHeadScans)
                {
                    dicomHeadScan.SetProcessorUsed(this.GetType());
                }

                // Runs after the base finalize and after marking the scans, so every registration
                // object leaves with weights 1.0 and its labels reset.
                this.ResetDeformationWeightsAndUsedFeatureLabelForAllRegistrationObjects();
            }
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }


        public override void UndoAction()
        {
            // The lock is taken in the finally of an empty try, so an asynchronous abort cannot
            // split acquiring it from storing it in the local that the outer finally uses to
            // release it.
            Viewer.SuppressDrawLock suppressDrawLock = null;
            Scene scene = null;
            try
            { }
            finally
            {
                // Suppress drawing of the scene
                scene = this.GetScene();
                if (scene != null)
                {
                    suppressDrawLock = scene.GetSuppressDrawLock();
                }
            }

            // Rejecting is flagged first so RestoreToNonRegistrationState leaves
            // CurrentProcessorState alone; then objects are restored, freeforming stops, start
            // information is restored and weights are reset, before the view is refocused.
            try
            {
                // REJECTING
                this.IsProcessorRejecting = true;

                // RESTORE TO INITIAL STATE
                DicomScan dicomScan = this.DicomObject;
                DicomRegistrationInformation regInfo = this.RegInfo;
                scene = this.GetScene();
                Jaw jaw = this.GetJaw();

                // Restore Regsitration Objects
                RestoreToNonRegistrationState(jaw, scene, dicomScan, regInfo);

                // Turn off freeforming for the object 
                TurnOffFreeformingForSelectedRegistrationObject();

                // Restore other parameters to remove the DICOM effect on the scene from the DicomRegistrationInformation
                this.RestoreRegistrationInformationAtProcessorStart();

                // Reset the used feature label and deformation weights
                this.ResetDeformationWeightsAndUsedFeatureLabelForAllRegistrationObjects();

                // Focus View
                double zoomBoxScale = RegisterDicomProcessorBase.ZoomBoxScaleFactor;
                scene = this.GetScene();
                jaw = this.GetJaw();
                ImplantPlanningHelper.FocusViewerObject(this.DicomObject, jaw, scene, zoomBoxScale);

                // The base undo runs last, after this class has restored the registration state
                // and the view.
                base.UndoAction();
            }
            finally
            {
                // Resume Drawing On Scene
                if (suppressDrawLock != null)
                {
                    // Disposing the lock resumes drawing and EnforceDrawNow redraws at once, even
                    // when the body threw.
                    suppressDrawLock.Dispose();
                }
                if (this.GetScene() != null)
                {
                    this.GetScene().EnforceDrawNow();
                }
            }
            GC.KeepAlive(this);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retval = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Module1.wpp is shared across calls: at 0 the dongle check runs once, with wpp set to
            // 1 during it and 2 on success; a failed check calls Module1.anit and returns no
            // teeth, and since wpp then stays 1, every later call also returns no teeth.
            if (Module1.wpp == 0)
            {
                Module1.wpp = 1;
                if (Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.wpp = 2;
                }
                else
                {
                    Module1.anit();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            else if (Module1.wpp == 1)
            {
                return new List<Tooth>();
            }
            // Only the first applicable tooth's jaw is examined; if it has no implant planning
            // data or registration information, the processor offers no teeth.
            if (retval.Count > 0 && retval[0].Jaw != null && retval[0].Jaw.ImplantPlanningData != null && retval[0].Jaw.ImplantPlanningData.RegistrationInformation != null)
            {
                Jaw jaw = retval[0].Jaw;
                // With JawType.Both the prosthesis and bypass checks are skipped and the base
                // result is returned.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
                {
                    // Not a fully edentulous case
                    DicomRegistrationInformation regInfo = jaw.ImplantPlanningData.RegistrationInformation;
                    // For example, a single-jaw case with one YYProsthesisMesh part, where
                    // registration was not done on an externally loaded prosthesis mesh, returns
                    // an empty list.
                    if (!(regInfo.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase) &&
                        jaw.AllPartsOfType(ToothPartType.YYProsthesisMesh).Count > 0)
                    {
                        // Stop processor if the user has loaded the prosthesis mesh
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    else if (regInfo.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.Bypass)
                    {
                        // Stop processor if the user has bypassed the DICOM Alignment
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                }
                return retval;
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? retval = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            // A definite false from the base is final; true or null goes on to the jaw check.
            if (retval.HasValue == true && retval.Value == false)
            {
                GC.KeepAlive(this);
                return retval;
            }

            // Only Look for the correct jaw
            if ((t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Lower && (bool)t.IsLower) ||
                (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Upper && (bool)t.IsUpper))
            {
                GC.KeepAlive(this);
                return retval;
            }

            // Reached when Both is selected or the tooth is on the other jaw, e.g. an upper tooth
            // while Lower is selected.
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Applies to every part type in RegisterOntoTheseInRegisterDicomProcessor and is called
        /// from both FinalizeAction and UndoAction; without a jaw nothing happens.
        /// </summary>
        public void ResetDeformationWeightsAndUsedFeatureLabelForAllRegistrationObjects()
        {
            if (this.GetJaw() != null)
            {
                Jaw jaw = this.GetJaw();
                foreach (ToothPart registrationObject in
                         jaw.AllPartsOfTypes(ToothPartTypeCollection
                             .RegisterOntoTheseInRegisterDicomProcessor))
                {
                    registrationObject.ResetMeshDeformationWeights((float)1.0f);

                    registrationObject.SetFeatureLabels(FeatureLabel.None,
                                                        UsedFeatureLabelForBFR);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns InvalidArgument if the DICOM object, scene, watchdog or registration information
        /// is missing. Otherwise the isosurface goes into a temporary object, passes a size check,
        /// is moved into world space and copied into a new XXRegistrationMesh part stored in
        /// RegInfo. On any failure the mesh held in RegInfo is removed, whether it is the earlier
        /// one or the new one.
        /// </summary>
        public RetVal ExtractDicomRegistrationMesh(OBox3 roi, AsyncOperationWatchDog wd)
        {
            if (this.DicomObject != null &&
                this.GetScene() != null &&
                wd != null &&
                RegInfo != null)
            {
                // Temporary object that receives the isosurface; the finally block disposes it in
                // every case.
                ViewerObject roiExtractedMesh = new ViewerObject(this.GetScene());
                RetVal retval = RetVal.GenericError;
                try
                {
                    // Determine isovalue for mesh 
                    Vec3 voxelSize = this.DicomObject.LoadedSeries.Images[0].Spacing;
                    // Last argument to the generator is the smallest spacing of the first image,
                    // e.g. spacing 0.3 x 0.3 x 0.5 gives 0.3.
                    float isoValue = (float) Math.Min(Math.Min(voxelSize.x, voxelSize.y), voxelSize.z);

                    int removeMeshComponentsWithLessThanThisNumberOfVertices = ApplicationSettingsProviderImplantPlanning.Instance.RemoveMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices;

                    retval = this.DicomObject.GenerateIsosurfaceMesh(roiExtractedMesh,
                                                                     wd,
                                                                     roi,
                                                                     removeMeshComponentsWithLessThanThisNumberOfVertices,
                                                                     0.1f,
                                                                     isoValue);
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
                                // An earlier registration mesh is removed from the scene only once
                                // the new extraction has passed the size check.
                                this.GetScene().RemoveObject(this.RegInfo.DicomRegistrationMesh, true);
                                this.RegInfo.DicomRegistrationMesh = null;
                            }

                            // Take over the transformation of the DICOM volume
                            Matrix4 vol_m = this.DicomObject.MatrixToWorld;
                            // The extracted mesh adopts the volume's world matrix, and the
                            // following call bakes it into the vertices so the mesh lies where the
                            // volume is shown.
                            roiExtractedMesh.MatrixToWorld = vol_m;
                            // Bake Reset WCS matrices (move according to the
                            // transformation we took from the volume object)
                            roiExtractedMesh.ApplyTransformationToMesh();

                            // Create new registration mesh
                            ToothPart registrationMesh = new ToothPart(
                                ToothPartType.XXRegistrationMesh,
                                this.GetScene());
                            this.RegInfo.DicomRegistrationMesh = registrationMesh;
                            this.RegInfo.DicomRegistrationMesh.SetMeshFrom(roiExtractedMesh, false);

                            // The volume's current inner threshold is recorded and copied to the
                            // three-point alignment, so both carry the threshold the mesh was
                            // extracted with.
                            this.RegInfo.DicomRegistrationMeshIsoThreshold = this.DicomObject.IsoInnerThreshold;
                            this.RegInfo.ThreePointAlignmentRegistration.IsoThreshold = this.RegInfo.DicomRegistrationMeshIsoThreshold;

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
        /// Colors the mesh, adds it to the viewer, enables its serialization and records its vertex
        /// count; with no registration information or no mesh it does nothing.
        /// </summary>
        public void SetupExtractedDicomRegistrationMesh()
        {
            if (this.RegInfo != null &&
                this.RegInfo.DicomRegistrationMesh != null)
            {
                // Set the color of the registration mesh to blanched almond
                RenderMaterial renderMaterial = this.RegInfo.DicomRegistrationMesh.RenderMaterial;
                renderMaterial.ColorDiffuse = Color.BlanchedAlmond;
                this.RegInfo.DicomRegistrationMesh.RenderMaterial = renderMaterial;
                this.RegInfo.DicomRegistrationMesh.IsAddedToViewer = true;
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
        /// Called when false-color mode turns on and from OnMeshChanged; paints into texture slot
        /// _falseColorTextureID, with zero for both following numeric arguments and false for the
        /// last flag.
        /// </summary>
        public void InitializeDistanceColoringOfSelectedRegistrationObject()
        {
            if (this.SelectedRegistrationToothPart != null)
            {
                // Uses the FalseColorMaxDistance property, with its 1.0 mm fallback.
                double maxFalseColorDistance = this.FalseColorMaxDistance;

                int textureID = this._falseColorTextureID;
                ToothPart registrationHullMesh = this.RegInfo.DicomRegistrationMesh;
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

        /// ------------------------------------------    
        /// <summary>
        /// Resets the registration matrices of the DICOM object.
        /// </summary>
        public override void ResetDicomRegistrationMatrices(DicomScan dicomScan,
                                                            DicomRegistrationInformation regInfo)
        {
            // Delegates to the base only when the scan, the information, the selected registration
            // object and its primary-view object all exist; otherwise nothing is reset.
            if (dicomScan != null &&
                regInfo != null &&
                regInfo.SelectedRegistrationObject != null &&
                regInfo.SelectedRegistrationObject.RegistrationObjectInPrimaryView != null)
            {
                base.ResetDicomRegistrationMatrices(dicomScan, regInfo);
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        }


        /// ------------------------------------------    
        /// <summary>
        /// Restores head scan data to its default state
        /// before any registration occurred.
        /// </summary>
        public override void RestoreToNonRegistrationState(Jaw jaw,
                                                           Scene scene,
                                                           DicomScan dicomScan,
                                                           DicomRegistrationInformation regInfo)
        {
            if (jaw != null &&
                scene != null &&
                regInfo != null &&
                dicomScan != null)
            {
                // The base restore runs first, then the matrices are reset through this class's
                // guarded override.
                base.RestoreToNonRegistrationState(jaw,
                                                   scene,
                                                   dicomScan,
                                                   regInfo);

                // Reset Registration Matrices in Regsitration hul
                this.ResetDicomRegistrationMatrices(dicomScan, regInfo);

                // Restore the UI to the initialized state if not rejecting.
                if (!this.IsProcessorRejecting)
                {
                    this.CurrentProcessorState = RegisterDicomProcessorState.NoRegistrationDone;
                }
            }
        }

        /// <summary>
        /// Undoes the best-fit step with the inverse of the current best-fit matrix, taken before
        /// UpdateAlignmentByType is called. With keepBFRMatrix false the inverse is also applied to
        /// the other parts; with true only the registration information receives it. The state ends
        /// as ThreePointRegistrationDone.
        /// </summary>
        public void RestoreToThreePointRegistrationState(DicomScan dicomScan,
                                                         DicomRegistrationInformation regInfo,
                                                         Jaw jaw,
                                                         Scene scene,
                                                         bool keepBFRMatrix)
        {
            if (dicomScan != null &&
                regInfo != null &&
                jaw != null &&
                scene != null)
            {
                // Compute Inverse Matrix
                Matrix4 bfr_inverse = regInfo.BestFitRegistrationMatrix.Inverse();
                if (keepBFRMatrix == false)
                {
                    // Perform Inverse BFR on other objects to get them aligned again
                    this.ApplyDicomTransformationToOtherParts(bfr_inverse,
                                                              regInfo,
                                                              jaw,
                                                              scene);
                }

                // Store inverse BFR in registration information
                regInfo.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.ThreePoint,
                                              bfr_inverse,
                                              keepBFRMatrix);

                // Print out reg state for debugging
                dicomScan.PrintOBox3CornersOnConsole(false);

                this.CurrentProcessorState = RegisterDicomProcessorState.ThreePointRegistrationDone;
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
        /// Setting true takes effect only with a registration mesh and a best-fit or manual
        /// registration done; otherwise, and on any false, the texture slot is switched off on the
        /// selected object and the flag is forced false. E.g. setting true in
        /// ThreePointRegistrationDone leaves the property false.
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
                        this.RegInfo.SelectedRegistrationObject.RegistrationObjectInPrimaryView.SetTexture(this._falseColorTextureID, false, null);
                    }
                    this._falseColorModeEnabled = false;
                }
                // Both paths ask for a redraw soon rather than at once.
                if (this.GetScene() != null)
                {
                    this.GetScene().EnforceDrawSoon();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Texture slot used both to paint the distance colors and to switch them off.
        /// </summary>
        int _falseColorTextureID = 2;
        bool _isDistanceColoringUpdateRequired = false;
        double _falseColorMaxDistance = 1.0f;

        /// <summary>
        /// The setter stores any value; only the constructor replaces a NaN or non-positive setting
        /// by 1.0.
        /// </summary>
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

        ThreePointAlignmentRegistration _threePointAlignmentRegistrationAtProcessorStart;

        /// <summary>
        /// Returns the LOD preset to be applied whenever the processor is activated.
        /// </summary>
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                // Before any registration the default preset applies; after any registration step
                // the preset focused on the main viewer is used.
                if (this.CurrentProcessorState == RegisterDicomProcessorState.NoRegistrationDone)
                {
                    return ImplantPlanningVisualizationPreset.RegisterDicomProcessorDefault;
                }
                else
                {
                    return ImplantPlanningVisualizationPreset.RegisterDicomProcessorFocusedOnMainViewerPreset;
                }
            }
        }

        /// <summary>
        /// Returns the default tooth part visibilities to be applied whenever the processor is activated.
        /// </summary>
        protected override ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                return ToothPartTypeCollection.VisibleInRegisterDicomProcessor;
            }
        }

        /// <summary>
        /// Returns the default viewer object visibilities to be applied whenever the processor is activated.
        /// </summary>
        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                return ViewerObjectVisibilities.RegisterDicomProcessorVisibilities;
            }
        }

        /// <summary>
        /// Returns the default tooth part mouse colliders to be applied whenever the processor is activated.
        /// </summary>
        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get
            {
                return ToothPartTypeCollection.MouseColliderInRegisterDicomProcessor;
            }
        }

        /// <summary>
        /// Returns the default viewer object mouse colliders to be applied whenever the processor is activated.
        /// </summary>
        protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                return ViewerObjectMouseColliders.RegisterDicomProcessorMouseColliders;
            }
        }

        protected override int DisabledDicomVisualizationTypes
        {
            get
            {
                return DicomVisualizationRestrictions.RegisterDicomProcessorRestrictions;
            }
        }

        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // A new collection on each get, holding the lower and upper stent striation part
                // types.
                ToothPartTypeCollection retval = new ToothPartTypeCollection();
                retval.Add(ToothPartType.LowerStentStriations);
                retval.Add(ToothPartType.UpperStentStriations);
                return retval;
            }
        }

        protected override void SetDICOMAlignmentWorkflow(Jaw jaw)
        {
            // With planning data and registration information present, three-point alignment is
            // always chosen as the user's workflow.
            if (jaw != null &&
                jaw.ImplantPlanningData != null &&
                this.GetDicomRegistrationInformation(jaw) != null)
            {
                this.GetDicomRegistrationInformation(jaw).SelectedDICOMAlignmentWorkflowByUser =
                    DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ThreePointAlignment;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// After the base enables freeforming, coloring is requested unless the setting disables
        /// updates during manual alignment, and the property's own state check may still refuse it.
        /// The handler is removed before it is added, so repeated calls leave one subscription.
        /// </summary>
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
        /// <summary>
        /// Coloring is requested when freeforming stops, even if the setting suppressed it during
        /// movement, and mesh-change updates are unsubscribed.
        /// </summary>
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

        /// <summary>
        /// Movements are ignored without a jaw or registration information, for objects not allowed
        /// to freeform, or with a NaN or infinite matrix; otherwise the base moves the object and
        /// its panorama intersection line is updated.
        /// </summary>
        public override void Scene_OnFreeformMovement(ViewerObject vobj,
                                                      Matrix4 relativeMatrix,
                                                      ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (this.GetJaw() != null &&
                RegInfo != null &&
                vobj != null &&
                vobj.FreeformingAllowed &&
                relativeMatrix.isNaN_Or_Infinity == false)
            {
                base.Scene_OnFreeformMovement(vobj, relativeMatrix, vobjThatWasOriginallyMovedByMouseIfDifferent);

                // Update Panoramic Intersection line
                ImplantPlanningHelper.UpdatePanoramaIntersectionLineRenderEffect(vobj);

                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
                return;
            }
        }

        /// <summary>
        /// Recomputes the distance texture only when false-color mode is on and the changed object
        /// is the selected registration object; the change flags and sendLaterAgainPlease are left
        /// untouched.
        /// </summary>
        private void OnMeshChanged(ViewerObject objThatChanged,
                                   bool MeshCoordinateSystemTransformationChanged,
                                   bool VertexPositionDataChanged,
                                   bool TriangleIndexDataChanged,
                                   int MeshChangeIdentifier,
                                   ref bool sendLaterAgainPlease)
        {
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
        /// The disposing path cleans up through DisposeManaged and then the base with true; the
        /// finalizer path calls DisposeNative directly and the base with false. Each base call sits
        /// in a finally so it runs even if local cleanup throws.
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
    }
}
