/*
 * Chooses which bridge of teeth this backward-planning processor works on, prepares the 3D scene
 * for it, and lets the user place the bridge by pointing in the secondary implant planning views
 * as well as in the main scene. GetApplicableTeeth checks that the jaw has a DICOM scan, a valid
 * top jaw axis and planning data, filters candidate bridges, and lets FindNextBridge pick one and
 * set its priority. PrepareAction applies visibility rules, a density threshold and a zoom, then
 * calls TurnOnPlacementInSecondaryViews. That method subscribes to open-view and close-view events
 * and to mouse events on every open secondary scene and on the primary scene. The mouse handlers
 * share two sphere indicators, chosen by NumLeftButtonClicks, and the last primary cut texture
 * object seen. Placement in the secondary views ends after the second left click, or when Reset is
 * called without a new placement.
 */
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public partial class LoadBridgeModelsForBackwardPlanningProcessor : LoadBridgeModelsProcessor
    {
        /// <summary>
        /// Indicator sphere that follows the mouse in a secondary scene while NumLeftButtonClicks
        /// is 0. It is created on demand, hidden and cleared by
        /// DeleteAllMouseIndicatorsInSecondaryView, and recreated on the next mouse move.
        /// </summary>
        private DentalBaseDotNet.SphereObject _currentMouseIndicatorInSecondaryView01;

        /// <summary>
        /// Indicator sphere used while NumLeftButtonClicks is 1. It is dropped on its own when the
        /// mouse leaves, so the first sphere stays as the marker of the first click.
        /// </summary>
        private DentalBaseDotNet.SphereObject _currentMouseIndicatorInSecondaryView02;

        /// <summary>
        /// Passed by ref to RestrictDicomVisualizationMode in PrepareAction, so the helper can read
        /// and store the mode around its restriction. It starts as Isosurface.
        /// </summary>
        private DentalBaseDotNet.VoxelationObject.VisualizationMode _priorDicomVisualizationMode;

        /// <summary>
        /// The primary-scene cut texture object last reached by a mouse move or leave. Comparing it
        /// by reference shows when the pointer has moved onto the cut plane of a different planning
        /// view.
        /// </summary>
        private DentalBaseDotNet.ViewerObject _previousClickedCutTextureObjectInPrimaryView;

        /// <summary>
        /// If any assignment in the try block throws, constructed stays false and the finally block
        /// disposes the base before the exception goes on. A successful constructor leaves the
        /// object alive.
        /// </summary>
        public LoadBridgeModelsForBackwardPlanningProcessor()
        {
            _currentMouseIndicatorInSecondaryView01 = null;
            _currentMouseIndicatorInSecondaryView02 = null;
            _priorDicomVisualizationMode = DentalBaseDotNet.VoxelationObject.VisualizationMode.Isosurface;
            _previousClickedCutTextureObjectInPrimaryView = null;
            bool constructed = false;
            try
            {
                // The same number 11 is passed to Module1.DongleActivatorCheckSyncT in
                // GetApplicableTeeth and GetForbiddenParts.
                this.m_DongleModuleID = 11;
                base.ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
                base.IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = DentalData.Config.ApplicationSettings.LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;
                base.ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;
                // GC.KeepAlive(this) only keeps the instance reachable up to this point. It has no
                // other effect, here or in the methods below.
                GC.KeepAlive(this);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Because this returns true, the ImplantPlanningMode check in GetApplicableTeeth does not
        /// empty the result for this class.
        /// </summary>
        public override bool IsAvailableInImplantPlanning
        {
            get
            {
                return true;
            }
        }

        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// An object the base rejects is still accepted when it is a cut texture object of the
        /// primary scene. This lets the planning cut planes shown in the main view take part in
        /// placement.
        /// </summary>
        public override bool IsClickableObject(DentalBaseDotNet.ViewerObject vo)
        {
            bool clickable = base.IsClickableObject(vo);
            if (!clickable)
            {
                clickable = DentalHelperLib.ImplantPlanningHelper.IsCutTextureObjectInPrimaryScene(vo);
            }
            GC.KeepAlive(this);
            return clickable;
        }

        /// <summary>
        /// Returns null for a null tryTeeth, an empty list when any gate or precondition fails, and
        /// otherwise the bridge chosen by FindNextBridge. In that last case priority may afterwards
        /// be forced to 0.
        /// </summary>
        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            // Module1.nth gates the first call: 0 sets it to 1 and runs
            // DongleActivatorCheckSyncT(11, 0). On failure Module1.auog is called and nth stays 1,
            // so later calls return an empty list. On success nth becomes 2 and the check is
            // skipped from then on.
            if (Module1.nth == 0)
            {
                Module1.nth = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();
                    GC.KeepAlive(this);
                    return new List<DentalData.Tooth>();
                }
                Module1.nth = 2;
            }
            else if (Module1.nth == 1)
            {
                return new List<DentalData.Tooth>();
            }
            List<DentalData.Tooth> result;
            // Every test is made on tryTeeth[0] only. Its jaw must have teeth, a DICOM scan, a
            // defined top jaw axis and planning data, and must not be in active inspection mode.
            // Otherwise the else branch at the end returns an empty list.
            if (tryTeeth == null)
            {
                result = null;
            }
            else if (tryTeeth.Count != 0 && tryTeeth[0] != null && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.Teeth != null && this.IsDicomScanAvailable(tryTeeth[0]) && this.IsJawAxisTopDefined(tryTeeth[0]) && tryTeeth[0].Jaw.ImplantPlanningData != null && tryTeeth[0].Jaw.ImplantPlanningData.CurrentInspectionModeState != DentalData.InspectionModeState.Active)
            {
                // With IsAvailableInImplantPlanning returning true in this class, this condition
                // is false here and the bridge search always runs.
                if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && !this.IsAvailableInImplantPlanning && !this.IsAvailableInSurgicalGuideStandaloneMode)
                {
                    result = new List<DentalData.Tooth>();
                }
                else
                {
                    // Candidates are drawn from all teeth of the jaw, not only from tryTeeth, with
                    // forbidden teeth removed. Bridges are found without regard to connector flags
                    // or reconstruction types, then FilterOutInvalidBridges drops those without
                    // enough teeth whose implant type is still to be set.
                    List<DentalData.Tooth> originalList = this.FilterOutForbiddenTeeth(tryTeeth[0].Jaw.Teeth);
                    List<List<DentalData.Tooth>> list = this.FilterOutInvalidBridges(DentalData.ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(originalList, true));
                    if (list.Count == 0)
                    {
                        GC.KeepAlive(this);
                        result = new List<DentalData.Tooth>();
                    }
                    else
                    {
                        // The bridges are put in jaw order before FindNextBridge scans them.
                        // FindNextBridge keeps the first match of each kind, so this order decides
                        // which bridge wins.
                        DentalData.ToothSorter.SortTeethAlongJaw(list);
                        List<DentalData.Tooth> list2 = this.FindNextBridge(list, tryTeeth, ref priority);
                        // A non-empty bridge is returned, but three conditions can still force
                        // priority to 0: a jaw tooth without a ToothModel part, a jaw that reports
                        // no installed tooth model libraries, or the DICOM alignment condition
                        // below.
                        if (list2 != null && list2.Count != 0 && list2[0] != null)
                        {
                            bool? flag;
                            if (tryTeeth.Count > 0 && tryTeeth[0].Jaw != null)
                            {
                                // A single tooth without a ToothModel part is enough. The loop
                                // stops at the first one found.
                                foreach (DentalData.Tooth tooth in tryTeeth[0].Jaw.Teeth)
                                {
                                    if (tooth.GetPartByType(DentalData.ToothPartType.ToothModel) == null)
                                    {
                                        priority = 0;
                                        break;
                                    }
                                }
                            }
                            // A null value means the library state is unknown and leaves priority
                            // alone. Only an explicit false lowers it.
                            bool? hasInstalledToothModelLibraries = tryTeeth[0].Jaw.HasInstalledToothModelLibraries;
                            bool? flag2 = hasInstalledToothModelLibraries;
                            if (flag2 != null)
                            {
                                flag = tryTeeth[0].Jaw.HasInstalledToothModelLibraries;
                                if (!flag.Value)
                                {
                                    priority = 0;
                                }
                            }
                            // Either condition zeroes priority: the user chose to align the DICOM
                            // directly on the scan, or registration was done on an externally
                            // loaded prosthesis mesh for an edentulous case.
                            if ((tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null && tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DentalData.DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.AlignDirectlyOnScan) || (tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null && tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase))
                            {
                                priority = 0;
                            }
                            GC.KeepAlive(this);
                            result = list2;
                        }
                        else
                        {
                            GC.KeepAlive(this);
                            result = new List<DentalData.Tooth>();
                        }
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
                result = new List<DentalData.Tooth>();
            }
            return result;
        }

        /// <summary>
        /// Nothing happens unless both the jaw and DicomObject exist. The StandardCAD view
        /// arrangement is loaded before base.PrepareAction runs. Visibility rules are applied after
        /// it, and then the DICOM setup, the zoom and the secondary-view placement follow.
        /// </summary>
        public override void PrepareAction()
        {
            if (this.GetJaw() != null && this.DicomObject != null)
            {
                DentalHelperLib.ImplantPlanningVisualizationPreset implantPlanningVisualizationPreset = DentalHelperLib.ImplantPlanningVisualizationPreset.StandardCAD;
                DentalHelperLib.ImplantPlanningProcessorBase.SetImplantPlanningViewUserArrangementsFromFile(this.ProcessorName, implantPlanningVisualizationPreset);
                base.PrepareAction();
                DentalData.ImplantPlanning.ViewerObjectVisibilities processorUsed = DentalData.ImplantPlanning.ViewerObjectVisibilities.LoadBridgeModelsForBackwardPlanningProcessorVisibilities;
                DentalData.ToothPartTypeCollection allowedToothPartTypes = DentalData.ToothPartTypeCollection.VisibleInLoadBridgeModelsForBackwardPlanningProcessor;
                DentalHelperLib.ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(this.GetJaw(), allowedToothPartTypes, processorUsed);
                if (this.GetJaw() != null && this.GetJaw().DicomHeadScans.Count > 0 && this.GetJaw().DicomHeadScans[0] != null)
                {
                    DentalData.DicomScan dicomScan = this.GetJaw().DicomHeadScans[0];
                    // Only the first head scan is configured. The flag set here stays set after
                    // this method returns.
                    dicomScan.DisableUnloadingThisObject = true;
                    // The iso threshold is set only when a density reference value exists for this
                    // delimiter. If there is none, IsoInnerThreshold keeps its current value.
                    float? densityReferenceValue = dicomScan.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.DENS_SINUS_CORTICAL_TUBERCLE_DELIM);
                    if (densityReferenceValue != null)
                    {
                        dicomScan.IsoInnerThreshold = dicomScan.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.DENS_SINUS_CORTICAL_TUBERCLE_DELIM) ?? 0f;
                    }
                    // _priorDicomVisualizationMode goes by ref so the helper can both use and
                    // update the stored mode.
                    DentalHelperLib.ImplantPlanningProcessorBase.RestrictDicomVisualizationMode(dicomScan, DentalData.DicomVisualizationRestrictions.LoadBridgeModelsForBackwardPlanningProcessorRestrictions, DentalBaseDotNet.VoxelationObject.VisualizationMode.DensityThreshold, ref this._priorDicomVisualizationMode);
                    // The scan is hidden when the applicable teeth already have every part
                    // backward planning needs apart from the DICOM object, and shown otherwise.
                    // Only a visible scan counts toward the zoom box below.
                    dicomScan.Visible = !DentalHelperLib.ImplantPlanningHelper.HasRequiredToothPartsForBackwardPlanningExceptDicomObject(this.ApplicableTeeth);
                }
                // The box grows with the visible first DICOM scan and with visible tooth parts
                // whose type is allowed in this processor. Matching uses the exact type ToothPart,
                // so objects of subclasses are not added.
                DentalBaseDotNet.OBox3 obox = DentalBaseDotNet.OBox3.EmptyBox;
                foreach (DentalBaseDotNet.ViewerObject viewerObject in this.GetScene().ViewerObjects)
                {
                    if (viewerObject.Equals(this.GetJaw().DicomHeadScans[0]) && this.GetJaw().DicomHeadScans[0].Visible)
                    {
                        DentalBaseDotNet.OBox3 boundingBoxO = viewerObject.BoundingBoxO;
                        obox.ExtendBy(boundingBoxO, false);
                    }
                    else if (viewerObject.GetType().Equals(typeof(DentalData.ToothPart)))
                    {
                        DentalData.ToothPart toothPart = viewerObject as DentalData.ToothPart;
                        if (toothPart != null && DentalData.ToothPartTypeCollection.VisibleInLoadBridgeModelsForBackwardPlanningProcessor.Contains(toothPart.PartType) && toothPart.Visible)
                        {
                            DentalBaseDotNet.OBox3 boundingBoxO = viewerObject.BoundingBoxO;
                            obox.ExtendBy(boundingBoxO, false);
                        }
                    }
                }
                if (!obox.IsEmpty)
                {
                    // The box is enlarged by a factor of 1.3, so an extent of 40 becomes 52,
                    // leaving a margin around the content. The camera zooms to it and rotates
                    // about its center.
                    obox = obox.GetScaled(1.3);
                    this.GetScene().ZoomToBox(obox);
                    this.GetScene().SetRotationCenter(obox.Center, false);
                }
                // Placement through secondary views is offered only while the bridge has not yet
                // been placed by the processor.
                if (!this.IsBridgeAlreadyPlacedByProcessor())
                {
                    this.TurnOnPlacementInSecondaryViews();
                }
            }
        }

        /// <summary>
        /// Uses the same one-time gate as GetApplicableTeeth, but with Module1.nrh. A failed or
        /// pending check returns ToothPartTypeCollection.All instead of an empty list.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.nrh == 0)
            {
                Module1.nrh = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();
                    DentalData.ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return result;
                }
                Module1.nrh = 2;
            }
            else if (Module1.nrh == 1)
            {
                DentalData.ToothPartTypeCollection result2 = DentalData.ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return result2;
            }
            DentalData.ToothPartTypeCollection result3;
            // Outside implant planning mode every part type is returned. In planning mode it is
            // MergedParts without ImplantLabel and OnlyEnforceIfNoStandardToothModelAvailable.
            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
            {
                result3 = DentalData.ToothPartTypeCollection.All;
                GC.KeepAlive(this);
            }
            else
            {
                result3 = DentalData.ToothPartTypeCollection.MergedParts.Minus(DentalData.ToothPartType.ImplantLabel).Minus(DentalData.ToothPartType.OnlyEnforceIfNoStandardToothModelAvailable);
                GC.KeepAlive(this);
            }
            return result3;
        }

        /// <summary>
        /// Starts from the jaw's top axis and negates it for quadrants 1 and 2. For example, a
        /// tooth in quadrant 2 gets -JawAxisTop, while one in quadrant 3 gets JawAxisTop unchanged.
        /// </summary>
        public override DentalBaseDotNet.Vec3 GetReferenceOcclusalAxis(DentalData.Tooth tooth)
        {
            DentalBaseDotNet.Vec3 vec = tooth.Jaw.ImplantPlanningData.JawAxisTop;
            if (tooth.Quadrant <= 2)
            {
                vec *= -1.0;
            }
            GC.KeepAlive(this);
            return vec;
        }

        public override void UndoAction()
        {
            base.UndoAction();
        }

        /// <summary>
        /// The teeth must carry the parts required for backward planning.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            DentalData.ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.RequiredToothPartsForBackwardPlanning;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Only the tooth model part types are reported as changed.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            DentalData.ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.ToothModelToothPartTypes;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// After the base finalizes, every applicable tooth with a premanufactured reconstruction
        /// type loses its ConnectionGeometry part, if it has one.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (DentalData.Tooth tooth in this.ApplicableTeeth)
            {
                if (DentalData.ReconstructionTypeCollection.PreManufactured.Contains(tooth.ReconstructionType) && tooth[DentalData.ToothPartType.ConnectionGeometry] != null)
                {
                    tooth.RemovePartByType(DentalData.ToothPartType.ConnectionGeometry);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Indicators are removed in either case. Secondary-view placement then restarts for a new
        /// placement request and is turned off otherwise.
        /// </summary>
        public override void Reset(bool newPlacementRequested)
        {
            base.Reset(newPlacementRequested);
            this.DeleteAllMouseIndicatorsInSecondaryView();
            if (newPlacementRequested)
            {
                this.TurnOnPlacementInSecondaryViews();
                return;
            }
            this.TurnOffPlacementInSecondaryViews();
        }

        /// <summary>
        /// Calling TurnOffPlacementInSecondaryViews first removes any earlier subscriptions, so
        /// repeated calls do not add the handlers twice. These static events keep a reference to
        /// this processor until they are unsubscribed.
        /// </summary>
        public void TurnOnPlacementInSecondaryViews()
        {
            this.TurnOffPlacementInSecondaryViews();
            DentalHelperLib.ImplantPlanningHelper.OpenImplantPlanningViewEvent += this.OnOpenImplantPlanningView;
            DentalHelperLib.ImplantPlanningHelper.CloseImplantPlanningViewEvent += this.OnCloseImplantPlanningView;
            this.AddRemoveProcessorEventsForAllOpenSecondaryScenes(true);
        }

        /// <summary>
        /// Removing a handler that is not subscribed does nothing for a standard event, so this can
        /// be called at any time. It also restores the cursor indicator on every open view.
        /// </summary>
        public void TurnOffPlacementInSecondaryViews()
        {
            DentalHelperLib.ImplantPlanningHelper.OpenImplantPlanningViewEvent -= this.OnOpenImplantPlanningView;
            DentalHelperLib.ImplantPlanningHelper.CloseImplantPlanningViewEvent -= this.OnCloseImplantPlanningView;
            this.AddRemoveProcessorEventsForAllOpenSecondaryScenes(false);
        }

        /// <summary>
        /// An existing CurrentBridgeTeeth always wins, with priority 0. Otherwise bridges contained
        /// in tryTeeth are scanned in order, and the first one with a tooth still needing a
        /// high-priority tooth model load returns at once. If none does, a single-tooth tryTeeth
        /// inside a bridge returns that bridge. The last fallbacks are the first bridge with
        /// logicOptions 0, then the first matching bridge, then an empty list.
        /// </summary>
        protected override List<DentalData.Tooth> FindNextBridge(List<List<DentalData.Tooth>> allBridges, List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            List<DentalData.Tooth> firstMatchingBridge = null;
            List<DentalData.Tooth> firstLogicOptionsZeroBridge = null;
            List<DentalData.Tooth> result;
            if (this.CurrentBridgeTeeth != null && this.CurrentBridgeTeeth.Count > 0 && this.CurrentBridgeTeeth[0] != null)
            {
                priority = 0;
                result = this.CurrentBridgeTeeth;
            }
            else
            {
                foreach (List<DentalData.Tooth> bridge in allBridges)
                {
                    if (this.IsBridgeInToothList(bridge, tryTeeth))
                    {
                        if (firstMatchingBridge == null)
                        {
                            firstMatchingBridge = bridge;
                        }
                        // A bridge whose first tooth already has parts that need no tooth model
                        // placement skips the priority checks. It can still be returned as
                        // firstMatchingBridge.
                        if (!this.HasToothPartsWhereNoToothModelsAreNecessaryToPlace(bridge))
                        {
                            foreach (DentalData.Tooth tooth in bridge)
                            {
                                if (this.IsToothModelLoadingStillHighPriority(tooth))
                                {
                                    // Lower extended tooth numbers give higher priority. For teeth
                                    // with extended numbers 11 and 12, the first gets a priority
                                    // one higher than the second.
                                    priority = HighPriority - DentalData.ToothSorter.TOOTH_NUMBER_TO_EXTENDED(tooth.ToothNumber);
                                    GC.KeepAlive(this);
                                    return bridge;
                                }
                            }
                            if (bridge[0].GetConstructionParam(DentalData.ConstructionParam.logicOptions, false) == 0.0 && firstLogicOptionsZeroBridge == null)
                            {
                                firstLogicOptionsZeroBridge = bridge;
                            }
                            if (tryTeeth.Count == 1 && bridge.Contains(tryTeeth[0]))
                            {
                                priority = 0;
                                GC.KeepAlive(this);
                                return bridge;
                            }
                        }
                    }
                }
                // Every fallback below returns with priority 0.
                priority = 0;
                if (firstLogicOptionsZeroBridge != null)
                {
                    result = firstLogicOptionsZeroBridge;
                }
                else if (firstMatchingBridge != null)
                {
                    result = firstMatchingBridge;
                }
                else
                {
                    result = new List<DentalData.Tooth>();
                }
            }
            return result;
        }

        /// <summary>
        /// True only if the first head scan was handled by JawPlaneProcessor or
        /// JawPlaneProcessorAutomatic, and the jaw's JawAxisTop is neither NaN nor the zero vector.
        /// Null teeth or jaws give false.
        /// </summary>
        private bool IsJawAxisTopDefined(DentalData.Tooth tooth)
        {
            bool result = false;
            if (tooth != null && tooth.Jaw != null && this.IsDicomScanAvailable(tooth))
            {
                DentalData.DicomScan dicomScan = tooth.Jaw.DicomHeadScans[0];
                if ((dicomScan.GetProcessorUsed(typeof(JawPlaneProcessor)) || dicomScan.GetProcessorUsed(typeof(JawPlaneProcessorAutomatic)))
                    && tooth.Jaw.ImplantPlanningData != null
                    && !tooth.Jaw.ImplantPlanningData.JawAxisTop.isNaN
                    && !tooth.Jaw.ImplantPlanningData.JawAxisTop.isZeroVector)
                {
                    result = true;
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Builds a new list and leaves the input unchanged. Bridges keep their input order.
        /// </summary>
        private List<List<DentalData.Tooth>> FilterOutInvalidBridges(List<List<DentalData.Tooth>> allBridges)
        {
            int implantTypesToSetCount;
            bool hasSingleToothPlacementParts = false;
            List<List<DentalData.Tooth>> validBridges = new List<List<DentalData.Tooth>>();
            foreach (List<DentalData.Tooth> bridge in allBridges)
            {
                implantTypesToSetCount = 0;
                hasSingleToothPlacementParts = false;
                foreach (DentalData.Tooth tooth in bridge)
                {
                    if (DentalHelperLib.ImplantPlanningHelper.ImplantTypesToBeSet.Contains(tooth.ImplantType))
                    {
                        implantTypesToSetCount++;
                    }
                    // hasSingleToothPlacementParts is reset for each bridge, so only a bridge that itself has single-tooth
                    // placement parts needs the higher threshold of two.
                    hasSingleToothPlacementParts = (hasSingleToothPlacementParts || tooth.GetPartsOfTypes(DentalData.ToothPartTypeCollection.RequiredToothPartsForSingleToothPlacementForBackwardPlanning).Count > 0);
                }
                int requiredCount;
                if (DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.ShowLoadSingleToothmodelProcessorNewInWizardWhenPossible && hasSingleToothPlacementParts)
                {
                    requiredCount = 2;
                }
                else
                {
                    requiredCount = 1;
                }
                // A bridge is kept only if enough of its teeth have an implant type still to be
                // set: at least one normally, and at least two when the single-tooth processor
                // setting is on and hasSingleToothPlacementParts is set. For example, a three-unit bridge with one such
                // tooth passes at a threshold of 1 and is dropped at a threshold of 2.
                if (implantTypesToSetCount >= requiredCount)
                {
                    validBridges.Add(bridge);
                }
            }
            GC.KeepAlive(this);
            return validBridges;
        }

        /// <summary>
        /// Each indicator is taken out of the viewer and its field set to null, so the next mouse
        /// move creates a fresh sphere.
        /// </summary>
        private void DeleteAllMouseIndicatorsInSecondaryView()
        {
            DentalBaseDotNet.SphereObject currentMouseIndicatorInSecondaryView = this._currentMouseIndicatorInSecondaryView01;
            if (currentMouseIndicatorInSecondaryView != null)
            {
                currentMouseIndicatorInSecondaryView.IsAddedToViewer = false;
                this._currentMouseIndicatorInSecondaryView01 = null;
            }
            currentMouseIndicatorInSecondaryView = this._currentMouseIndicatorInSecondaryView02;
            if (currentMouseIndicatorInSecondaryView != null)
            {
                currentMouseIndicatorInSecondaryView.IsAddedToViewer = false;
                this._currentMouseIndicatorInSecondaryView02 = null;
            }
        }

        /// <summary>
        /// NumLeftButtonClicks selects the sphere: 0 for the first and 1 for the second. At 2 or
        /// more nothing is updated. A missing sphere is created in the given scene with
        /// serialization disabled. The color comes from this.PlacementSettingsForSecondaryView, not
        /// from the settings parameter.
        /// </summary>
        private void CreateOrUpdateMouseIndicatorInSecondaryView(DentalData.Scene secondaryScene, DentalBaseDotNet.Vec3 pos, LoadBridgeModelsProcessor.PlacementSettingsForSecondaryViews settings)
        {
            if (this.NumLeftButtonClicks == 0)
            {
                if (this._currentMouseIndicatorInSecondaryView01 == null)
                {
                    DentalBaseDotNet.SphereObject currentMouseIndicatorInSecondaryView = new DentalBaseDotNet.SphereObject(secondaryScene, pos, 1.0, false);
                    this._currentMouseIndicatorInSecondaryView01 = currentMouseIndicatorInSecondaryView;
                    this._currentMouseIndicatorInSecondaryView01.IsAddedToViewer = true;
                    this._currentMouseIndicatorInSecondaryView01.SerializationDisabled = true;
                    this._currentMouseIndicatorInSecondaryView01.Visible = true;
                }
                this._currentMouseIndicatorInSecondaryView01.ColorDiffuse = this.PlacementSettingsForSecondaryView.currentClickPointColor;
                this._currentMouseIndicatorInSecondaryView01.Location = pos;
            }
            if (this.NumLeftButtonClicks == 1)
            {
                if (this._currentMouseIndicatorInSecondaryView02 == null)
                {
                    DentalBaseDotNet.SphereObject currentMouseIndicatorInSecondaryView2 = new DentalBaseDotNet.SphereObject(secondaryScene, pos, 1.0, false);
                    this._currentMouseIndicatorInSecondaryView02 = currentMouseIndicatorInSecondaryView2;
                    this._currentMouseIndicatorInSecondaryView02.IsAddedToViewer = true;
                    this._currentMouseIndicatorInSecondaryView02.SerializationDisabled = true;
                    this._currentMouseIndicatorInSecondaryView02.Visible = true;
                }
                this._currentMouseIndicatorInSecondaryView02.ColorDiffuse = this.PlacementSettingsForSecondaryView.currentClickPointColor;
                this._currentMouseIndicatorInSecondaryView02.Location = pos;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks only at the first tooth of the bridge. It qualifies if it has an
        /// OriginalToothModel or PrefabricatedModel, or an ImplantPreparationPart whose
        /// CreatedByCopyAndPaste mesh value is missing or 0. A null or empty bridge gives false.
        /// </summary>
        private bool HasToothPartsWhereNoToothModelsAreNecessaryToPlace(List<DentalData.Tooth> bridge)
        {
            bool result;
            if (bridge != null && bridge.Count != 0 && bridge[0] != null)
            {
                DentalData.Tooth tooth = bridge[0];
                bool qualifies = tooth.GetAllPartsByType(new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OriginalToothModel, DentalData.ToothPartType.PrefabricatedModel)).Count > 0;
                if (!qualifies)
                {
                    using (List<DentalData.ToothPart>.Enumerator enumerator = bridge[0].GetAllPartsByType(DentalData.ToothPartType.ImplantPreparationPart).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            int? meshData_Int = enumerator.Current.GetMeshData_Int("CreatedByCopyAndPaste");
                            if (meshData_Int == null || meshData_Int.GetValueOrDefault() == 0)
                            {
                                qualifies = true;
                                break;
                            }
                        }
                    }
                }
                GC.KeepAlive(this);
                result = qualifies;
            }
            else
            {
                GC.KeepAlive(this);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// A newly opened view hides its cursor indicator in preview mode and gets the placement
        /// mouse handlers for its secondary scene.
        /// </summary>
        private void OnOpenImplantPlanningView(object sender, DentalHelperLib.ImplantPlanningEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                DentalHelperLib.ImplantPlanningView ipv = eventArgs.ipv;
                if (ipv != null)
                {
                    ipv.HideCursorIndicator = this.IsPreviewMode;
                    this.AddRemoveProcessorEventsForSecondaryScene(true, eventArgs.ipv.SceneSecondary);
                    GC.KeepAlive(this);
                }
            }
        }

        /// <summary>
        /// The closing view's cursor indicator is restored and its handlers are removed. Only the
        /// first other open view is registered again, because of the break, and that restores the
        /// primary-scene handlers for it.
        /// </summary>
        private void OnCloseImplantPlanningView(object sender, DentalHelperLib.ImplantPlanningEventArgs eventArgs)
        {
            DentalHelperLib.ImplantPlanningView ipv = eventArgs.ipv;
            if (ipv != null)
            {
                ipv.HideCursorIndicator = false;
                this.AddRemoveProcessorEventsForSecondaryScene(false, eventArgs.ipv.SceneSecondary);
                foreach (DentalHelperLib.ImplantPlanningView openView in DentalHelperLib.ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (openView != null && openView != ipv)
                    {
                        this.AddRemoveProcessorEventsForSecondaryScene(true, openView.SceneSecondary);
                        break;
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// When adding, each open view hides its cursor indicator in preview mode. When removing,
        /// the indicator is always shown again. Each secondary scene is asked to redraw soon.
        /// </summary>
        private void AddRemoveProcessorEventsForAllOpenSecondaryScenes(bool addEvent)
        {
            foreach (DentalHelperLib.ImplantPlanningView implantPlanningView in DentalHelperLib.ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                this.AddRemoveProcessorEventsForSecondaryScene(addEvent, implantPlanningView.SceneSecondary);
                if (addEvent)
                {
                    implantPlanningView.HideCursorIndicator = this.IsPreviewMode;
                }
                else
                {
                    implantPlanningView.HideCursorIndicator = false;
                }
                implantPlanningView.SceneSecondary.EnforceDrawSoon();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Does nothing unless the secondary scene and ImplantPlanningHelper.ScenePrimary both
        /// exist. The primary-scene handlers are attached to GetScene(), not to ScenePrimary.
        /// </summary>
        private void AddRemoveProcessorEventsForSecondaryScene(bool addEvents, DentalData.Scene sceneSecondary)
        {
            if (sceneSecondary != null && DentalHelperLib.ImplantPlanningHelper.ScenePrimary != null)
            {
                // Handlers are removed before they are added, so repeated calls never stack
                // duplicates. The primary-scene handlers are shared by every secondary scene, so
                // removing them here for one secondary scene also stops primary-view tracking for
                // the other open views; the close handler adds them back for a view still open.
                sceneSecondary.OnMouseDownObject -= this.SecondaryView_OnMouseDownObjectAdapter;
                sceneSecondary.OnMouseMoveOverObject -= this.SecondaryView_OnMouseMoveOverObject;
                sceneSecondary.OnMouseLeaveObject -= this.SecondaryView_OnMouseLeaveObject;
                this.GetScene().OnMouseMoveOverObject -= this.Scene_OnMouseMoveOverObject;
                this.GetScene().OnMouseLeaveObject -= this.Scene_OnMouseLeaveObject;
                this.GetScene().OnMouseDownObject -= this.Scene_OnMouseDownObjectAdapter;
                if (addEvents)
                {
                    sceneSecondary.OnMouseDownObject += this.SecondaryView_OnMouseDownObjectAdapter;
                    sceneSecondary.OnMouseMoveOverObject += this.SecondaryView_OnMouseMoveOverObject;
                    sceneSecondary.OnMouseLeaveObject += this.SecondaryView_OnMouseLeaveObject;
                    this.GetScene().OnMouseMoveOverObject += this.Scene_OnMouseMoveOverObject;
                    this.GetScene().OnMouseLeaveObject += this.Scene_OnMouseLeaveObject;
                    this.GetScene().OnMouseDownObject += this.Scene_OnMouseDownObjectAdapter;
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Acts only on a press of the left button alone over an object. The hit point is projected
        /// onto the view plane, mapped into primary coordinates and stored in the placement
        /// settings. In preview mode the placement event is raised and the main scene redraws.
        /// </summary>
        private void SecondaryView_OnMouseDownObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null && DentalGUIHelper.MouseHelper.IsMouseButtonPressedExclusively(System.Windows.Forms.MouseButtons.Left))
            {
                DentalHelperLib.ImplantPlanningView implantPlanningViewOfSecondaryViewerObject = DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(argsMayBeNull.ViewerObject);
                if (implantPlanningViewOfSecondaryViewerObject != null)
                {
                    DentalBaseDotNet.Vec3 locationGlobal = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                    DentalBaseDotNet.Vec3 primaryCoordinate = implantPlanningViewOfSecondaryViewerObject.GetPrimaryCoordinate(locationGlobal, DentalHelperLib.ImplantPlanningView.ProjectionOption.ViewPlane);
                    this.PlacementSettingsForSecondaryView.currentMousePositionInPrimaryView = primaryCoordinate;
                    if (this.IsPreviewMode)
                    {
                        this.raise_OnSecondaryViewMouseDownObjectForPlacementEvent(this.PlacementSettingsForSecondaryView);
                        this.GetScene().EnforceDrawSoon();
                    }
                    // The first indicator is created here if no mouse move has created it yet, so
                    // the click point stays marked.
                    if (this._currentMouseIndicatorInSecondaryView01 == null)
                    {
                        DentalBaseDotNet.SphereObject currentMouseIndicatorInSecondaryView = new DentalBaseDotNet.SphereObject(implantPlanningViewOfSecondaryViewerObject.SceneSecondary, locationGlobal, 1.0, false);
                        this._currentMouseIndicatorInSecondaryView01 = currentMouseIndicatorInSecondaryView;
                        this._currentMouseIndicatorInSecondaryView01.IsAddedToViewer = true;
                        this._currentMouseIndicatorInSecondaryView01.SerializationDisabled = true;
                        this._currentMouseIndicatorInSecondaryView01.Visible = true;
                        this._currentMouseIndicatorInSecondaryView01.ColorDiffuse = this.PlacementSettingsForSecondaryView.currentClickPointColor;
                    }
                    // Once two left clicks are counted, placement in secondary views ends and both
                    // indicators are removed.
                    if (this.NumLeftButtonClicks == 2)
                    {
                        this.TurnOffPlacementInSecondaryViews();
                        this.DeleteAllMouseIndicatorsInSecondaryView();
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Moves the indicator for the current click count to the hit point and maps that point
        /// into primary coordinates. It then raises the move event and redraws both scenes.
        /// </summary>
        private void SecondaryView_OnMouseMoveOverObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                DentalHelperLib.ImplantPlanningView implantPlanningViewOfSecondaryViewerObject = DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(argsMayBeNull.ViewerObject);
                if (implantPlanningViewOfSecondaryViewerObject != null)
                {
                    DentalBaseDotNet.Vec3 locationGlobal = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                    this.CreateOrUpdateMouseIndicatorInSecondaryView(implantPlanningViewOfSecondaryViewerObject.SceneSecondary, locationGlobal, this.PlacementSettingsForSecondaryView);
                    DentalBaseDotNet.Vec3 primaryCoordinate = implantPlanningViewOfSecondaryViewerObject.GetPrimaryCoordinate(locationGlobal, DentalHelperLib.ImplantPlanningView.ProjectionOption.ViewPlane);
                    this.PlacementSettingsForSecondaryView.currentMousePositionInPrimaryView = primaryCoordinate;
                    this.raise_OnSecondaryViewMouseMoveOverObjectForPlacementEvent(this.PlacementSettingsForSecondaryView);
                    this.GetScene().EnforceDrawSoon();
                    implantPlanningViewOfSecondaryViewerObject.SceneSecondary.EnforceDrawSoon();
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// With no clicks yet, both indicators go. After one click only the second is removed, so
        /// the first click's marker stays.
        /// </summary>
        private void SecondaryView_OnMouseLeaveObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
            if (this.NumLeftButtonClicks == 0)
            {
                this.DeleteAllMouseIndicatorsInSecondaryView();
            }
            if (this.NumLeftButtonClicks == 1)
            {
                DentalBaseDotNet.SphereObject currentMouseIndicatorInSecondaryView = this._currentMouseIndicatorInSecondaryView02;
                if (currentMouseIndicatorInSecondaryView != null)
                {
                    currentMouseIndicatorInSecondaryView.IsAddedToViewer = false;
                    this._currentMouseIndicatorInSecondaryView02 = null;
                }
            }
        }

        /// <summary>
        /// Handles movement over a primary-scene cut plane of a planning view. The point is mapped
        /// into that view's secondary scene and the indicator there is updated.
        /// </summary>
        private void Scene_OnMouseMoveOverObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
            if (this.GetScene() != null && argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                DentalHelperLib.ImplantPlanningView implantPlanningViewFromCutTextureObjectPrimary = DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewFromCutTextureObjectPrimary(argsMayBeNull.ViewerObject);
                if (implantPlanningViewFromCutTextureObjectPrimary != null)
                {
                    // The first cut plane seen is just recorded.
                    if (this._previousClickedCutTextureObjectInPrimaryView == null)
                    {
                        this._previousClickedCutTextureObjectInPrimaryView = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
                    }
                    else if (!object.ReferenceEquals(this._previousClickedCutTextureObjectInPrimaryView, implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary))
                    {
                        if (this.NumLeftButtonClicks == 0)
                        {
                            this.DeleteAllMouseIndicatorsInSecondaryView();
                        }
                        else if (this.NumLeftButtonClicks == 1)
                        {
                            DentalBaseDotNet.SphereObject currentMouseIndicatorInSecondaryView = this._currentMouseIndicatorInSecondaryView02;
                            if (currentMouseIndicatorInSecondaryView != null)
                            {
                                currentMouseIndicatorInSecondaryView.IsAddedToViewer = false;
                                this._currentMouseIndicatorInSecondaryView02 = null;
                            }
                        }
                        this._previousClickedCutTextureObjectInPrimaryView = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
                    }
                    LoadBridgeModelsProcessor.PlacementSettingsForSecondaryViews placementSettingsForSecondaryView = this.PlacementSettingsForSecondaryView;
                    DentalBaseDotNet.Vec3 locationGlobal = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                    DentalBaseDotNet.Vec3 secondaryCoordinate = implantPlanningViewFromCutTextureObjectPrimary.GetSecondaryCoordinate(locationGlobal);
                    this.CreateOrUpdateMouseIndicatorInSecondaryView(implantPlanningViewFromCutTextureObjectPrimary.SceneSecondary, secondaryCoordinate, placementSettingsForSecondaryView);
                    implantPlanningViewFromCutTextureObjectPrimary.SceneSecondary.EnforceDrawSoon();
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Leaving a primary cut plane clears the indicators only before the first click. It also
        /// records the plane as the last one seen.
        /// </summary>
        private void Scene_OnMouseLeaveObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
            if (this.GetScene() != null && argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                DentalHelperLib.ImplantPlanningView implantPlanningViewFromCutTextureObjectPrimary = DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewFromCutTextureObjectPrimary(argsMayBeNull.ViewerObject);
                if (implantPlanningViewFromCutTextureObjectPrimary != null)
                {
                    if (this.NumLeftButtonClicks == 0)
                    {
                        this.DeleteAllMouseIndicatorsInSecondaryView();
                    }
                    this._previousClickedCutTextureObjectInPrimaryView = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// In the primary scene a press only ends secondary-view placement, once two left clicks
        /// are counted.
        /// </summary>
        private void Scene_OnMouseDownObject(DentalBaseDotNet.ViewerMouseEventArgs argsMayBeNull)
        {
            if (this.GetScene() != null && argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
            {
                if (this.NumLeftButtonClicks == 2)
                {
                    this.TurnOffPlacementInSecondaryViews();
                    this.DeleteAllMouseIndicatorsInSecondaryView();
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }
    }
}
