/*
 * Loads library tooth models for groups of adjacent teeth treated as bridges, and fits them to the
 * scan using two click points. GetApplicableTeeth filters the candidate teeth, groups them into
 * bridges, removes CEREC crowns and forbidden teeth, and lowers the returned priority when other
 * steps must run first. After loading, FinalizeAction stores occlusal and mesial axes on each
 * model. AlignBridgeToothModels then flips, registers, rotates and registers again, and its
 * success flag decides whether the result is auto-accepted when the wizard closes. The moving
 * registration points come from the first and last entries of ApplicableTeeth, and their cervical
 * centers stay cached until Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using DentalBaseDotNet;
using DentalConfig;
using DentalServices;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors
{
    public partial class LoadBridgeModelsProcessor : LoadToothmodelProcessor
    {
        /// <summary>
        /// Static, so every instance of this processor shares these helpers. GetApplicableTeeth
        /// creates each one on first need and only queries it for applicable teeth and priority.
        /// </summary>
        private static CopyAndPasteToothProcessor _copyAndPasteToothProcessor = null;
        private static VirtualToothExtractionProcessor _VirtualToothExtractionProcessor = null;

        /// <summary>
        /// Preview mode starts on, the click count starts at zero, and the cervical centers start
        /// as NaN so they are computed on first use. If any base setting in the try block throws,
        /// Dispose(true) releases what the base already holds before the exception is rethrown.
        /// </summary>
        public LoadBridgeModelsProcessor() : base()
        {
            _currentBridgeTeeth = null;
            _isPreviewMode = true;
            _placementSettingsForSecondaryView = null;
            _numLeftButtonClicks = 0;

            try
            {
                base.ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
                base.MultithreadAction = false;
                base.JawMovementAllowed = false;
                m_ShowWarningOnLoadExisting = false;
                _isDicomObjectClicked = false;
                _centerPointOfCervicalBorder01 = Vec3.NaN;
                _centerPointOfCervicalBorder02 = Vec3.NaN;
                _isModelTeethAlignmentSuccessful = false;
                _visibilityFlagsOfAllViewerObjects = new Dictionary<ViewerObject, bool>();
                this.UndoActionStoreBackupForApplicableTeethOnly = false;
                // Bow libraries are always loaded. Bow placement is not required before this
                // processor runs.
                this.forceBowLibraryLoading = true;
                this.PlacementSettingsForSecondaryView = new PlacementSettingsForSecondaryViews();

                this.DisableBowPlacementRequired = true;

                // Comes from the application settings, so it can differ between installations.
                this.IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = ApplicationSettings.LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;

                _debugPos01 = null;
                _debugPos02 = null;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Carries data between the placement control and the secondary views. It travels with both
        /// secondary view events as their argument.
        /// </summary>
        public class PlacementSettingsForSecondaryViews
        {
            public Color currentClickPointColor;
            /// <summary>
            /// Starts as the zero vector rather than NaN, so a listener gets a finite position even
            /// before the first mouse move.
            /// </summary>
            public Vec3 currentMousePositionInPrimaryView = Vec3.Zero;
        }

        #region ViewerObjectEventHandler
        /// <summary>
        /// The move event may be raised with null settings, as the parameter name says, so handlers
        /// must check for null.
        /// </summary>
        public delegate void OnSecondaryViewMouseMoveOverObjectForPlacementEventHandler(PlacementSettingsForSecondaryViews argsMayBeNull);
        public delegate void OnSecondaryViewMouseDownObjectForPlacementEventHandler(PlacementSettingsForSecondaryViews placementSettings);

        public event OnSecondaryViewMouseMoveOverObjectForPlacementEventHandler OnSecondaryViewMouseMoveOverObjectForPlacementEvent;
        /// <summary>
        /// Copies nothing and checks only for subscribers. With no handler attached, the raise does
        /// nothing.
        /// </summary>
        protected void RaiseOnSecondaryViewMouseMoveOverObjectForPlacementEvent(PlacementSettingsForSecondaryViews value0)
        {
            if (this.OnSecondaryViewMouseMoveOverObjectForPlacementEvent != null)
                this.OnSecondaryViewMouseMoveOverObjectForPlacementEvent(value0);
        }
        /// <summary>
        /// Public entry point that lets a view or control trigger the protected raise without
        /// subscribing to it.
        /// </summary>
        public void OnSecondaryViewMouseMoveOverObjectForPlacement(PlacementSettingsForSecondaryViews placementSettings)
        {
            this.RaiseOnSecondaryViewMouseMoveOverObjectForPlacementEvent(placementSettings);
        }

        public event OnSecondaryViewMouseDownObjectForPlacementEventHandler OnSecondaryViewMouseDownObjectForPlacementEvent;
        protected void RaiseOnSecondaryViewMouseDownObjectForPlacementEvent(PlacementSettingsForSecondaryViews value0)
        {
            if (this.OnSecondaryViewMouseDownObjectForPlacementEvent != null)
                this.OnSecondaryViewMouseDownObjectForPlacementEvent(value0);
        }
        /// <summary>
        /// Public entry point for a mouse-down in a secondary view. It forwards the settings to
        /// every subscriber of the mouse-down event.
        /// </summary>
        public void OnSecondaryViewMouseDownObjectForPlacement(PlacementSettingsForSecondaryViews placementSettings)
        {
            this.RaiseOnSecondaryViewMouseDownObjectForPlacementEvent(placementSettings);
        }
        #endregion

        #region member variables
        /// <summary>
        /// Null means the application setting LoadBridgeModelGingivaPointIsCenter decides whether
        /// the moving gingiva points stay at the cervical center or are moved under the contact
        /// points.
        /// </summary>
        public bool? GingivaClickPointIsCenter = null;
        /// <summary>
        /// These mesh data keys mark a tooth model as placed by this processor.
        /// IsEqualToSpecificMetaDataKey recognizes the seven keys from here down to the maximum
        /// distance; it does not check the two axis prefixes.
        /// </summary>
        public const string MeshDataStaticPoint01Label = "StaticPoint01";
        public const string MeshDataStaticPoint02Label = "StaticPoint02";
        public const string MeshDataStaticPoint01TypeLabel = "LastStaticRegistrationPointType01";
        public const string MeshDataStaticPoint02TypeLabel = "LastStaticRegistrationPointType02";
        public const string MeshDataIsDicomObjectClicked = "IsDicomObjectClicked";
        public const string MeshDataMinimumAllowedDistance = "MinimumAllowedDistance";
        public const string MeshDataMaximumAllowedDistance = "MaximumAllowedDistance";
        public const string MeshDataPrefixOcclusalAxisForToothModel = "OcclusalAxisForToothModel";
        public const string MeshDataPrefixMesialAxisForToothModel = "MesialAxisForToothModel";
        /// <summary>
        /// When true, GetApplicableTeeth merges all bridges of one jaw into a single tooth list
        /// before choosing one.
        /// </summary>
        protected bool? CombineAllBridgesOfOneJawIntoOne = null;
        protected bool? GetApplicableTeethSouldReturnTeethOfAllBridges = null; // return Teeth of all bridges of the same jaw
        protected bool _isDicomObjectClicked;
        /// <summary>
        /// Only an explicit true lets tooth models loaded from a project file take part in the
        /// selection in GetApplicableTeeth. Null behaves like false.
        /// </summary>
        protected bool? AllowOverrideImportedToothModels = null; // default false
        #endregion

        #region Dispose Pattern
        /// <summary>
        /// The base Dispose runs in a finally block on both paths, so base cleanup still happens
        /// when this class's own cleanup throws.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing) // called by user (call Dispose)
            {
                try
                {
                    OnDisposeManagedResources();

                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else // called by finalizer
            {
                try
                {
                    OnDisposeAllResources();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// Disposes the two debug spheres and drops the visibility map and the placement settings.
        /// Setting each field to null makes a second call skip them.
        /// </summary>
        private void OnDisposeManagedResources()
        {
            // dispose managed resources
            if (_debugPos01 is object)
            {
                _debugPos01.Dispose();
                _debugPos01 = null;
            }
            if (_debugPos02 is object)
            {
                _debugPos02.Dispose();
                _debugPos02 = null;
            }
            if (_visibilityFlagsOfAllViewerObjects is object)
            {
                if (_visibilityFlagsOfAllViewerObjects is IDisposable)
                {
                    (_visibilityFlagsOfAllViewerObjects as IDisposable).Dispose();
                }

                _visibilityFlagsOfAllViewerObjects = null;
            }
            if (this.PlacementSettingsForSecondaryView is object)
            {
                if (this.PlacementSettingsForSecondaryView is IDisposable)
                {
                    (this.PlacementSettingsForSecondaryView as IDisposable).Dispose();
                }

                this.PlacementSettingsForSecondaryView = null;
            }
            OnDisposeAllResources();
        }

        private void OnDisposeAllResources()
        {
            // dispose unmanaged resources
        }
        #endregion

        /// <summary>
        /// Without a jaw nothing is prepared and the base preparation is skipped. Otherwise the
        /// current applicable teeth are stored as the bridge before the base prepares the action.
        /// </summary>
        public override void PrepareAction()
        {
            if (GetJaw() is object)
            {
                this.CurrentBridgeTeeth = ApplicableTeeth;
                base.PrepareAction();
            }
        }

        /// <summary>
        /// The base finalization runs first so the tooth models exist. Then, for every applicable
        /// tooth that has a model, the occlusal and mesial axes are derived from the stored initial
        /// matrix and the current world matrix, and saved as mesh data.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (Tooth t in ApplicableTeeth)
            {
                var tp = GetBridgeToothModel(t);
                if (tp is object)
                {
                    var mat = tp.MatrixToWorld;

                    var refMat = tp.GetMeshData_Matrix4("ToothModelInitialMatrix");
                    // Without a stored initial matrix the identity is used. The axes then come
                    // from the world matrix alone: the Z and X unit vectors carried through it as
                    // directions.
                    var refMV = refMat is null ? Matrix4.Identity : (Matrix4)refMat;
                    var refMatinv = refMV * mat;

                    // occlusal direction
                    var refZ = refMatinv.MultDirMatrix(Vec3.AxisZ);
                    var normalizedRefZ = refZ.GetNormalized();
                    tp.AxisOcclusal = normalizedRefZ;
                    var refX = refMatinv.MultDirMatrix(Vec3.AxisX);
                    var normalizedRefX = refX.GetNormalized();
                    tp.AxisMesial = normalizedRefX;

                    var occlusalDirection = tp.AxisOcclusal;
                    // Both directions are written back so later steps and saved files can read
                    // them without recomputing.
                    tp.SetMeshData_Direction("OcclusalDirection", occlusalDirection, true, true);
                    var mesialDirection = tp.AxisMesial;
                    tp.SetMeshData_Direction("MesialDirection", mesialDirection, true, true);
                }
            }
            GC.KeepAlive(this);
        }

        #region Abstract Method Implementation
        /// <summary>
        /// Tooth part types that count as input for this processor. IsClickableObject also uses
        /// this set to decide which scene objects respond to clicks.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(new ToothPartType[]{ToothPartType.BridgeCerec,
                      ToothPartType.BridgeInCeramation,
                      ToothPartType.Bridge,
                      ToothPartType.BridgeBlankToothModel,
                      ToothPartType.BridgeBlankFromModelScanner,
                      ToothPartType.BridgeToothModel,
                      ToothPartType.ModelFromSTLFile,
                      ToothPartType.SurgicalGuideModel,
                      ToothPartType.VirtualWaxup,
            });
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection forbiddenParts = new ToothPartTypeCollection();
            // forbidden parts that do NOT block the loading process
            forbiddenParts.Add(ToothPartType.MetalFramework);
            forbiddenParts.Add(ToothPartType.MetalFrameworkVirtualWaxup);
            forbiddenParts.Add(ToothPartType.MetalFrameworkVirtualWaxupShrinkBottom);
            // forbidden parts that are passed on to the default loading process but they will block if there is no virtual waxup available
            forbiddenParts.Add(ToothPartType.Gingiva);
            forbiddenParts.Add(ToothPartType.Stump);
            forbiddenParts.Add(ToothPartType.VirtualWaxup);
            // forbidden parts that are passed on to the default loading process, they will NOT block the loading process
            ToothPartTypeCollection defaultParts = ToothPartTypeCollection.MergedPartsExcludingAbutments;
            // Takes all merged parts except abutments and removes MetalFrameworkAnnotation, so an
            // annotation alone does not make a tooth forbidden.
            forbiddenParts.AddRange(defaultParts.Minus(ToothPartType.MetalFrameworkAnnotation));

            GC.KeepAlive(this);
            return forbiddenParts;
            // Implant, Abutment parts are NOT included, those parts ARE allowed
        }

        /// <summary>
        /// Virtual wrapper around the static pontic test, so derived processors can change which
        /// teeth count as pontics.
        /// </summary>
        public virtual bool IsPontic(Tooth t, bool considerWaxupTeethAsPontics)
        {
            bool result = LoadToothmodelProcessor.IsPontic(t, considerWaxupTeethAsPontics);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Only Stegbreite is reported as changed. IsToothModelLoadingStillHighPriority reads the
        /// same parameter, and a value above zero there means loading is still high priority.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.Stegbreite);
        }
        #endregion

        /// <summary>
        /// Returns the teeth of one bridge, or an empty list, and sets priority by ref. The steps
        /// are: filter the candidates, group them into bridges, drop CEREC crowns, keep bridges
        /// that have a reference axis and no forbidden parts, optionally merge them per jaw, choose
        /// one, then lower the priority if other work must come first.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty input is returned as it is, not replaced by a new list.
            if (tryTeeth is null || tryTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return tryTeeth;
            }

            List<Tooth> inputTeeth = new List<Tooth>();
            foreach (Tooth t in tryTeeth)
            {
                // Null teeth and teeth of the no-reconstruction types never become candidates.
                if (t is not null && !ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType))
                {
                    // The existing model is looked up in this order: metal framework, then bridge
                    // model, then bridge blank.
                    ToothPart bridgeToothModel = t[ToothPartType.MetalFramework];
                    if (bridgeToothModel is null)
                        bridgeToothModel = t[ToothPartType.BridgeModel];
                    if (bridgeToothModel is null)
                        bridgeToothModel = t[ToothPartType.BridgeBlank];
                    if (bridgeToothModel is not null)
                    {
                        // Maybe there are already teeth loaded by a similar processor, those teeth should be returned first e.g. from BiteSplint processor, etc.
                        if (!bridgeToothModel.GetProcessorsUsed(typeof(LoadBridgeModelsProcessor)) &&
                            !bridgeToothModel.GetProcessorsUsed(this.GetType()) &&
                            !bridgeToothModel.GetProcessorsUsed("DentalProcessors.LoadBridgeModelsForBackwardPlanningProcessor") &&
                            !bridgeToothModel.GetProcessorsUsed("DentalProcessors.LoadBiteSplintModelsProcessor"))
                        {
                            // This only applies to a model that none of the four listed processors
                            // has touched. Such a tooth is dropped unless the model was imported
                            // and overriding is allowed, or, outside the wizard, the tooth or its
                            // model is selected.
                            bool isImportedToothModel = AllowOverrideImportedToothModels == true &&
                                bridgeToothModel.GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader").GetValueOrDefault(0) != 0;
                            if (!isImportedToothModel && (this.CalculateApplicableTeethForWizard == true || (!bridgeToothModel.IsSelected && !t.Selected)))
                            {
                                // if tooth model or the Tooth is selected, the bridge model should be returned so the Visibility menu item is more useful
                                continue;
                            }
                        }
                    }
                    // Teeth without any of the three model parts reach this line unchanged and
                    // stay candidates.
                    inputTeeth.Add(t);
                }
            }
            if (inputTeeth.Count == 0 ||
                inputTeeth[0] is null ||
                inputTeeth[0].Jaw is null ||
                inputTeeth[0].Jaw.Teeth is null)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // When the module switch turns bridge loading off, nothing is applicable, however the
            // teeth look.
            if (!ProcessorModule.BridgeModelLoadingEnabled)
            {
                return new List<Tooth>();
            }

            int i, j;

            // Groups the candidates into possible bridges, ignoring connector flags and
            // reconstruction types.
            List<List<Tooth>> inputteeth = ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(inputTeeth, true, ReconstructionTypeCollection.TeethWithoutReconstruction, ProcessorModule.TeethMayShareBridge);

            if (inputteeth.Count == 0 || inputteeth[0] is null || inputteeth[0].Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // Each index is decremented after a removal so the element that moves into that slot
            // is still checked. For example, with [crown, B], removing the crown at j = 0 sets j
            // to -1, and the loop then looks at B at index 0.
            for (i = 0; i < inputteeth.Count; i++)
            {
                List<Tooth> teeth = inputteeth[i];
                for (j = 0; j < teeth.Count; j++)
                {
                    if (teeth[j].ReconstructionType == ReconstructionType.CEREC_Crown)
                    {
                        teeth.RemoveAt(j);
                        j--;
                    }
                }
                // A group made only of CEREC crowns becomes empty and is removed, using the same
                // index step back.
                if (teeth.Count == 0)
                {
                    inputteeth.RemoveAt(i);
                    i--;
                }
            }

            if (inputteeth.Count == 0 || inputteeth[0] is null || inputteeth[0].Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            List<List<Tooth>> bridges = new List<List<Tooth>>();

            foreach (var teeth in inputteeth)
            {
                // A bridge is kept when the input part of its first tooth has an occlusal axis, or
                // when there is no input part at all but a DICOM scan is available. An input part
                // with a NaN axis always drops the bridge.
                if (!(this.GetPartForInput(teeth[0]) is object && this.GetPartForInput(teeth[0]).AxisOcclusal != Vec3.NaN))
                {
                    if (this.GetPartForInput(teeth[0]) is object || this.IsDicomScanAvailable(teeth[0]) == false)
                    {
                        continue;
                    }
                }

                // A bridge is dropped as a whole if any of its teeth has a forbidden part. After
                // that check, FilterOutForbiddenTeeth can only remove teeth because of a forbidden
                // reconstruction type.
                if (HasForbiddenParts(teeth) == false)
                {
                    var allowedTeeth = FilterOutForbiddenTeeth(teeth);

                    if (allowedTeeth != null && allowedTeeth.Count != 0)
                    {
                        // if configured, a bridge is only taken when none of its teeth is forbidden
                        if (ApplicationSettings.LoadBridgeForbidIfOneToothIsForbidden is false || allowedTeeth.Count >= teeth.Count)
                        {
                            ToothSorter.SortTeethAlongJaw(teeth);
                            bridges.Add(teeth);
                        }
                    }
                }
            }

            if (bridges is null || bridges.Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (CombineAllBridgesOfOneJawIntoOne == true)
            {
                //integrate all bridges in the same jaw to one bridge
                List<Tooth> upperTeeth = new List<Tooth>();
                List<Tooth> lowerTeeth = new List<Tooth>();

                foreach (List<Tooth> teeth in bridges)
                {
                    if (teeth.Count == 0)
                        continue;
                    // The first tooth of each bridge decides its jaw. Any IsUpper value other than
                    // true, including null, puts the bridge into the lower list.
                    if (teeth[0].IsUpper == true)
                    {
                        upperTeeth.AddRange(teeth);
                    }
                    else
                    {
                        lowerTeeth.AddRange(teeth);
                    }
                }
                bridges.Clear();
                if (upperTeeth.Count > 0)
                {
                    bridges.Add(upperTeeth);
                }
                if (lowerTeeth.Count > 0)
                {
                    bridges.Add(lowerTeeth);
                }
            }

            // Sorts the bridges along the jaw before one is chosen, so the choice depends on their
            // order in the jaw.
            ToothSorter.SortTeethAlongJaw(bridges);


            // FindNextBridge picks the bridge to return and may change priority through the ref
            // argument.
            List<Tooth> resultBridge = FindNextBridge(bridges, inputTeeth, ref priority);

            if (resultBridge is not null && resultBridge.Count > 0 && resultBridge[0] is object)
            {
                #region check if highPriority can be applied

                if (priority > 0)
                {
                    // check priority
                    List<Tooth> teethWithOtherTeeth = new List<Tooth>();
                    teethWithOtherTeeth.AddRange(resultBridge);
                    teethWithOtherTeeth.AddRange(inputTeeth);
                    foreach (Tooth t in teethWithOtherTeeth)
                    {
                        // An implant tooth that is not marked as still to be built drops the
                        // priority to zero in two cases: it has a crown but neither abutment nor
                        // round stump abutment, or it has an implant model but no analog. Both the
                        // chosen bridge and all candidates are checked.
                        if (t.ImplantType != ImplantType.NoImplant &&
                            t.ImplantType != ImplantType.ImplantThatWillBeBuilt &&
                            ((t[ToothPartType.Crown] is not null && t[ToothPartType.Abutment] is null && t[ToothPartType.RoundStumpAbutment] is null) ||
                            (t[ToothPartType.ImplantModel] is not null && t[ToothPartType.Analog] is null)))
                        {
                            priority = 0; // this tooth has a virtual abutment and we need to extract this tooth first
                            break;
                        }
                    }
                    if (priority > 0) // if there is no tooth with virtual abutment
                    {
                        List<Tooth> teethToCheckForPostponing = resultBridge;
                        // In the wizard, when the setting is on, the whole input is checked for
                        // postponing, not just the chosen bridge.
                        if (ApplicationSettings.VirtualWaxupBottomPostponeToothModelLoadingInWholeSceneIfHighPriority == true && this.CalculateApplicableTeethForWizard == true)
                        {
                            // check all teeth
                            teethToCheckForPostponing = tryTeeth;
                        }

                        bool? function1 = this.NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinished(teethToCheckForPostponing);
                        // Null counts as no need to postpone, because only true lowers the
                        // priority.
                        if (function1 == true)
                        {
                            priority = 0;
                        }
                        else if (priority > 0)
                        {

                            if (_VirtualToothExtractionProcessor is null)
                            {
                                _VirtualToothExtractionProcessor = new VirtualToothExtractionProcessor();
                            }

                            int virtualToothExtractionPriority = 0;

                            // If the virtual tooth extraction processor would claim these teeth
                            // with a positive priority, that step must run first, so this
                            // processor drops to zero. The copy and paste check below works the
                            // same way.
                            var virtualToothExtractionProcessorTeeth = _VirtualToothExtractionProcessor.GetApplicableTeeth(resultBridge, ref virtualToothExtractionPriority);

                            if (virtualToothExtractionProcessorTeeth is object && virtualToothExtractionProcessorTeeth.Count > 0 && virtualToothExtractionPriority > 0)
                            {
                                priority = 0;
                            }


                            if (_copyAndPasteToothProcessor is null)
                            {
                                _copyAndPasteToothProcessor = new CopyAndPasteToothProcessor();
                            }

                            int copyandpasteToothProcessorPriority = 0;

                            var copyandpasteToothProcessorTeeth = _copyAndPasteToothProcessor.GetApplicableTeeth(resultBridge, ref copyandpasteToothProcessorPriority);

                            if (copyandpasteToothProcessorTeeth is object && copyandpasteToothProcessorTeeth.Count > 0 && copyandpasteToothProcessorPriority > 0)
                            {
                                priority = 0;
                            }
                        }
                    }

                    // Without an installed tooth model library for the jaw there is nothing to
                    // load, so the priority is zero. The bridge teeth are still returned.
                    if (inputTeeth[0].Jaw.HasInstalledToothModelLibraries == false)
                    {
                        // no tooth model library is installed for this jaw
                        priority = 0;
                    }
                }
                #endregion

                // With merging on and the all-bridges flag set, every tooth of every merged jaw
                // list is returned, not only the list that was chosen.
                if (CombineAllBridgesOfOneJawIntoOne == true && GetApplicableTeethSouldReturnTeethOfAllBridges == true && resultBridge.Count > 0)
                {
                    // return all the teeth of all bridges
                    List<Tooth> result = new List<Tooth>();
                    foreach (List<Tooth> teeth in bridges)
                    {
                        if (teeth.Count == 0)
                            continue;
                        result.AddRange(teeth);
                    }
                    GC.KeepAlive(this);
                    return result;
                }
                // return all the teeth of the selected bridges
                return resultBridge;
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        /// <summary>
        /// After the base undo, serialization is switched back on only for models that this
        /// processor loaded, meaning models with this processor recorded and at least one of its
        /// mesh data keys.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();
            foreach (Tooth t in ApplicableTeeth)
            {
                bool modelToothLoadedByThisProcessor = false;
                var partOfTeeth = GetBridgeToothModel(t, out modelToothLoadedByThisProcessor);
                if (partOfTeeth is object && modelToothLoadedByThisProcessor)
                {
                    partOfTeeth.SerializationDisabled = false;
                }
            }
            GC.KeepAlive(this);
        }
        #region DataMembers
        /// <summary>
        /// Reads the jaw of the first applicable tooth and returns its first DICOM head scan when
        /// IsDicomScanAvailable allows it, otherwise null.
        /// </summary>
        public DicomScan DicomObject
        {
            get
            {
                List<Tooth> teeth = ApplicableTeeth;
                if (IsDicomScanAvailable(teeth[0]))
                {
                    DicomScan res = ApplicableTeeth[0].Jaw.DicomHeadScans[0];
                    GC.KeepAlive(this);
                    return res;
                }
                GC.KeepAlive(this);
                return null;
            }
        }
        /// <summary>
        /// Decides in GetReferenceOcclusalAxis whether the DICOM scan or the input part gives the
        /// reference occlusal axis.
        /// </summary>
        public bool IsDicomObjectClicked
        {
            get
            {
                return _isDicomObjectClicked;
            }
            set
            {
                _isDicomObjectClicked = value;
            }
        }

        /// <summary>
        /// Always true, so DICOM data is always treated as input for this processor.
        /// </summary>
        public override bool? DicomDataIsInputPart
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region OnlyPublicMemberFunctions
        /// <summary>
        /// The order matters. The flip first brings the model bow within 90 degrees of the
        /// reference axis. The first registration moves the models onto the click points. The
        /// rotation then matches the averaged axis around the midpoint of the moving points. The
        /// second registration corrects what that rotation shifted. The moving points are updated
        /// in place at each step.
        /// </summary>
        public bool AlignBridgeToothModels(List<Tooth> teeth, Vec3 staticPoint01, Vec3 staticPoint02, ref Vec3 movingPoint01, ref Vec3 movingPoint02)
        {
            if (teeth is null)
            {
                return false;
            }

            Vec3 refOcclusalAxis = GetReferenceOcclusalAxis(teeth[0]);
            // Returns before the success flag is touched, so the flag keeps its previous value in
            // this case.
            if (refOcclusalAxis == Vec3.NaN)
            {
                GC.KeepAlive(this);
                return false;
            }
            // Cleared first and set only after all four steps succeed. GetAutoAcceptOnWizardClose
            // returns this flag.
            _isModelTeethAlignmentSuccessful = false;
            if (FlipBridgeToothModelsBowToFitWithReferenceOcclusalAxis(teeth, refOcclusalAxis, ref movingPoint01, ref movingPoint02) == false)
                return false;
            if (RegisterBridgeModelTeethToClickPoints(teeth, staticPoint01, staticPoint02, ref movingPoint01, ref movingPoint02) == false)
                return false;
            // NaN as the average axis makes the method compute it from the first and last tooth
            // models.
            if (AlignBridgeToothModelsToReferenceOcclusalAxis(teeth, refOcclusalAxis, Vec3.NaN, ref movingPoint01, ref movingPoint02) == false)
                return false;
            if (RegisterBridgeModelTeethToClickPoints(teeth, staticPoint01, staticPoint02, ref movingPoint01, ref movingPoint02) == false)
                return false;
            _isModelTeethAlignmentSuccessful = true;
            return true;
        }

        /// <summary>
        /// Rotates the tooth models by 180 degrees around the x-axis if their occlusal axis points away from the reference occlusal axis.
        /// </summary>
        public bool FlipBridgeToothModelsBowToFitWithReferenceOcclusalAxis(List<Tooth> teeth, Vec3 refOcclusalAxis, ref Vec3 movingPoint01, ref Vec3 movingPoint02)
        {
            // The first tooth, in list order, whose model has a defined occlusal axis becomes the
            // reference for the whole bridge. Without such a model the method fails.
            ToothPart referencePart = null;
            foreach (Tooth t in teeth)
            {
                ToothPart part = GetBridgeToothModel(t);
                if (part is object && part.AxisOcclusal != Vec3.NaN)
                {
                    referencePart = part;
                    break;
                }
            }
            if (referencePart is null)
            {
                GC.KeepAlive(this);
                return false;
            }

            double angle = refOcclusalAxis.CalculateInnerAngle(referencePart.AxisOcclusal);
            // CalculateInnerAngle returning float.MaxValue is treated as a failed angle
            // calculation.
            if (angle == float.MaxValue)
            {
                GC.KeepAlive(this);
                return false;
            }

            // Converts radians to degrees. For example, opposite axes give pi, which is 180
            // degrees, so the models are flipped. An angle of 60 degrees leaves everything as it
            // is.
            if (angle * 57.2957795 >= 90d)
            {
                // Half a turn about the X axis. The moving points get the same rotation so they
                // stay on the flipped models.
                Matrix4 rotation = Matrix4.Rotation(new Vec3(1d, 0d, 0d), 3.1415927410125732);
                movingPoint01 = rotation.Mult(movingPoint01);
                movingPoint02 = rotation.Mult(movingPoint02);
                foreach (Tooth t in teeth)
                {
                    ToothPart part = GetBridgeToothModel(t);
                    if (part is object)
                    {
                        part.MatrixToWorld = part.MatrixToWorld * rotation;
                        part.AxisOcclusal = rotation.MultDirMatrix(part.AxisOcclusal).GetNormalized();
                        // The mesial axis is rotated only when it is finite, so a NaN or infinite
                        // axis stays as it was.
                        if (!part.AxisMesial.isNaN_Or_Infinity)
                        {
                            part.AxisMesial = rotation.MultDirMatrix(part.AxisMesial).GetNormalized();
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Rotates the tooth models so that their average occlusal axis matches the reference occlusal axis.
        /// </summary>
        public bool AlignBridgeToothModelsToReferenceOcclusalAxis(List<Tooth> teeth, Vec3 refOcclusalAxis, Vec3 avgOcclusalAxis, ref Vec3 movingPoint01, ref Vec3 movingPoint02)
        {
            Vec3 averageAxis;
            if (!avgOcclusalAxis.isZeroVector && !avgOcclusalAxis.isNaN_Or_Infinity)
            {
                averageAxis = avgOcclusalAxis;
            }
            else
            {
                averageAxis = GetAverageOcclusalAxisOfAlignedToothModels(teeth);
            }
            // Rotating about the midpoint of the two moving points, with the line between them as
            // the preferred axis, keeps that line's direction wherever possible. The rotation
            // therefore mostly tilts the bridge about that line rather than turning it.
            Vec3 rotationCenter = (movingPoint01 + movingPoint02) / 2d;
            Vec3 preferredAxis = (movingPoint01 - movingPoint02).GetNormalized();
            Matrix4 rotation = Matrix4.RotationWithPreferredAxis(averageAxis, refOcclusalAxis, preferredAxis, rotationCenter);
            movingPoint01 = rotation.Mult(movingPoint01);
            movingPoint02 = rotation.Mult(movingPoint02);
            foreach (Tooth t in teeth)
            {
                ToothPart part = GetBridgeToothModel(t);
                if (part is object)
                {
                    part.MatrixToWorld = part.MatrixToWorld * rotation;
                    part.AxisOcclusal = rotation.MultDirMatrix(part.AxisOcclusal).GetNormalized();
                    if (!part.AxisMesial.isNaN_Or_Infinity)
                    {
                        part.AxisMesial = rotation.MultDirMatrix(part.AxisMesial).GetNormalized();
                    }
                }
            }
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// All four conditions must hold: a jaw, DICOM info, at least one head scan, and a non-null
        /// first scan. The DicomObject property uses the same test before reading the scan.
        /// </summary>
        public bool IsDicomScanAvailable(Tooth tooth)
        {
            bool result = tooth.Jaw is object &&
                tooth.Jaw.DicomInfo is object &&
                tooth.Jaw.DicomHeadScans.Count > 0 &&
                tooth.Jaw.DicomHeadScans[0] is object;
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Reflects only the last run of AlignBridgeToothModels, or false if it has not succeeded
        /// since construction.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            return _isModelTeethAlignmentSuccessful;
        }

        /// <summary>
        /// With a clicked DICOM scan, the scan's Z axis is used. It is reversed for quadrants 1 and
        /// 2 so that it points from the crown towards the root side, like in the lower jaw.
        /// Otherwise the input part's occlusal axis is used; without an input part NaN is returned.
        /// </summary>
        public virtual Vec3 GetReferenceOcclusalAxis(Tooth tooth)
        {
            // The reference axis is always normalized before it is returned, whichever source it
            // came from.
            Vec3 refDir = Vec3.NaN;
            if (!(this.DicomObject is null) && this._isDicomObjectClicked)
            {
                OBox3 boundingBox = this.DicomObject.BoundingBoxO;
                refDir = boundingBox.GetAxis(2); // axis towards brain is always z-axis of dicom scan
                if (tooth.Quadrant <= 2) // upper jaw
                {
                    refDir *= -1d;
                }
            }
            else
            {
                ToothPart inputPart = this.GetPartForInput(tooth);
                if (inputPart is null)
                {
                    return Vec3.NaN;
                }
                refDir = inputPart.AxisOcclusal;
            }
            Vec3 axisOcclusalNormalized = refDir.GetNormalized();
            GC.KeepAlive(this);
            return axisOcclusalNormalized;
        }

        /// <summary>
        /// Returns the click point that belongs to the given static registration point type.
        /// </summary>
        /// <param name="firstClickPos">first click point</param>
        /// <param name="secondClickPos">second click point</param>
        /// <param name="registrationPointType">type of the static registration point</param>
        /// <returns>the matching click point, or a zero vector for other types</returns>
        public Vec3 ComputeStaticRegistrationPoint(Vec3 firstClickPos, Vec3 secondClickPos, RegistrationPointType registrationPointType)
        {
            // The contact and gingiva variants map to the same click. Point 01 always uses the
            // first click and point 02 the second.
            Vec3 registrationPoint = Vec3.Zero;
            switch (registrationPointType)
            {
                case RegistrationPointType.Static_Contact_Point_01:
                case RegistrationPointType.Static_Gingiva_Point_01:
                    registrationPoint = firstClickPos;
                    break;
                case RegistrationPointType.Static_Contact_Point_02:
                case RegistrationPointType.Static_Gingiva_Point_02:
                    registrationPoint = secondClickPos;
                    break;
                default:
                    // No static point is available becuase this is a preview step.
                    break;
            }
            return registrationPoint;
        }

        /// <summary>
        /// Computes the point on the tooth models that belongs to the given moving registration point type.
        /// </summary>
        /// <param name="registrationPointType">type of the moving registration point</param>
        /// <returns>the registration point, or a zero vector for other types</returns>
        public Vec3 ComputeMovingRegistrationPoint(RegistrationPointType registrationPointType)
        {
            Vec3 registrationPoint = Vec3.Zero;
            switch (registrationPointType)
            {
                case RegistrationPointType.Moving_Contact_Point_01:
                    registrationPoint = ComputeMovingContactPoint01();
                    break;
                case RegistrationPointType.Moving_Contact_Point_02:
                    registrationPoint = ComputeMovingContactPoint02();
                    break;
                case RegistrationPointType.Moving_Gingiva_Point_01:
                    registrationPoint = ComputeMovingGingivaPoint01();
                    break;
                case RegistrationPointType.Moving_Gingiva_Point_02:
                    registrationPoint = ComputeMovingGingivaPoint02();
                    break;
                default:
                    break;
            }
            return registrationPoint;
        }

        /// <summary>
        /// Clearing the cervical centers makes the gingiva point methods compute them again from
        /// the models on the next call. The click count is kept unless a new placement is
        /// requested.
        /// </summary>
        public virtual void Reset(bool newPlacementRequested)
        {
            if (newPlacementRequested)
                this.NumLeftButtonClicks = 0;
            if (_centerPointOfCervicalBorder01.isNaN == false)
            {
                _centerPointOfCervicalBorder01 = Vec3.NaN;
            }
            if (_centerPointOfCervicalBorder02.isNaN == false)
            {
                _centerPointOfCervicalBorder02 = Vec3.NaN;
            }
        }
        #endregion

        #region CenterPointOfBorder

        /// <summary>
        /// Stored in the local coordinates of the model, and moved to world coordinates with
        /// MatrixToWorld when used. Setting NaN forces a fresh calculation.
        /// </summary>
        public Vec3 CenterPointOfCervicalBorder01
        {
            get { return _centerPointOfCervicalBorder01; }
            set { _centerPointOfCervicalBorder01 = value; }
        }

        public Vec3 CenterPointOfCervicalBorder02
        {
            get { return _centerPointOfCervicalBorder02; }
            set { _centerPointOfCervicalBorder02 = value; }
        }

        #endregion

        #region Bridges
        /// <summary>
        /// Expects at least one applicable tooth. If both end teeth are in odd quadrants, the last
        /// index is returned, otherwise 0. Example: quadrants 1, 1, 2, 2 give 0; four teeth all in
        /// quadrant 1 give 3.
        /// </summary>
        public int GetMesialToothIDAccordingToCurrentBridge()
        {
            // we assume that we have at least two teeth (see GetApplicableTeeth)
            // check for exceptional bridges that connect upper and lower teeth
            if (this.ApplicableTeeth[0].Quadrant % 2 != 0 && this.ApplicableTeeth[this.ApplicableTeeth.Count - 1].Quadrant % 2 != 0)
            {
                GC.KeepAlive(this);
                return this.ApplicableTeeth.Count - 1;
            }
            GC.KeepAlive(this);
            return 0;
        }

        /// <summary>
        /// Always the opposite end to the mesial index. With a single tooth both methods return 0.
        /// </summary>
        public int GetDistalToothIDAccordingToCurrentBridge()
        {
            int mesialToothID = this.ApplicableTeeth.Count - 1;
            if (this.GetMesialToothIDAccordingToCurrentBridge() == mesialToothID)
            {
                GC.KeepAlive(this);
                return 0;
            }
            GC.KeepAlive(this);
            return this.ApplicableTeeth.Count - 1;
        }

        /// <summary>
        /// Counts as loaded by this processor only when the part records this processor type and
        /// also has at least one of its specific mesh data keys. If only one of the two holds, the
        /// out value is false.
        /// </summary>
        public virtual ToothPart GetBridgeToothModel(Tooth t, out bool out_partWasLoadedByThisProcessor)
        {
            var part = t.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes);

            if (part is null)
            {
                out_partWasLoadedByThisProcessor = false;
                GC.KeepAlive(this);
                return null;
            }
            if (part.GetProcessorsUsed(this.GetType()) && this.HasToothModelSpecificMetaData(part))
                out_partWasLoadedByThisProcessor = true;
            else
                out_partWasLoadedByThisProcessor = false;
            return part;
        }

        public virtual ToothPart GetBridgeToothModel(Tooth t)
        {
            var part = t.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
            GC.KeepAlive(this);
            return part;
        }

        /// <summary>
        /// For a missing or disposed model, the expected part type is BridgeModel for a tooth that
        /// is not a pontic and BridgeBlank for a pontic. Waxup teeth count as pontics here.
        /// </summary>
        public virtual ToothPartType GetBridgeToothModelPartType(Tooth t)
        {
            var part = t.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes);
            if (part is not null && !part.IsDisposedViewerObject)
            {
                GC.KeepAlive(this);
                return part.PartType;
            }
            GC.KeepAlive(this);
            return (LoadToothmodelProcessor.IsPontic(t, true) == false ? ToothPartType.BridgeModel : ToothPartType.BridgeBlank);
        }

        /// <summary>
        /// False as soon as any anatomic part or tooth model exists. Without a virtual waxup part
        /// and a shrink bottom, bite splint teeth are false only for exactly this class. The
        /// remaining teeth are high priority when Stegbreite is above zero. Teeth with a waxup or
        /// shrink bottom part are false.
        /// </summary>
        public virtual bool IsToothModelLoadingStillHighPriority(Tooth t)
        {
            if (t.GetPartByType(ToothPartTypeCollection.AnatomicParts.Join(ToothPartTypeCollection.ToothModelToothPartTypes)) is object)
            {
                GC.KeepAlive(this);
                return false;
            }
            // tooth bridge models have low priority if they are not virtual waxup bottoms
            if (t[ToothPartType.VirtualWaxup] is null && t[ToothPartType.MetalFrameworkVirtualWaxupShrinkBottom] is null)
            {
                if (ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType) && this.GetType() == typeof(LoadBridgeModelsProcessor))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                GC.KeepAlive(this);
                return t.GetConstructionParam(ConstructionParam.Stegbreite, false) > 0;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// A null or empty input gives a new empty list. Otherwise the order of the input teeth is
        /// kept.
        /// </summary>
        public List<Tooth> GetTeethWithMissingToothModels(List<Tooth> teeth)
        {
            if (teeth is null || teeth.Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            List<Tooth> res = new List<Tooth>();
            foreach (Tooth t in teeth)
            {
                if (this.GetBridgeToothModel(t) is null)
                    res.Add(t);
            }
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Loads tooth models for the applicable teeth that have none yet.
        /// </summary>
        public void CloseGapsOfMissingToothModels(string libName, Scene scene, double opacity)
        {
            if (scene is not null && !String.IsNullOrEmpty(libName))
            {
                List<Tooth> missingTeeth = this.GetTeethWithMissingToothModels(this.ApplicableTeeth);
                if (missingTeeth.Count > 0)
                {
                    this.LoadAndInitMissingToothModels(missingTeeth, libName, opacity);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// With one tooth, its occlusal axis is returned as it is and is not normalized. With more
        /// teeth, only the first and last models count, and their mean is normalized. For example,
        /// (0,0,1) and (0,1,0) give (0,0.5,0.5), which normalizes to about (0,0.707,0.707). A
        /// missing end model gives NaN.
        /// </summary>
        public Vec3 GetAverageOcclusalAxisOfAlignedToothModels(List<Tooth> teethWithToothModels)
        {
            if (teethWithToothModels is null || teethWithToothModels.Count == 0)
            {
                GC.KeepAlive(this);
                return Vec3.NaN;
            }
            Vec3 avgOcclusalAxis = new Vec3(0, 0, 0);
            ToothPart partRight;
            ToothPart partLeft;
            if (teethWithToothModels.Count == 1)
            {
                partRight = this.GetBridgeToothModel(teethWithToothModels[0]);
                if (partRight is null)
                {
                    GC.KeepAlive(this);
                    return Vec3.NaN;
                }
                Vec3 tmpRight = partRight.AxisOcclusal;
                avgOcclusalAxis += tmpRight;
                return avgOcclusalAxis;
            }
            else
            {
                partLeft = this.GetBridgeToothModel(teethWithToothModels[0]);
                partRight = this.GetBridgeToothModel(teethWithToothModels[teethWithToothModels.Count - 1]);
                if (partLeft is not null && partRight is not null)
                {
                    Vec3 tmpLeft = partLeft.AxisOcclusal;
                    Vec3 tmpRight = partRight.AxisOcclusal;
                    avgOcclusalAxis = (tmpLeft + tmpRight);
                    avgOcclusalAxis /= 2d;
                    avgOcclusalAxis = avgOcclusalAxis.GetNormalized();
                    return avgOcclusalAxis;
                }
            }
            GC.KeepAlive(this);
            return Vec3.NaN;
        }

        /// <summary>
        /// Load and init tooth models. Stops with error messages on error.
        /// </summary>
        /// <returns>true if all tooth models were loaded</returns>
        public bool LoadAndInitToothModelsForAllTeeth(string libName, double opacity)
        {
            // Clears earlier errors and drops the cached upper and lower bows, so the loading can
            // rebuild them from the chosen library. The cervical centers are reset, but the click
            // count is kept.
            this.ProcessorExceptionReset();
            this.SetOverrideFilename(libName);
            m_UpperToothBow = null;
            m_LowerToothBow = null;
            this.Reset(false);
            // Drawing is suppressed while the models are loaded. The lock is released on every
            // return path, including the catch blocks.
            using (var suppDraw = this.GetScene().GetSuppressDrawLock())
            {
                try
                {
                    this.FinalizeAction();
                    // Loaded models start hidden and do not react to the mouse. The first tooth
                    // without a model stops the loop and returns false, and the earlier models
                    // keep their settings.
                    foreach (Tooth t in this.ApplicableTeeth)
                    {
                        var part = this.GetBridgeToothModel(t);
                        if (part is null)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        part.Visible = false;
                        part.Opacity = opacity;
                        part.IsMouseCollider = MouseColliderState.Disabled;
                        part.SerializationDisabled = this.SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth;
                    }
                }
                catch (ToothLibraryFileNotFoundException)
                {
                    this.ProcessorException.AddError("ModelFileNotFound", this.ApplicableTeeth);
                    // The original exception is replaced by one that names the library, so the
                    // report shows which library file was not found.
                    ErrorReporting.HandleException(new ToothLibraryFileNotFoundException(libName));
                    GC.KeepAlive(this);
                    return false;
                }
                catch (Exception ex)
                {
                    this.ProcessorException.AddError(ex.Message, this.ApplicableTeeth);
                    GC.KeepAlive(this);
                    return false;
                }
            }
            GC.KeepAlive(this);
            return true;
        }

        public bool HasToothModelSpecificMetaData(ToothPart tp)
        {
            List<string> meshDataKeys = tp.GetMeshDataKeys();
            // True when any mesh data key is one of the seven specific labels. This result and the
            // recorded processor type together mark a model as placed by this processor.
            bool result = meshDataKeys.Exists(IsEqualToSpecificMetaDataKey);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// DICOM scans are always clickable, and so are parts whose type is an input part type.
        /// Tooth models are also clickable when they belong to none of the current applicable
        /// teeth, so models of the current bridge are clickable only if their type is also an input
        /// type.
        /// </summary>
        public virtual bool IsClickableObject(ViewerObject vo)
        {
            if (vo is null)
            {
                return false;
            }
            ToothPart toothPart = vo as ToothPart;
            DicomScan dicomScan = vo as DicomScan;

            // tooth models of teeth that do not belong to the current bridge
            bool isToothModelOfOtherTeeth = dicomScan is null && toothPart is object &&
                ToothPartTypeCollection.ToothModelToothPartTypes.Contains(toothPart.PartType);
            if (isToothModelOfOtherTeeth)
            {
                foreach (Tooth t in ApplicableTeeth)
                {
                    if (toothPart.Teeth.Contains(t))
                    {
                        isToothModelOfOtherTeeth = false;
                        break;
                    }
                }
            }

            bool result = (toothPart is object && (GetInputParts().Contains(toothPart.PartType) || isToothModelOfOtherTeeth)) ||
                dicomScan is object;
            GC.KeepAlive(this);
            return result;
        }
        #endregion

        #region HelperFunctions

        /// <summary>
        /// Filter out all teeth with any forbidden parts.
        /// </summary>
        /// <param name="allTeeth">teeth to check</param>
        /// <returns>teeth without forbidden parts and forbidden reconstruction types</returns>
        protected List<Tooth> FilterOutForbiddenTeeth(List<Tooth> allTeeth)
        {
            // A tooth is dropped for a forbidden part or for a reconstruction type in
            // GetForbiddenReconstructionType. The order of the remaining teeth is kept.
            List<Tooth> res = new List<Tooth>();
            foreach (Tooth t in allTeeth)
            {
                if (!HasForbiddenParts(t) && !this.GetForbiddenReconstructionType().Contains(t.ReconstructionType))
                {
                    res.Add(t);
                }
            }
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Null counts as having no forbidden parts. Any single tooth with a forbidden part makes
        /// the whole list true.
        /// </summary>
        protected bool HasForbiddenParts(List<Tooth> teeth)
        {
            if (teeth is null)
            {
                return false;
            }
            foreach (Tooth t in teeth)
            {
                if (HasForbiddenParts(t) == true)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        protected bool HasForbiddenParts(Tooth tooth)
        {
            foreach (var toothPart in tooth.Parts)
            {
                // GetForbiddenParts is called for each part, so a derived class that overrides it
                // changes this test as well.
                if (this.GetForbiddenParts().Contains(toothPart.PartType) == true)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as toothList holds a tooth that is not in bridge. False when bridge
        /// contains every listed tooth or toothList is empty. Example: bridge [A,B], list [A,C]
        /// gives true.
        /// </summary>
        protected bool IsBridgeInToothList(List<Tooth> bridge, List<Tooth> toothList)
        {
            foreach (Tooth t in toothList)
            {
                if (bridge.Contains(t) == false)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first and last applicable teeth are checked, and both must have a model
        /// recorded by this processor that also carries its metadata. With no applicable teeth the
        /// loop is skipped and true is returned.
        /// </summary>
        protected bool IsBridgeAlreadyPlacedByProcessor()
        {
            ToothPart toothModel;
            bool modelPlacedByThisProcessor = true;
            foreach (Tooth t in this.ApplicableTeeth)
            {
                if (Object.ReferenceEquals(t, this.ApplicableTeeth[0]) || Object.ReferenceEquals(t, this.ApplicableTeeth[this.ApplicableTeeth.Count - 1]))
                {
                    // at this time only the first and the last vtutoothpart have the information which processor called by now
                    toothModel = this.GetBridgeToothModel(t);
                    if (toothModel is null || !toothModel.GetProcessorsUsed(this.GetType()) || !HasToothModelSpecificMetaData(toothModel))
                    {
                        modelPlacedByThisProcessor = false;
                        break;
                    }
                }
            }
            return modelPlacedByThisProcessor;
        }

        /// <summary>
        /// Models loaded for all teeth are kept out of serialization by default. Derived processors
        /// can override this property.
        /// </summary>
        protected virtual bool SerializationDisabledAfterLoadAndInitToothModelsForAllTeeth
        {
            get { return true; }
        }

        private Vec3 ComputeMovingContactPoint01()
        {
            Vec3 contactPoint = Vec3.Zero;
            int mesialToothID = GetMesialToothIDAccordingToCurrentBridge();
            ToothPart part = GetBridgeToothModel(ApplicableTeeth[mesialToothID]);
            if (part is object)
            {
                // The index Count - mesialToothID - 1 is the opposite end of the bridge. When both
                // ends are in odd quadrants, the mesial tooth uses its right contact point,
                // otherwise its left one. ComputeMovingContactPoint02 does the reverse.
                if (ApplicableTeeth[mesialToothID].Quadrant % 2 != 0 && ApplicableTeeth[ApplicableTeeth.Count - mesialToothID - 1].Quadrant % 2 != 0)
                {
                    contactPoint = GetRightContactPoint(part);
                }
                else
                {
                    contactPoint = GetLeftContactPoint(part);
                }
            }
            return contactPoint;
        }

        private Vec3 ComputeMovingContactPoint02()
        {
            Vec3 contactPoint = Vec3.Zero;
            int distalToothID = GetDistalToothIDAccordingToCurrentBridge();
            ToothPart part = GetBridgeToothModel(ApplicableTeeth[distalToothID]);
            if (part is object)
            {
                if (ApplicableTeeth[distalToothID].Quadrant % 2 != 0 && ApplicableTeeth[ApplicableTeeth.Count - distalToothID - 1].Quadrant % 2 != 0)
                {
                    contactPoint = GetLeftContactPoint(part);
                }
                else
                {
                    contactPoint = GetRightContactPoint(part);
                }
            }
            return contactPoint;
        }

        private Vec3 ComputeMovingGingivaPoint01()
        {
            int mesialToothID = GetMesialToothIDAccordingToCurrentBridge();
            ToothPart part = GetBridgeToothModel(ApplicableTeeth[mesialToothID]);
            Vec3 gingivaPoint = Vec3.Zero;
            if (part is object)
            {
                // Computed once in local coordinates and cached until Reset or the property clears
                // it, so later calls only transform it with the current world matrix.
                if (_centerPointOfCervicalBorder01.isNaN)
                {
                    _centerPointOfCervicalBorder01 = GetCenterOfCervicalBorder(part);
                }
                gingivaPoint = part.MatrixToWorld.Mult(_centerPointOfCervicalBorder01);
                // Unless the center is requested, the contact point is projected onto the plane
                // through the cervical center whose normal is the occlusal axis. The gingiva point
                // then sits at cervical height directly below the contact point.
                if (!GingivaClickPointIsCenter.GetValueOrDefault(ApplicationSettings.LoadBridgeModelGingivaPointIsCenter))
                {
                    Vec3 contactPoint = ComputeMovingContactPoint01();
                    CPlane plane = new CPlane(part.AxisOcclusal, gingivaPoint);
                    gingivaPoint = plane.projectPoint(contactPoint);
                }
            }
            GC.KeepAlive(this);
            return gingivaPoint;
        }

        private Vec3 ComputeMovingGingivaPoint02()
        {
            int distalToothID = GetDistalToothIDAccordingToCurrentBridge();
            ToothPart part = GetBridgeToothModel(ApplicableTeeth[distalToothID]);
            Vec3 gingivaPoint = Vec3.Zero;
            if (part is object)
            {
                // Uses the same caching and projection as point 01, but for the distal tooth and
                // the second contact point.
                if (_centerPointOfCervicalBorder02.isNaN)
                {
                    _centerPointOfCervicalBorder02 = GetCenterOfCervicalBorder(part);
                }
                gingivaPoint = part.MatrixToWorld.Mult(_centerPointOfCervicalBorder02);
                if (!GingivaClickPointIsCenter.GetValueOrDefault(ApplicationSettings.LoadBridgeModelGingivaPointIsCenter))
                {
                    Vec3 contactPoint = ComputeMovingContactPoint02();
                    CPlane plane = new CPlane(part.AxisOcclusal, gingivaPoint);
                    gingivaPoint = plane.projectPoint(contactPoint);
                }
            }
            GC.KeepAlive(this);
            return gingivaPoint;
        }

        /// <summary>
        /// Center of the four lowest corners of the bounding box of the tooth part.
        /// </summary>
        private Vec3 GetToothPartButtomCenter(ToothPart tp)
        {
            // Takes the four corners with the smallest z, skipping corners already chosen, and
            // averages them. Example: for an axis-aligned box with z from 0 to 10, the four
            // corners at z = 0 are chosen, giving the center of the bottom face.
            OBox3 boundingBox = tp.BoundingBoxO;
            List<Vec3> lowestCorners = new List<Vec3>();
            for (int n = 0; n < 4; n++)
            {
                Vec3 lowestCorner = default(Vec3);
                double minZ = float.MaxValue;
                for (int c = 0; c < 8; c++)
                {
                    Vec3 corner = boundingBox.GetCorner(c);
                    if (!lowestCorners.Contains(corner) && corner.z < minZ)
                    {
                        lowestCorner = corner;
                        minZ = lowestCorner.z;
                    }
                }
                lowestCorners.Add(lowestCorner);
            }
            Vec3 center = Vec3.Zero;
            foreach (Vec3 corner in lowestCorners)
            {
                center += corner;
            }
            center /= 4d;
            GC.KeepAlive(this);
            return center;
        }

        /// <summary>
        /// Unlike loading for all teeth, this finalizes only the given teeth, leaves their models
        /// visible, keeps serialization on, and holds no draw lock. The first tooth without a model
        /// returns false without recording an error.
        /// </summary>
        private bool LoadAndInitMissingToothModels(List<Tooth> teethWithMissingToothModels, string libName, double opacity)
        {
            this.SetOverrideFilename(libName);
            m_LowerToothBow = null;
            m_UpperToothBow = null;
            try
            {
                // Loads models only for the teeth whose models are missing, so models that are
                // already placed keep their position.
                this.FinalizeActionForJaw(teethWithMissingToothModels);
                foreach (Tooth t in teethWithMissingToothModels)
                {
                    var part = this.GetBridgeToothModel(t);
                    if (part is null)
                        return false;
                    part.Visible = true;
                    part.Opacity = opacity;
                    part.IsMouseCollider = MouseColliderState.Disabled;
                    part.SerializationDisabled = false;
                }
            }
            catch (ToothLibraryFileNotFoundException)
            {
                this.ProcessorException.AddError("ModelFileNotFound", teethWithMissingToothModels);
                ErrorReporting.HandleException(new ToothLibraryFileNotFoundException(libName));
                return false;
            }
            catch (Exception ex)
            {
                this.ProcessorException.AddError(ex.Message, teethWithMissingToothModels);
                return false;
            }
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Matches exact, case-sensitive strings with Equals, checking the seven labels in turn.
        /// </summary>
        private bool IsEqualToSpecificMetaDataKey(string s)
        {
            bool result = MeshDataStaticPoint01Label.Equals(s) ||
                MeshDataStaticPoint02Label.Equals(s) ||
                MeshDataStaticPoint01TypeLabel.Equals(s) ||
                MeshDataStaticPoint02TypeLabel.Equals(s) ||
                MeshDataIsDicomObjectClicked.Equals(s) ||
                MeshDataMinimumAllowedDistance.Equals(s) ||
                MeshDataMaximumAllowedDistance.Equals(s);
            GC.KeepAlive(this);
            return result;
        }
        #endregion

        #region MemberVariables
        /// <summary>
        /// Set only by AlignBridgeToothModels and read for auto-accept when the wizard closes.
        /// </summary>
        private bool _isModelTeethAlignmentSuccessful;
        /// <summary>
        /// Created empty in the constructor and set to null on dispose. Nothing in this class reads
        /// it.
        /// </summary>
        private Dictionary<ViewerObject, bool> _visibilityFlagsOfAllViewerObjects;
        /// <summary>
        /// The debug spheres start as null and are disposed and cleared when the processor is
        /// disposed.
        /// </summary>
        private SphereObject _debugPos01;
        private SphereObject _debugPos02;
        private Vec3 _centerPointOfCervicalBorder01; // gingiva Point of current teeth to build bridge
        private Vec3 _centerPointOfCervicalBorder02; // gingiva Point of current teeth to build bridge
        /// <summary>
        /// Set from ApplicableTeeth in PrepareAction, so it keeps the teeth of the bridge being
        /// changed.
        /// </summary>
        private List<Tooth> _currentBridgeTeeth;
        private bool _isPreviewMode;
        private PlacementSettingsForSecondaryViews _placementSettingsForSecondaryView;
        /// <summary>
        /// Reset sets it back to zero only when a new placement is requested.
        /// </summary>
        private int _numLeftButtonClicks;
        #endregion
        #region Properties
        /// <summary>
        /// Get the current bridge being modified.
        /// </summary>
        public List<Tooth> CurrentBridgeTeeth
        {
            // it is possible that we modify more teeth than displayed in any control, therefore we need to store this
            get
            {
                return _currentBridgeTeeth;
            }
            set
            {
                _currentBridgeTeeth = value;
            }
        }
        /// <summary>
        /// Get or set visibility mode for the preview objects of this processor.
        /// </summary>
        public bool IsPreviewMode
        {
            get { return _isPreviewMode; }
            set { _isPreviewMode = value; }
        }
        public PlacementSettingsForSecondaryViews PlacementSettingsForSecondaryView
        {
            get { return _placementSettingsForSecondaryView; }
            set { _placementSettingsForSecondaryView = value; }
        }
        public int NumLeftButtonClicks
        {
            get { return _numLeftButtonClicks; }
            set { _numLeftButtonClicks = value; }
        }
        #endregion
    }
}
