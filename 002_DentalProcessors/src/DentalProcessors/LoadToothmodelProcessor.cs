/*
 * Loads library tooth models into a dental scene, decides which teeth need one, and places the
 * loaded models on the jaw. GetApplicableTeeth, IsPontic and the part-type lists choose the teeth
 * and say which parts are read, replaced or forbidden. FinalizeAction sorts the teeth into groups
 * and runs each group through FinalizeActionForJaw. That method calls FinalizeActionForTooth to
 * load or copy a model file, then places and registers the models and updates pre-manufactured and
 * freeform parts derived from them. Static helpers find pre-reduced library variants next to a
 * model's file and filter them with configurable regular expressions. Per-instance state (override
 * file names, a selected part copy, cached bows, hidden copies of previous models) must be set
 * before FinalizeAction runs.
 */
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Diagnostics;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;
using welnodor.Maintenance;
using DentalProcessors.Models.Interface;
using System.Text.RegularExpressions;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ImageSource = System.Windows.Media.ImageSource;

namespace DentalProcessors
{
    /// <summary>
    /// A Load Tooth model processor, which loads anatomic reference model for the provided tooth structure. Either retrieved from the current ToothLibrary selected by database or own provided FileName or the Path of an existing toothpart inside this context. 
    /// </summary>
    public partial class LoadToothmodelProcessor : IProcessor
    {
        /// <summary>
        /// Static processor reference; the code here only ever clears it, in _Finalize and
        /// ClearStaticProcessorInstance.
        /// </summary>
        protected static LoadToothmodelProcessor m_loadToothmodelProcessor = null;
        /// <summary>
        /// Shared VirtualWaxUpBottomProcessor, created on the first call of
        /// NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation with
        /// forced wizard calculation. It is then reused by every instance and every later call.
        /// </summary>
        protected static VirtualWaxUpBottomProcessor _VirtualWaxUpBottomProcessor = null;

        [NonSerialized]
        public static FindUnlockCertificateFileNameDelegate certDel;

        /// <summary>
        /// Three-state switch. Null means normal bow placement. True skips bow placement and
        /// registration and tags imported models so later placement is skipped too. False is
        /// rejected with an exception in both FinalizeActionForTooth and FinalizeActionForJaw.
        /// </summary>
        public bool? DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem;
        /// <summary>
        /// When true, FinalizeAction does not initialise the mesial axis estimator with the current
        /// jaw; null counts as false.
        /// </summary>
        public bool? IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;
        /// <summary>
        /// When true, CanUseSegmentedTooth accepts any segmented tooth, including mockup teeth,
        /// whatever the pontic-specific settings say; null counts as false.
        /// </summary>
        public bool? ConsiderSegmentedTeethForPlacement;
        public bool? NeverAskUserWithAMessageBox;
        public Matrix4? ToothBowMatrixUpperAfterRegistration;
        public Matrix4? ToothBowMatrixLowerAfterRegistration;
        /// <summary>
        /// When set, this value replaces the application setting and the wizard check in
        /// LoadToothmodelConsiderOldToothModels for every tooth.
        /// </summary>
        public bool? LoadToothmodelConsiderOldToothModelsDefault;
        /// <summary>
        /// Read only when m_ForbiddenWithReconstructions is true; null is treated as true, so
        /// pontic part types are forbidden unless this is explicitly false.
        /// </summary>
        public bool? ForbiddenWithReconstructionsIncludePontics;
        /// <summary>
        /// When true, GetForbiddenParts forbids the part types a loaded model would replace or
        /// conflict with: anatomic model, framework, adapted model, provisional, cope and,
        /// optionally, pontics.
        /// </summary>
        protected bool m_ForbiddenWithReconstructions;
        /// <summary>
        /// When false, the WaxupScanGlobalTooth part type is forbidden and IsApplicableTooth(Tooth,
        /// ref int) rejects teeth that carry such a part.
        /// </summary>
        protected bool m_AllowWaxupScanExistenceWhenPreviousToothModelExists;
        /// <summary>
        /// Initialised with the jaw in FinalizeAction and disposed only on the explicit Dispose
        /// path, after the base class has been disposed.
        /// </summary>
        protected readonly MesialAxisEstimator estimator = new MesialAxisEstimator();

        public LoadToothmodelProcessor() : base()
        {
        }

        /// <summary>
        /// Shared cleanup for both dispose paths: clears the static reference, then removes and
        /// disposes the hidden previous-model copies.
        /// </summary>
        private void _Finalize()
        {
            m_loadToothmodelProcessor = null;
            OldToothModels_Destroy();
        }

        private void ReleaseResources()
        {
            _Finalize();
        }

        /// <summary>
        /// The disposing path nests try/finally so ReleaseResources, base.Dispose(true) and
        /// estimator.Dispose each run even if an earlier step throws. The finaliser path leaves the
        /// estimator alone and only runs _Finalize and base.Dispose(false).
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    // The estimator is disposed in the innermost finally, so it goes even when the
                    // base dispose throws.
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        estimator.Dispose();
                    }
                }
                // Returning here keeps the finaliser-path code below from running a second cleanup
                // after an explicit dispose.
                return;
            }
            // Reached only when disposing is false.
            try
            {
                _Finalize();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Viewer objects grouped by a caller-chosen index. A list is created the first time an
        /// index is used, and adding the same object twice keeps both entries.
        /// </summary>
        private Dictionary<int, List<ViewerObject>> viewerObjects = new Dictionary<int, List<ViewerObject>>();
        public void AddObject(int index, ViewerObject obj)
        {
            if (!viewerObjects.ContainsKey(index))
            {
                viewerObjects.Add(index, new List<ViewerObject>());
            }
            viewerObjects[index].Add(obj);
            // GC.KeepAlive(this) keeps the instance reachable up to this point, so finalisation
            // cannot run _Finalize while the method still uses instance state. Many methods below
            // end with the same call for this reason.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Created on the first AddD3dInterop call. The handles are only collected in this list by
        /// the code shown.
        /// </summary>
        private List<IntPtr>? interops;
        private unsafe DentalBase.D3dInterop* stageBuffer;

        public void AddD3dInterop(IntPtr interop)
        {
            if (interops == null)
            {
                interops = new List<IntPtr>();
            }
            interops.Add(interop);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Override file or library names per tooth number. It stays null until a non-blank name is
        /// set, and passing a blank name removes that tooth's entry. GetSelectedModelFilename uses
        /// it only when it holds exactly one entry per applicable tooth.
        /// </summary>
        protected Dictionary<int, string> m_OverrideFilenames = null;

        /// <summary>
        /// Single override used for all teeth. A value with an extension is treated as a full model
        /// file path; any other value is treated as a tooth library name.
        /// </summary>
        protected string m_overrideFilename = null;
        /// <summary>
        /// Private copy of a part chosen by the caller, made by SetSelectedToothPart. While it is
        /// set, FinalizeActionForTooth uses it instead of loading a file,
        /// GetValidScaleFactor(double) returns 1, and FinalizeActionForJaw skips the
        /// pre-manufactured and freeform updates.
        /// </summary>
        protected ToothPart m_selectedToothPart = null;
        /// <summary>
        /// Quadrant of the last part copied by CopyToothPart; it keeps its old value when the
        /// copied part has no tooth.
        /// </summary>
        protected int m_quadrant;
        /// <summary>
        /// Bows loaded on demand by PlaceBowModel, one per jaw. Each is kept for the lifetime of
        /// the instance, so later teeth of the same jaw reuse the first loaded bow.
        /// </summary>
        protected ToothBow m_UpperToothBow = null; 
        protected ToothBow m_LowerToothBow = null;
        protected readonly Dictionary<Tooth, Vec3> centerOfInlaySegmentationCache = new Dictionary<Tooth, Vec3>();

        public void EnforceDrawSecondaryViewers(Viewer viewer)
        {
            OnViewerDrawingViewChanged(viewer);
        }

        /// <summary>
        /// Returns false as soon as one applicable tooth has no part to modify, so the wizard
        /// cannot auto-accept a half-loaded result. With all parts present, or with no applicable
        /// teeth, the base class decides.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            foreach (Tooth t in ApplicableTeeth)
            {
                if (GetPartToModify(t) == null)
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }
            return base.GetAutoAcceptOnWizardClose();
        }
      
        /// <summary>
        /// Returns null when the part or the scene is null. Otherwise it builds a new part of the
        /// same type in the given scene and copies mesh, mesh data, confidentiality, file name and
        /// both axes. The original part is not changed.
        /// </summary>
        public ToothPart CopyToothPart(ToothPart toothPartToCopy, Scene scene)
        {
            if (toothPartToCopy != null && scene != null)
            {
                if (toothPartToCopy.Tooth != null)
                {
                    m_quadrant = toothPartToCopy.Tooth.Quadrant;
                }
                ToothPart part = new ToothPart(toothPartToCopy.PartType, scene);
                part.CopyMeshFrom(toothPartToCopy);
                part.SetMeshData_FromMesh(toothPartToCopy, false);
                // Confidentiality is switched on only after the mesh has been copied, so the copy
                // ends up with the same protected state as its source.
                if (toothPartToCopy.IsConfidential)
                {
                    part.IsConfidentialActivateNow();
                }
                part.FileName = toothPartToCopy.FileName;
                part.AxisMesial = toothPartToCopy.AxisMesial;
                part.AxisOcclusal = toothPartToCopy.AxisOcclusal;
                GC.KeepAlive(this);
                return part;
            }
            return null;
        }

        public void SetSelectedToothPart(ToothPart toothPartToCopy)
        {
            m_selectedToothPart = CopyToothPart(toothPartToCopy, this.GetScene());
        }

        /// <summary>
        /// These five types are replaced directly. OrthoPlanningModeEstimateForTeeth looks up
        /// positions in this list, and because the ortho provisional type is not in it, that
        /// estimate returns false here unless a subclass overrides this method.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(new ToothPartType[] {
			ToothPartType.AnatomicToothModel, 
			ToothPartType.Provisional, 
			ToothPartType.ToothLibraryModelAsProvisional, 
			ToothPartType.ToothLibraryModelAsPontic, 
			ToothPartType.PreManufacturedLibraryModel, 
		});
        }
     
        /// <summary>
        /// Result = (reconstructions ∪ ortho plan parts) − restorative models before adaptation −
        /// the directly modified parts. These are the parts a model load changes as a consequence,
        /// without writing them itself.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection restorativeModelsBeforeAdaptation;
            ToothPartTypeCollection reconstructionAndOrthoParts =
                ToothPartTypeCollection.Reconstructions.Join(
                ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlanIncludingEstimatedToothMassLossOrthoParts);
            restorativeModelsBeforeAdaptation = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
            ToothPartTypeCollection withoutRestorativeModels = reconstructionAndOrthoParts.Minus(
                restorativeModelsBeforeAdaptation);
            ToothPartTypeCollection modifiedParts = GetModifiedParts();
            ToothPartTypeCollection indirectlyModifiedParts = withoutRestorativeModels.Minus(
                modifiedParts);
            GC.KeepAlive(this);
            return indirectlyModifiedParts;
        }

        /// <summary>
        /// No input part is required; applicability is decided by the filters in GetApplicableTeeth
        /// instead.
        /// </summary>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// Debug aid that draws three arrows of length 6 from each modified part's centre: red
        /// along the occlusal axis, green along the mesial axis, and blue along the buccal axis
        /// computed from those two.
        /// </summary>
        public void addTestArrowsAccordingAnatomicalDirections()
        {
            foreach (Tooth t in ApplicableTeeth)
            {
                foreach (ToothPart p in t.GetAllPartsByType(GetModifiedParts()))
                {
                    GetScene().AddArrowMarker(
                        p.GetCenter(),
                        p.GetCenter() + p.AxisOcclusal * 6, System.Drawing.Color.Red, true);
                    GetScene().AddArrowMarker(
                        p.GetCenter(),
                        p.GetCenter() + p.AxisMesial * 6, System.Drawing.Color.Green, true);
                    GetScene().AddArrowMarker(
                        p.GetCenter(),
                        p.GetCenter() + t.CalculateAxisBuccal(p.AxisMesial, p.AxisOcclusal) * 6, System.Drawing.Color.Blue, true);
                }
            }
            GC.KeepAlive(this);
        }
     
        /// <summary>
        /// Starts from missing teeth or teeth without reconstruction, plus overpress, none,
        /// reduced, attachment and implant-only. The native check decides whether pre-manufactured
        /// types are forbidden as well.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            int bin = (DentalNative.DongleActivatorCheckSyncT(7, 0) ? 1 : 0);
            ReconstructionTypeCollection list = 
                ReconstructionTypeCollection.TeethMissingOrWithoutReconstruction.Join(new ReconstructionTypeCollection(new ReconstructionType[] {
				    ReconstructionType.Overpress, 
				    ReconstructionType.None, 
				    ReconstructionType.Reduced, 
				    ReconstructionType.Attachment, 
				    ReconstructionType.ImplantOnly, 
			}));
            if (bin == 0)
            {
                //pre-manufactured reconstruction types are not permitted without the dongle activator
                list.AddRange(ReconstructionTypeCollection.PreManufactured);
            }
            GC.KeepAlive(this);
            return list;
        }

        /// <summary>
        /// Builds the forbidden set step by step. In ortho mode the set is then narrowed: false
        /// drops the ortho plan part types from it, true keeps only those, and null leaves it
        /// unchanged.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var forbiddenParts = new ToothPartTypeCollection();

            if (m_ForbiddenWithReconstructions)
            {
                forbiddenParts.Add(ToothPartType.AnatomicToothModel);
                forbiddenParts.Add(ToothPartType.Framework);
                forbiddenParts.Add(ToothPartType.AdaptedToothModel);
                // Pontic types are forbidden unless ForbiddenWithReconstructionsIncludePontics is
                // explicitly false.
                if (ForbiddenWithReconstructionsIncludePontics ?? true)
                    forbiddenParts.AddRange(ToothPartTypeCollection.Pontics);
                forbiddenParts.Add(ToothPartType.Provisional);
                forbiddenParts.Add(ToothPartType.Cope);
            }
            if(!m_AllowWaxupScanExistenceWhenPreviousToothModelExists)
                forbiddenParts.Add(ToothPartType.WaxupScanGlobalTooth);
            // Every merged part type except MergedToothParts is always forbidden, whatever the
            // other flags say.
            forbiddenParts.AddRange(ToothPartTypeCollection.MergedParts.Minus(ToothPartType.MergedToothParts)); 

            // The ortho filter runs last, so it can also remove the merged-part and waxup-scan
            // entries added above.
            if (OrthoPlanningMode != null)
            {
                if (OrthoPlanningMode.Value == false)
                    forbiddenParts = forbiddenParts.Minus(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlanIncludingEstimatedToothMassLossOrthoParts);
                else
                    forbiddenParts = forbiddenParts.Intersection(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlanIncludingEstimatedToothMassLossOrthoParts);
            }

            GC.KeepAlive(this);
            return forbiddenParts;
        }

        /// <summary>
        /// The base list covers scans, stumps, gingiva, existing restorations, waxup bottoms and
        /// waxup scans. Segmented and unreactivated scan inputs are added only when virtual
        /// preparation may load tooth models and a preoperative or ortho mode is on.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var inputParts = new ToothPartTypeCollection(new ToothPartType[] {
			ToothPartType.ToothScan, 
			ToothPartType.PreparationScan, 
			ToothPartType.Stump,
			ToothPartType.GingivaMask,
			ToothPartType.Tooth,
			ToothPartType.ExistingRestoration, 
			ToothPartType.GlobalToothScan, 
			ToothPartType.VirtualWaxupBottom, 
			ToothPartType.WaxupScanGlobalToothPartialWantToImport, 
			ToothPartType.WaxupScanGlobalToothPartialDontWantToImport, 
		});
            // Both conditions must hold before the four extra input types are added.
            if (DentalData.Config.ApplicationSettings.VirtualPreparationAllowLoadToothModel)
            {
                if (DentalProcessorDLL.PreoperativeRestorativePlanningSupported ||
                    DentalData.Config.ApplicationSettings.OrthoModeAllowForRestorative ||
                    DentalData.Config.ApplicationSettings.SolverenOrthoMode)
                {
                    // Worked example: if GlobalToothScan sits at index k, the unreactivated scan
                    // data goes to k, the freeform data to k+1, the segmented tooth to k+2 and the
                    // mockup to k+3. GlobalToothScan moves to k+4, so the four new types come
                    // before it.
                    int insertIndex = 0;
                    insertIndex = inputParts.IndexOf(ToothPartType.GlobalToothScan);
                    inputParts.Insert(insertIndex++, ToothPartType.UnreactivatedScanMeshData);
                    inputParts.Insert(insertIndex++, ToothPartType.FreeFormUnreactivatedScanMeshData);
                    inputParts.Insert(insertIndex, ToothPartType.SegmentedTooth);
                    inputParts.Insert(insertIndex + 1, ToothPartType.SegmentedMockupTooth);
                }
            }
            GC.KeepAlive(this);
            return inputParts;
        }

        /// <summary>
        /// Returns null for a null tooth. In preoperative planning, ortho mode or smile-design-only
        /// jaws, a missing or global-scan input is swapped for a segmented tooth when
        /// CanUseSegmentedTooth allows it. In every other case the base input part is returned.
        /// </summary>
        public override ToothPart GetPartForInput(Tooth t)
        {
            if (t == null)
                return null;
            ToothPart segmentedPart;
            ToothPart p = base.GetPartForInput(t);
            if (DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode ||
                DentalData.Config.ApplicationSettings.SolverenOrthoMode ||
                (t.Jaw != null && t.Jaw.SmileDesignOnlyModeRequested)
                )
            {
                if (p == null || p.PartType == ToothPartType.GlobalToothScan || p.PartType == ToothPartType.GlobalToothScanPartial)
                {
                    if (CanUseSegmentedTooth(t))
                    {
                        segmentedPart = t.GetPartByType(
                            ToothPartType.SegmentedTooth
                            );
                        // A segmented tooth with no triangles counts as missing, and the mockup
                        // segmented tooth is tried next.
                        if (segmentedPart == null ||
                            segmentedPart.TriangleCount == 0)
                            segmentedPart = t.GetPartByType(
                                ToothPartType.SegmentedMockupTooth
                                );
                        if (segmentedPart != null && segmentedPart.TriangleCount > 0)
                        {
                            GC.KeepAlive(this);
                            return segmentedPart;
                        }
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// Updates the library-derived model of the given tooth relative to its pre-manufactured library model.
        /// </summary>
        public static void UpdatePreManufacturedToothToLibraryTooth(Tooth t, bool applyTransformationToMesh)
        {
            if (t != null)
            {
                ToothPart libraryToothModel =
                        t.GetPartByType(
                              ToothPartType.PreManufacturedLibraryModel
                            );
                if (libraryToothModel != null)
                {
                    ToothPart toothPartToModify = t.GetPartByType(
                            ToothPartType.AnatomicToothModel
                          );
                    if (toothPartToModify == null)
                        toothPartToModify = t.GetPartByType(
                            ToothPartType.ToothLibraryModelAsPontic
                          );
                    if (toothPartToModify == null)
                        toothPartToModify = t.GetPartByType(
                         ToothPartType.ToothLibraryModelAsProvisional
                       );
                    if (toothPartToModify != null)
                    {
                        // A missing "ToothModelInitialMatrix" becomes Zero, and the isZero check
                        // below then skips the update. Models loaded by FinalizeActionForTooth
                        // always carry this entry.
                        Matrix4 initialModelMatrix =
                        toothPartToModify.GetMeshData_Matrix4(
                            "ToothModelInitialMatrix"
                        ) ?? Matrix4.Zero;
                        if (!initialModelMatrix.isZero && !initialModelMatrix.isNaN_Or_Infinity)
                        {
                            // The library model's stored initial matrix defaults to identity when
                            // it is absent, so only the modified part has to carry one.
                            Matrix4 partMatrix =
                                libraryToothModel.GetMeshData_Matrix4("ToothModelInitialMatrix")
                                ?? Matrix4.Identity;

                            Matrix4 initialLibraryModelMatrix =
                                libraryToothModel.MatrixToWorld;

                            // The part's own initial transform is undone and the library model's
                            // initial and world transforms are applied instead. With both initial
                            // matrices equal to identity, the result is exactly the library
                            // model's MatrixToWorld, so the part follows it.
                            Matrix4 resultMatrix =
                                initialModelMatrix.Inverse() * (partMatrix * initialLibraryModelMatrix);

                            toothPartToModify.MatrixToWorld = resultMatrix;
                            if (applyTransformationToMesh)
                            {
                                toothPartToModify.ApplyTransformationToMeshUsingJawMatrix();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the merged freeform part of the given tooth relative to its library model.
        /// </summary>
        public static List<ToothPart> UpdateLibraryModelRelativeParts(Tooth t, bool applyTransformationToMesh, ToothPart? currentFreeformPartsOrNullptrForDefault)
        {
            // Returns null for a null tooth and for teeth that are not the main tooth of a
            // compound tooth. The library model is looked up as provisional, then anatomic, then
            // pontic. The freeform part is placed relative to it and returned in a one-item list.
            if (t == null) return null;
            if (!DentalNative.IsMainToothOfCompoundTooth(t)) return null;
            var libraryToothModel =
                        t.GetPartByType(ToothPartType.ToothLibraryModelAsProvisional) ??
                        t.GetPartByType(ToothPartType.AnatomicToothModel) ??
                        t.GetPartByType(ToothPartType.ToothLibraryModelAsPontic);
            if (libraryToothModel != null)
            {
                if (!libraryToothModel.IsDisposedViewerObject)
                {
                    var freeformPart =
                        t.GetPartByType(ToothPartType.ToothMergedTopAndBottomFreeForm);
                    if (freeformPart == null)
                        return null;
                    // When the caller passes the freeform part already found on the tooth, the
                    // method returns null and leaves that part untouched.
                    if (currentFreeformPartsOrNullptrForDefault != null &&
                        object.ReferenceEquals(freeformPart, currentFreeformPartsOrNullptrForDefault))
                        return null;
                    var freeformParts = new List<ToothPart>();
                    freeformParts.Add(freeformPart);
                    // If the library model has no stored initial matrix, the product below is zero
                    // and the freeform part keeps its current placement. The list is still
                    // returned in that case.
                    Matrix4 partMatrix =
                            libraryToothModel.MatrixToWorld;
                    Matrix4 initialModelMatrix =
                            libraryToothModel.GetMeshData_Matrix4(
                                "ToothModelInitialMatrix"
                            ) ?? Matrix4.Zero;
                    // The library model's combined initial and world transform is the anchor the
                    // freeform part is placed against.
                    Matrix4 initialLibraryModelMatrix = initialModelMatrix * partMatrix;
                    if (!(initialLibraryModelMatrix.isZero) && !(initialLibraryModelMatrix.isNaN_Or_Infinity))
                    {
                        foreach (ToothPart part in freeformParts)
                        {
                            Matrix4 initialObjectMatrix =
                                        part.GetMeshData_Matrix4("ToothModelInitialMatrix")
                                        ?? Matrix4.Identity;
                            // The freeform part's initial transform is undone first, then the
                            // anchor transform is appended. With an identity initial matrix on the
                            // part, its world matrix equals the anchor.
                            part.MatrixToWorld = initialObjectMatrix.Inverse();
                            Matrix4 resultMatrix =
                                part.MatrixToWorld * initialLibraryModelMatrix;
                            part.MatrixToWorld = resultMatrix;
                            if (applyTransformationToMesh)
                                part.ApplyTransformationToMeshUsingJawMatrix();

                        }
                    }
                    return freeformParts;
                }
            }
            // Reached when there is no library model or it has been disposed. The freeform part
            // would have nothing to follow, so it is removed.
            t.RemovePartByType(
                ToothPartType.ToothMergedTopAndBottomFreeForm);
            return null;
        }

        /// <summary>
        /// Loads the pre-reduced library part for the given tooth.
        /// </summary>
        public static List<ToothPart>? LoadLibraryModelRelativeParts(Tooth t)
        {
            var loadedParts = new List<ToothPart>();

            var part = LoadPreReducedToothLibraryPartForTooth(t, null);
            if (part != null)
            {
                loadedParts.Add(part);
            }

            return loadedParts;
        }

        /// <summary>
        /// Returns the pre-reduced library name suffix stored in the current freeform part of the tooth.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string FindPreReducedToothLibraryNameCurrent(Tooth t)
        {
            ToothPart freeformtooth =
				t.GetPartByType(ToothPartType.ToothMergedTopAndBottomFreeForm)
						??
						t.GetPartByType(ToothPartType.Crown)
						??
						t.GetPartByType(ToothPartType.Framework)
						??
						t.GetPartByType(ToothPartType.AnatomicToothModel)
						??
						t.GetPartByType(ToothPartType.ToothLibraryModelAsPontic);

            if (freeformtooth == null) return null;


            // Worked example: a stored name "C:\lib\24-Reduced-Thimble.eoff" becomes
            // "24-Reduced-Thimble". Its lowercase copy has "-reduced" at position 2, Substring(2 +
            // 8) gives "-Thimble", and removing the dash leaves "Thimble".
            string toothLibraryStringTemplateNameCurrent =
                freeformtooth.GetMeshData_String(
                    "PreReducedToothFileName"
                );
            if (string.IsNullOrEmpty(toothLibraryStringTemplateNameCurrent)) return null;

            try
            {
                toothLibraryStringTemplateNameCurrent = System.IO.Path.GetFileNameWithoutExtension(toothLibraryStringTemplateNameCurrent);
                string lcs = toothLibraryStringTemplateNameCurrent.ToLowerInvariant();
                string searchQueryX = "-reduced";
                // LastIndexOf means that, when the marker appears more than once, only the text
                // after the last occurrence is returned. The 8 added below is the length of
                // "-reduced".
                int libQueryPositionInfoIsReducedExtended = lcs.LastIndexOf(searchQueryX, StringComparison.Ordinal);
                if (libQueryPositionInfoIsReducedExtended < 0)
                    return null;
                // The suffix is cut from the original-case string. The lowercase copy is used only
                // to find the position, so the suffix keeps the case of the file name.
                toothLibraryStringTemplateNameCurrent =
                    toothLibraryStringTemplateNameCurrent.Substring(libQueryPositionInfoIsReducedExtended + 8);
                if (toothLibraryStringTemplateNameCurrent.StartsWith("-"))
                    toothLibraryStringTemplateNameCurrent = toothLibraryStringTemplateNameCurrent.Substring(1);
                return toothLibraryStringTemplateNameCurrent.Trim();

            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the distinct pre-reduced library name suffixes that are possible for the given teeth.
        /// </summary>
        /// <param name="ApplicableTeeth"></param>
        /// <returns></returns>
        public static List<string>? FindPreReducedToothLibraryNamesPossible(List<Tooth> ApplicableTeeth)
        {
            var returnNames =
                new List<string>();
            string name;
            foreach (Tooth t in ApplicableTeeth)
            {
                var names = FindPreReducedToothLibraryNamesPossible(t);
                if (names != null)
                {
                    foreach (string libraryfilename in names)
                    {
                        if (string.IsNullOrEmpty(libraryfilename))
                            continue;
                        name =
                            System.IO.Path.GetFileNameWithoutExtension(libraryfilename);
                        
                        string lcs =
                            name.ToLowerInvariant();
                        string searchQueryX = "-reduced";
                        // Unlike FindPreReducedToothLibraryNameCurrent, this uses IndexOf, so it
                        // cuts after the first "-reduced" in the name.
                        int libQueryPositionInfoIsReducedExtended = lcs.IndexOf(searchQueryX, StringComparison.Ordinal);
                        if (libQueryPositionInfoIsReducedExtended < 0)
                            continue;
                        name =
                            name.Substring(libQueryPositionInfoIsReducedExtended + 8);
                        if (name.StartsWith("-"))
                            name = name.Substring(1);
                        if (string.IsNullOrEmpty(name))
                            name = "";
                        // The same suffix found for several teeth or files is listed once.
                        if (!returnNames.Contains(name))
                            returnNames.Add(name);
                    }
                }
            }
            return returnNames;
        }

        /// <summary>
        /// Returns all pre-reduced library files that exist next to the library file of the given tooth's anatomic part.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static List<string>? FindPreReducedToothLibraryNamesPossible(Tooth t, bool? AssumeIsPontic)
        {
            if (t == null) return null;

            string nameCurrent = null;
            var freeform_part_out_of_iter = FindAnatomicPartAsNextInputForPreReducedToothLibrary(t);
            if (freeform_part_out_of_iter == null)
                return null;

            // A pontic tooth with shrinking allowed and no assumption given is searched twice,
            // once as a tooth and once as a pontic. The tooth results come first and pontic
            // results are appended without duplicates. The recursive calls pass a value, so they
            // do not recurse again.
            if (DentalData.Config.ApplicationSettings.ShrinkAllowForToothLibrarySetup
                &&
                t.ReconstructionType == ReconstructionType.Pontic
                &&
                AssumeIsPontic.HasValue == false)
            {
                bool? AssumeIsPonticReq1 = false;
                var names1 = FindPreReducedToothLibraryNamesPossible(t, AssumeIsPonticReq1);
                bool? AssumeIsPonticReq2 = true;
                var names2 = FindPreReducedToothLibraryNamesPossible(t, AssumeIsPonticReq2);
                if (names1 == null || names1.Count == 0)
                {
                    return names2;
                }
                if (names2 != null && names2.Count != 0)
                {
                    foreach (var n2 in names2)
                    {
                        if (!names1.Contains(n2))
                            names1.Add(n2);
                    }
                }
                return names1;
            }

            var fileNameCandidates = new List<string>();

            try
            {
                Matrix4 partMatrix =
                    freeform_part_out_of_iter.MatrixToWorld;
                // Parts that were not loaded from the library have no initial matrix, so the
                // product is Zero and the search stops with null.
                Matrix4 initialModelMatrix =
                    (freeform_part_out_of_iter.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? Matrix4.Zero) * partMatrix;
                if (initialModelMatrix.isZero || initialModelMatrix.isNaN_Or_Infinity)
                    return null;

                // Path matching below compares lowercase copies of the library directory and the
                // file name, with backslash separators.
                nameCurrent = DentalData.ToothLibrary.GetToothModelFileNameWithOriginalExtension(freeform_part_out_of_iter, true);
                bool toothLibraryFolderFound = false;
                try
                {
                    if (!string.IsNullOrEmpty(nameCurrent))
                    {
                        string searchQuery = "";
                        var lcs = DentalData.Config.ApplicationSettings.LibDir.ToLowerInvariant();
                        int libQueryPosition = -1;
                        bool isPontic = false;
                        bool foundInTeethFolder = false;
                        string translatedName = nameCurrent;

                        DentalData.Jaw j = t.Jaw;

                        // For scenes from another installation, the path is translated to the
                        // current library directory first. The translated name is then checked
                        // under "<libdir>\teeth", and under "<libdir>\pontics" as a fallback.
                        if (
                            DentalData.Config.ApplicationSettings.
                                LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(
                                    ref translatedName, j, true))
                        {
                            searchQuery = lcs + "\\teeth";
                            libQueryPosition = translatedName.ToLowerInvariant().LastIndexOf(searchQuery, StringComparison.Ordinal);
                            if (libQueryPosition < 0)
                            {
                                searchQuery = lcs + "\\pontics";
                                libQueryPosition = translatedName.ToLowerInvariant().LastIndexOf(searchQuery, StringComparison.Ordinal);
                                if (libQueryPosition >= 0)
                                    isPontic = true;
                            }
                            if (libQueryPosition >= 0)
                            {
                                nameCurrent = translatedName;
                                foundInTeethFolder = true;
                            }
                        }

                        // Without a successful translation, the untranslated name is checked under
                        // the current "<libdir>\teeth" and then under any path containing
                        // "library\teeth\".
                        if (!foundInTeethFolder)
                        {
                            searchQuery = lcs + "\\teeth";
                            libQueryPosition = nameCurrent.ToLowerInvariant().LastIndexOf(searchQuery, StringComparison.Ordinal);
                            if (libQueryPosition < 0)
                            {
                                searchQuery = "library\\teeth\\";
                                libQueryPosition = nameCurrent.ToLowerInvariant().LastIndexOf(searchQuery,
                                    StringComparison.Ordinal);
                            }
                            foundInTeethFolder = libQueryPosition >= 0;
                        }

                        // A model from the teeth folder still counts as a pontic when
                        // ConvertLibraryModelToPonticProcessor has already been applied to it. A
                        // name outside both teeth and pontic folders returns null.
                        if (foundInTeethFolder)
                        {
                            if (freeform_part_out_of_iter.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                                isPontic = true;
                        }
                        else
                        {
                            searchQuery = lcs + "\\pontics";
                            libQueryPosition = nameCurrent.ToLowerInvariant().LastIndexOf(searchQuery,
                                StringComparison.Ordinal);
                            if (libQueryPosition < 0)
                            {
                                searchQuery = "library\\pontics\\";
                                libQueryPosition = nameCurrent.ToLowerInvariant().LastIndexOf(searchQuery,
                                    StringComparison.Ordinal);
                                if (libQueryPosition < 0)
                                {
                                    return null;
                                }
                            }
                            isPontic = true;
                        }

                        // An explicit AssumeIsPontic overrides the folder-based decision; this is
                        // how the two merged searches above get their tooth and pontic results.
                        if (AssumeIsPontic != null)
                            isPontic = AssumeIsPontic.Value;

                        // Everything after the matched folder prefix is appended to the current
                        // teeth or pontic base directory. This maps a model from an older scene
                        // onto the library of this installation.
                        string name =
                                nameCurrent.Substring(searchQuery.Length + libQueryPosition);
                        string base_dir = isPontic ? DentalData.ToothLibrary.BasePonticDir : DentalData.ToothLibrary.BaseTeethDir;
                        nameCurrent = base_dir + @"\" + name;
                    }

                    // Relative results are resolved against the process's current directory before
                    // the existence check.
                    if (!System.IO.Path.IsPathRooted(nameCurrent))
                        nameCurrent = System.IO.Path.GetFullPath(nameCurrent);

                    if (!string.IsNullOrEmpty(nameCurrent) && System.IO.File.Exists(nameCurrent))
                        toothLibraryFolderFound = true;
                }
                catch (Exception)
                {
                }

                // Any exception in path resolution above is swallowed and leaves this flag false,
                // and the method then returns null.
                if (toothLibraryFolderFound)
                {
                    var lib = DentalData.ToothLibrary.FindToothLibraryByMeshFileName(nameCurrent);
                    if (lib != null)
                    {
                        // A library that explicitly locks reduced variants gives an empty list,
                        // which is different from null. A library with an unknown lock state, or
                        // no library at all, is searched normally.
                        if (lib.IsUnlocked_Reduced != null)
                        {
                            if (lib.IsUnlocked_Reduced == false)
                                return fileNameCandidates;
                        }
                    }

                    string plainNameLibrary =
                        System.IO.Path.GetFileNameWithoutExtension(nameCurrent);
                    string entireDirPathFileNameNoExtension =
                                              System.IO.Path.GetDirectoryName(nameCurrent) + @"\" + plainNameLibrary;
                    string query = System.IO.Path.GetFileNameWithoutExtension(entireDirPathFileNameNoExtension) + "-reduced.*";

                    string[] fullTeethPaths = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(nameCurrent), query);

                    foreach (string s in fullTeethPaths)
                    {
                        if (!IsPrereducedLibraryNameAllowedForTooth(t, s))
                            continue;
                        fileNameCandidates.Add(s);
                    }

                    // Each file found is kept only if IsPrereducedLibraryNameAllowedForTooth
                    // accepts it for this tooth.
                    query = System.IO.Path.GetFileNameWithoutExtension(entireDirPathFileNameNoExtension) +"-reduced-*.*";

                    fullTeethPaths = 
                        System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(nameCurrent), query);
                    foreach (string s in fullTeethPaths)
                    {
                        if (!IsPrereducedLibraryNameAllowedForTooth(t, s))
                            continue;
                        fileNameCandidates.Add(s);
                    }
                    // Sorting with the default string comparer gives callers a stable order
                    // whatever order the directory listing returned.
                    fileNameCandidates.Sort();
                    return fileNameCandidates;
                }
            }
            catch (Exception x)
            {
                // Any other failure is reported as non-fatal, and the method returns null.
                DentalConfig.ErrorReporting.HandleException(
                    new Exception("GetPossiblePreReducedToothLibraryFilenamePrefix crash", x), false);
            }
            return null;
        }

        public static List<string>? FindPreReducedToothLibraryNamesPossible(Tooth t)
        {
            return FindPreReducedToothLibraryNamesPossible(t, null);
        }

        /// <summary>
        /// Returns the anatomic part that is used as input for the pre-reduced tooth library lookup.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static ToothPart FindAnatomicPartAsNextInputForPreReducedToothLibrary(Tooth t)
        {
            if (t == null) return null;
            if (!DentalNative.IsMainToothOfCompoundTooth(t))
                return null;
            ToothPart freeform_part_out_of_iter =
                t.GetPartByType(
                    ToothPartType.ToothLibraryModelAsProvisional);

            if (freeform_part_out_of_iter == null)
            {
                freeform_part_out_of_iter =
                    t.GetPartByType(
                        ToothPartType.AnatomicToothModel);

                if (freeform_part_out_of_iter == null)
                {
                    freeform_part_out_of_iter =
                        t.GetPartByType(
                            ToothPartType.ToothLibraryModelAsPontic);
                    if (freeform_part_out_of_iter == null)
                    {
                        // Veneers use their own setting; every other inlay type uses the inlay
                        // setting.
                        if (ReconstructionTypeCollection.Inlays.Contains(t.ReconstructionType))
                        {
                            bool isVeneer = t.ReconstructionType == ReconstructionType.Veneer;
                            bool allowed = isVeneer
                                ? DentalData.Config.ApplicationSettings.PreReducedToothLibraryAllowForVeneers
                                : DentalData.Config.ApplicationSettings.PreReducedToothLibraryAllowForInlays;
                            if (allowed)
                                freeform_part_out_of_iter =
                                    t.GetPartByType(ToothPartType.Provisional);
                        }
                        if (freeform_part_out_of_iter == null)
                            return null;
                    }
                }
            }
            return freeform_part_out_of_iter;
        }

        /// <summary>
        /// Uses a per-tooth construction parameter: a negative value forbids, a positive value
        /// allows, and zero or NaN forbids only when the application setting is off. "Forbids"
        /// means a file whose name matches the regex is rejected; non-matching names, a null regex
        /// or a regex error leave the file allowed.
        /// </summary>
        protected static bool IsPrereducedLibraryNameAllowedForTooth(
            Tooth t,
            string filename,
            ConstructionParam allowParam,
            bool allowApplicationSetting,
            Regex regEx
            )
        {
            double _axisL =
                t.GetConstructionParam(allowParam, false);
            // Example: with the parameter at 0 and the setting on, the regex is never consulted.
            // With the parameter at -1, the regex is applied whatever the setting says.
            if
                (
                (_axisL < 0)
                ||
                (!(_axisL > 0) && allowApplicationSetting == false)
                )
            {
                // A matching-time regex error is reported and the file is then accepted.
                if (regEx != null)
                {
                    try
                    {
                        if (
                            regEx.IsMatch(
                                System.IO.Path.GetFileName(filename))
                            )
                            return false;
                    }
                    catch (Exception e)
                    {
                        DentalConfig.ErrorReporting.HandleException(
                            new Exception(
                                "Invalid regex for " + allowParam.ToString(), e));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A file must pass both the retention check and the thimble check. The retention check
        /// runs first and stops at the first rejection.
        /// </summary>
        public static bool IsPrereducedLibraryNameAllowedForTooth(Tooth t, string filename)
        {
            Regex clonedRegEx;
            bool boolToTest;
            clonedRegEx =
                PreReducedToothLibraryIsRetentionRegex;
            boolToTest =
                DentalData.Config.ApplicationSettings.PreReducedToothLibraryAllowRetention;
            if (!LoadToothmodelProcessor.IsPrereducedLibraryNameAllowedForTooth(t, filename, ConstructionParam.PreReducedToothLibraryAllowRetention, boolToTest, clonedRegEx))
                return false;
            clonedRegEx =
                PreReducedToothLibraryIsThimbleRegex;
            boolToTest =
                DentalData.Config.ApplicationSettings.PreReducedToothLibraryAllowThimble;

            if (!LoadToothmodelProcessor.IsPrereducedLibraryNameAllowedForTooth(t, filename, ConstructionParam.PreReducedToothLibraryAllowThimble, boolToTest, clonedRegEx))
                return false;
            

            return true;
        }

        /// <summary>
        /// Returns false when the configured thimble pattern is missing or fails to compile. A
        /// matching error is reported and the setting string is cleared; the cached Regex object is
        /// left as it is.
        /// </summary>
        public static bool IsPrereducedThimbleCrownLibraryName(string filename)
        {
            if (PreReducedToothLibraryIsThimbleRegex == null)
                return false;
            try
            {
                return 
                    PreReducedToothLibraryIsThimbleRegex
                        .IsMatch(
                           System.IO.Path
                                        .GetFileName(filename)
                    );
            }
            catch (Exception e)
            {
                var message = "Invalid regex for " + 
                    "PreReducedToothLibraryIsThimbleRegex";
                DentalConfig.ErrorReporting.HandleException(
                    new Exception(
                        message, 
                        e)
                    );
                // Clearing the setting prevents a later compile attempt from reusing the faulty
                // pattern.
                DentalData.Config.ApplicationSettings.
                    PreReducedToothLibraryIsThimbleRegex = 
                    null;
            }
            return false;
        }

        public static bool IsPrereducedRetentionLibraryName(string filename)
        {
            if (PreReducedToothLibraryIsRetentionRegex == null)
                return false;
            try
            {
                return
                    PreReducedToothLibraryIsRetentionRegex
                        .IsMatch(
                           System.IO.Path
                                        .GetFileName(filename)
                    );
            }
            catch (Exception e)
            {
                var message = "Invalid regex for " +
                    "PreReducedToothLibraryIsRetentionRegex ";
                DentalConfig.ErrorReporting.HandleException(
                    new Exception(
                        message,
                        e)
                    );
                DentalData.Config.ApplicationSettings.
                    PreReducedToothLibraryIsRetentionRegex =
                    null;
            }
            return false;
        }

        /// <summary>
        /// Three-state result. Null means no part, or no pattern to decide with.
        /// ToothAsThimbleCrown is always true, and types other than framework, crown or freeform
        /// are false. Otherwise a stored flag of 1 or a pattern match on the file name without
        /// extension gives true.
        /// </summary>
        public static bool? IsPrereducedThimbleCrown(ToothPart tp)
        {
            if (tp == null)
                return null;

            if (tp.PartType == ToothPartType.ToothAsThimbleCrown)
                return true;

            if (tp.PartType != ToothPartType.Framework &&
                tp.PartType != ToothPartType.Crown &&
                tp.PartType != ToothPartType.ToothMergedTopAndBottomFreeForm
                )
                return false;
            // The flag stored on the mesh takes priority over the name check, so a renamed file
            // keeps its classification.
            var isThimble = tp.GetMeshData_Int("PrereducedToothIsPrereducedThimbleCrown");
            if (isThimble == 1)
                return true;
            // Null here means "undecided", which callers such as GetPrereducedThimbleCrownIfLoaded
            // treat as false.
            if (PreReducedToothLibraryIsThimbleRegex == null)
                return null;
            try
            {
                string fileName =
                    tp.FileName;
                if(string.IsNullOrWhiteSpace(fileName))
                    return false;
                return IsPrereducedThimbleCrownLibraryName(
                       System.IO.Path
                                    .GetFileNameWithoutExtension(fileName)
                       );
                
            }
            catch (Exception)
            {
            }
            return false;

        }

        /// <summary>
        /// Same three-state contract as IsPrereducedThimbleCrown, but with no stored flag and with
        /// ToothAsThimbleCrown also tested by name. Blank file names give false; pattern errors are
        /// reported, the setting is cleared, and the result is false.
        /// </summary>
        public static bool? IsPrereducedRetention(ToothPart tp)
        {
            if (tp == null)
                return null;

            if (tp.PartType != ToothPartType.Framework &&
                tp.PartType != ToothPartType.Crown &&
                tp.PartType != ToothPartType.ToothAsThimbleCrown && 
                tp.PartType != ToothPartType.ToothMergedTopAndBottomFreeForm
                )
                return false;
            if (PreReducedToothLibraryIsRetentionRegex == null)
                return null;
            try
            {
                string fileName =
                    tp.FileName;
                if (string.IsNullOrWhiteSpace(fileName))
                    return false;
                try
                {
                    return
                    	PreReducedToothLibraryIsRetentionRegex
                            .IsMatch(
                               System.IO.Path
                                            .GetFileName(
                                        System.IO.Path.GetFileNameWithoutExtension(fileName)
                                                )
                        );
                }
                catch (Exception e)
                {
                    var message = "Invalid regex for " +
                        "PreReducedToothLibraryIsRetentionRegex";
                    DentalConfig.ErrorReporting.HandleException(
                        new Exception(
                            message,
                            e)
                        );
                    DentalData.Config.ApplicationSettings.
                        PreReducedToothLibraryIsRetentionRegex =
                        null;
                }
            }
            catch (Exception)
            {
            }
            return false;

        }

        /// <summary>
        /// Returns the loaded part of the tooth if it is a pre-reduced thimble crown, otherwise null.
        /// </summary>
        public static ToothPart GetPrereducedThimbleCrownIfLoaded(Tooth t)
        {
            if (t == null) return null;

            var freeform_part =
                t.GetPartByType(ToothPartType.ToothAsThimbleCrown);
            if(freeform_part == null)
            {
                freeform_part =
                    t.GetPartByType(ToothPartType.Framework);
                if (freeform_part == null)
                {
                    freeform_part =
                        t.GetPartByType(ToothPartType.Crown);
                    if (freeform_part == null)
                        return null;
                }
            }
            var b =
                IsPrereducedThimbleCrown(freeform_part);
            if (b.GetValueOrDefault(false))
                return freeform_part;
            return null;
        }

        /// <summary>
        /// Returns the loaded part of the tooth if it is a pre-reduced retention, otherwise null.
        /// </summary>
        public static ToothPart GetPrereducedRetentionIfLoaded(Tooth t)
        {
            if (t == null) return null;

            var freeform_part =
                t.GetPartByType(ToothPartType.ToothAsThimbleCrown);
            // Clearing the variable here lets the framework and crown fallback below run.
            if(freeform_part != null)
            {
                var b = IsPrereducedRetention(freeform_part);
                if (!b.GetValueOrDefault(false))
                    freeform_part = null;
            }
            if (freeform_part == null)
            {
                freeform_part =
                    t.GetPartByType(ToothPartType.Framework);
                if (freeform_part == null)
                {
                    freeform_part =
                        t.GetPartByType(ToothPartType.Crown);
                    if (freeform_part == null)
                        return null;
                }
            }
            var isRetention = IsPrereducedRetention(freeform_part);
            if (isRetention.GetValueOrDefault(false))
                return freeform_part;
            return null;
        }

        /// <summary>
        /// Scales the pre-manufactured library model so that it contains the comparison part. It will only enlarge the model.
        /// </summary>
        public static void EnlargePreManufacturedModelToContainMinThicknessParts(Tooth t, bool applyTransformationToMesh)
        {
            if (t != null)
            {
                if (ReconstructionTypeCollection.PreManufactured.Contains(t.ReconstructionType))
                {
                    ToothPart libraryToothModel =
                            t.GetPartByType(
                                ToothPartType.PreManufacturedLibraryModel
                              );
                    if (libraryToothModel != null)
                    {

                        bool? b =
                            UpdatePreManufacturedToothFromLibraryTooth(t, false);

                        if (b != null &&
                            !libraryToothModel.IsDisposedViewerObject &&
                            t.IsPart(libraryToothModel))
                        {
                            var desiredInitialLocationOfLibraryModel =
                                libraryToothModel.Location;
                            var specialOffset =
                                Vec3.ZeroVector;
                            // The comparison part is the first of preparation, stump or virtual
                            // waxup bottom; it may be null.
                            ToothPart otherToothPartToCmp = t.GetPartByType(
                            ToothPartType.Preparation);

                            if (otherToothPartToCmp == null)
                                otherToothPartToCmp = t.GetPartByType(
                                ToothPartType.Stump);

                            if (otherToothPartToCmp == null)
                                otherToothPartToCmp = t.GetPartByType(
                                ToothPartType.VirtualWaxupBottom);

                            // GetScaleFactorToContainModel returns the factor and adjusts
                            // specialOffset, which shifts the centre of the scaling along the
                            // library mesh.
                            double done =
                                                            LoadToothmodelProcessor.GetScaleFactorToContainModel(
                                                                libraryToothModel,
                                                                otherToothPartToCmp,
                                                                desiredInitialLocationOfLibraryModel,
                                                                ref specialOffset
                                                            );

                            // The factor is limited by the static GetValidScaleFactor with the
                            // configured maximum relative scale. It is applied only if it is still
                            // at least 1 afterwards.
                            if (done > 1)
                            {
                                done = GetValidScaleFactor(0, libraryToothModel, done);
                                if (done >= 1)
                                {
                                    var desiredLocationInModelScaleCompensationAlongLibraryMesh =
                                            desiredInitialLocationOfLibraryModel + specialOffset;
                                    var scaleMat =
                                    Matrix4.Scaling(done, desiredLocationInModelScaleCompensationAlongLibraryMesh);
                                    var bpositionMat =
                                        Matrix4.Translation(specialOffset);
                                    // Order: the current world matrix, then the offset
                                    // translation, then uniform scaling about the shifted
                                    // location. For a factor of 1.2 the model grows by 20 percent
                                    // around that point.
                                    Matrix4 mat =
                                        libraryToothModel.MatrixToWorld *
                                        bpositionMat *
                                        scaleMat;

                                    libraryToothModel.MatrixToWorld
                                        = mat;
                                }
                            }
                            // The transform is baked into the mesh even when no scaling was
                            // applied.
                            if (applyTransformationToMesh)
                            {
                                libraryToothModel.ApplyTransformationToMeshUsingJawMatrix();
                            }
                        }
                        else
                        {
                            // Reached when the pre-manufactured update returned null or the
                            // library model is no longer part of the tooth; the problem is only
                            // traced.
                            object error1 =
                                        t.ToothNumber;
                            Trace.WriteLine("PreManufactured update error for tooth: " +
                                            error1);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Called by FinalizeAction with beforeAction true before loading and false afterwards.
        /// Before: each replaceable model part gets one undo backup and loses its redo history.
        /// After: all collected parts get a new synchronized backup, so undo restores every tooth
        /// together. Null or empty input does nothing.
        /// </summary>
        public static bool StoreMeshBackupAndSynchronizePossiblyReplacedToothModelParts(List<Tooth> teeth, bool beforeAction)
        {
            if (teeth == null)
                return false;
            if (teeth.Count == 0)
                return false;
            var typesReplacingToothRelatedObjects =
                 new DentalData.ToothPartTypeCollection(new DentalData.ToothPartType[] {
                DentalData.ToothPartType.ToothLibraryModelAsProvisional,
                DentalData.ToothPartType.ToothLibraryModelAsPontic,
                DentalData.ToothPartType.AnatomicToothModel,
                DentalData.ToothPartType.Provisional,
                DentalData.ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName,
                DentalData.ToothPartType.OrthoToothLibraryModelAsPonticInZipName
                });


            List<ToothPart> toothPartsToSynchronize =
                    new List<ToothPart>(
                        );

            foreach (Tooth t in teeth)
            {
                foreach (ToothPart tp in t.GetAllPartsByType(typesReplacingToothRelatedObjects))
                {
                    // With instance preservation on, undo and redo also restore the mesh file
                    // name, because the same part object receives a different file.
                    if (DentalData.Config.ApplicationSettings.LoadCustomToothModelPreserveToothPartInstance)
                    {
                        tp.Backup_RestoreMeshFileNameInUndoRedo =
                            true;
                    }
                    toothPartsToSynchronize.Add(
                        tp);
                    if (beforeAction)
                    {
                        // Create backup only, if we don't have a backup of the underlying part data already!
                        if (tp.Backup_FindBackupID() < 0)
                            tp.Backup_StoreData(true);
                        tp.Backup_RemoveAllAfterCurrent(true);
                    }
                }
            }
            if (toothPartsToSynchronize.Count == 0)
                return false;
            // The synchronized backup is taken only after loading, so it records the new meshes.
            if (!beforeAction)
            {
                ToothPart.Backup_StoreData_And_Synchronize_With_New_Backup_For_All_If_Required(toothPartsToSynchronize);
            }
            return false;
        }

        /// <summary>
        /// The part types that count as an already existing model for a tooth. GetApplicableTeeth
        /// lowers priority to 0 when every tooth has one, and FinalizeAction uses the same set to
        /// decide whether to warn.
        /// </summary>
        public virtual ToothPartTypeCollection ReconstructionTypesToConsiderAsExisting(Tooth t)
        {
            var reconstructionTypesToConsiderAsExistingParts = 
                ToothPartTypeCollection.Reconstructions;
            reconstructionTypesToConsiderAsExistingParts.Remove(ToothPartType.ToothAsRetentionOnlyRetention);
            reconstructionTypesToConsiderAsExistingParts.Remove(ToothPartType.ThimbleCrownBase);

            // In ortho mode the whole collection is replaced: true uses the ortho plan models,
            // false uses the restorative models before adaptation.
            if (OrthoPlanningMode != null)
            {
                if (OrthoPlanningMode.Value)
                    reconstructionTypesToConsiderAsExistingParts = 
                        ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
                else
                    reconstructionTypesToConsiderAsExistingParts =
                        ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
            }

            GC.KeepAlive(this);
            return reconstructionTypesToConsiderAsExistingParts;
        }

        /// <summary>
        /// Loads one tooth's model. It checks the file, picks an existing part to reuse when
        /// preservation is on, removes conflicting parts, then copies the selected part or loads
        /// the file. Imported files keep their stored placement; fresh loads get placement metadata
        /// and optional smoothing. Finally the result is added or copied into the reused part.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            ToothPart toothPartToModify = null;
            ToothPart localToothPart = null;
            ToothPart libraryToothPart = null;
            ToothPart libraryToothPart1 = null;
            ToothPart libraryToothPart2 = null;

            string selectedModelFilename = GetSelectedModelFilename(t);
            // The missing-file error is recorded before any part of the tooth is changed, so a
            // failed tooth stays intact.
            if (!System.IO.File.Exists(selectedModelFilename))
            {
                ProcessorException.AddError("ModelFileNotFound", t);
                throw new ToothLibraryFileNotFoundException(t, selectedModelFilename);
            }

            // Connectors are removed first because the model under them is about to be replaced.
            t.RemoveConnectors();
            bool isAPontic = IsPontic(t, true);

            DentalData.ToothPartType toothPartType = 
                isAPontic ? ToothPartType.ToothLibraryModelAsPontic :
                    ToothPartType.ToothLibraryModelAsProvisional;
            // The final part type: a library pontic or provisional, mapped to its ortho-plan
            // variant in ortho mode. Reused parts are converted to this type at the end.
            var toothPartTypeToWaveUpOverSavePro =
                toothPartType;
            if (OrthoPlanningMode.GetValueOrDefault(false))
            {
                toothPartTypeToWaveUpOverSavePro =
                    ToothPartTypeCollection.GetOrthoPlanRestorativeToothModelTypeFromInitialModelType(
                        toothPartType);
            }

            toothPartToModify = null;

            // With instance preservation on, an existing model part is reused so references and
            // undo history stay attached to the same object. Pontics prefer the pontic model, then
            // the anatomic or provisional part, then the provisional model. Other teeth prefer
            // anatomic or provisional, then provisional model, then pontic model.
            if (DentalData.Config.ApplicationSettings.LoadCustomToothModelPreserveToothPartInstance)
            {
                libraryToothPart1 =
                    t.GetPartByType(DentalData.ToothPartType.ToothLibraryModelAsPontic);
                if (OrthoPlanningMode.GetValueOrDefault(false) &&
                    t.GetPartByType(DentalData.ToothPartType.OrthoToothLibraryModelAsPonticInZipName) != null)
                {
                    libraryToothPart1 =
                        t.GetPartByType(DentalData.ToothPartType.OrthoToothLibraryModelAsPonticInZipName);
                }

                libraryToothPart2 =
                    t.GetPartByType(DentalData.ToothPartType.ToothLibraryModelAsProvisional);
                if (OrthoPlanningMode.GetValueOrDefault(false) &&
                    t.GetPartByType(DentalData.ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName) != null)
                {
                    libraryToothPart2 =
                        t.GetPartByType(DentalData.ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName);
                }

                libraryToothPart =
                    t.GetPartByType(DentalData.ToothPartType.AnatomicToothModel);
                if (libraryToothPart == null)
                    libraryToothPart =
                        t.GetPartByType(DentalData.ToothPartType.Provisional);

                // Parts with no triangles are never reused; they count as absent.
                if (libraryToothPart1 !=null&&
                    libraryToothPart1.TriangleCount == 0
                    )
                    libraryToothPart1 = null;

                if (libraryToothPart2 !=null&&
                    libraryToothPart2.TriangleCount == 0
                    )
                    libraryToothPart2 = null;

                if(libraryToothPart !=null&&
                   libraryToothPart.TriangleCount == 0
                    )
                    libraryToothPart = null;

                // toothPartToModify is still null at this point, so the inner null checks always
                // pass.
                if (isAPontic)
                {
                    //It shall be a pontic now:
                    if (toothPartToModify == null)
                    {
                        toothPartToModify = libraryToothPart1;
                        if (toothPartToModify == null)
                        {
                            toothPartToModify = libraryToothPart;
                            if (toothPartToModify == null)
                            {
                                toothPartToModify = libraryToothPart2;
                            }
                        }
                    }
                }
                else
                {
                    //It shall be no pontic now:
                    if (toothPartToModify == null)
                    {
                        toothPartToModify = libraryToothPart;
                        if (toothPartToModify == null)
                        {
                            toothPartToModify = libraryToothPart2;
                            if (toothPartToModify == null)
                            {
                                toothPartToModify = libraryToothPart1;
                            }
                        }
                    }
                }
                // In ortho mode only ortho plan parts may be reused; any other candidate is
                // dropped and a new part is added instead.
                if (OrthoPlanningMode.GetValueOrDefault(false) &&
                    toothPartToModify != null &&
                    !toothPartToModify.PartTypeIsIn(ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan))
                {
                    toothPartToModify = null;
                }
            }

            // Overpress and reduced teeth keep their existing reconstruction parts. For all other
            // teeth every reconstruction part type is removed except the structural ones listed,
            // such as abutments, bars, attachments, drill guides, sleeves and model bases.
            if (t.ReconstructionType != ReconstructionType.Overpress &&
                t.ReconstructionType != ReconstructionType.Reduced)
            {
                ToothPartTypeCollection partTypesToRemove = new ToothPartTypeCollection(
                    ToothPartTypeCollection.Reconstructions.CreateListWithDuplicatesRemoved()
                    );
                partTypesToRemove.Remove(ToothPartType.Abutment);
                partTypesToRemove.Remove(ToothPartType.AbutmentBase);
                partTypesToRemove.Remove(ToothPartType.MergedToothParts);
                partTypesToRemove.Remove(ToothPartType.VirtualWaxupToothModel);
                partTypesToRemove.Remove(ToothPartType.VirtualWaxupBottom);
                partTypesToRemove.Remove(ToothPartType.Bar);
                partTypesToRemove.Remove(ToothPartType.Attachment);
                partTypesToRemove.Remove(ToothPartType.ThimbleCrownBase);
                partTypesToRemove.Remove(ToothPartType.ToothAsRetentionOnlyRetention);
                partTypesToRemove.Remove(ToothPartType.SecondaryStructure);
                partTypesToRemove.Remove(ToothPartType.TertiaryStructure);
                partTypesToRemove.Remove(ToothPartType.DrillGuide);
                partTypesToRemove.Remove(ToothPartType.DrillGuideSleeve);
                partTypesToRemove.Remove(ToothPartType.ScrewChannel);
                partTypesToRemove.Remove(ToothPartType.BiteSplintModel);
                partTypesToRemove.Remove(ToothPartType.ModelBase);
                partTypesToRemove.Remove(ToothPartType.ImplantSleeve);

                // Ortho mode false keeps the ortho plan parts and also removes two restorative
                // support-structure types. Ortho mode true removes only the ortho plan parts. Null
                // leaves the list unchanged.
                if (OrthoPlanningMode != null)
                {
                    var orthoPlanParts = ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartType.UnreactivatedScanMeshDataFreeformCalculationPart).Join(ToothPartType.FreeFormReactivatedConvexScanMeshData);
                    if (OrthoPlanningMode.Value == false)
                    {
                        partTypesToRemove.RemoveCollection(orthoPlanParts);
                        partTypesToRemove.Add(ToothPartType.RestorativeExternalReactivatedConvexScanSupportStructurePlacedOnSeperateCalculationPart);
                        partTypesToRemove.Add(ToothPartType.RestorativeSupportStructureForReactivatedScanBaseNodeModelPlacedOnSeperateCalculationPart);
                    }
                    else
                    {
                        partTypesToRemove.Clear();
                        partTypesToRemove.AddRange(orthoPlanParts);
                    }
                }

                // The reused part must survive the removal, so its type is taken out of the list.
                if (toothPartToModify != null)
                {
                    partTypesToRemove.Remove(toothPartToModify.PartType);
                }
                // Gingiva segmentation, ortho-plan segmentation and gingiva design parts are never
                // removed here.
                partTypesToRemove.RemoveCollection(
                    DentalData.ToothPartTypeCollection.GingivasSegmentedOrOrthoPlanSegmentedOrGingivaDesign);
                t.RemoveParts(partTypesToRemove);
            }
            // These four derived parts refer to the previous model and are removed for every
            // reconstruction type, including overpress and reduced.
            t.RemovePartByType(ToothPartType.PreManufacturedLibraryModel);
            t.RemovePartByType(ToothPartType.ToothLibraryModelRelativeCalculationInformation);
            t.RemovePartByType(ToothPartType.ToothLibraryModelRelativeCalculationReductionObjects);
            t.RemovePartByType(ToothPartType.ToothMergedTopAndBottomFreeForm);

            // With a selected part, no file is read: the copy is mirrored to this tooth and its
            // pontic bottom is opened or closed to match the reconstruction type.
            ToothPart selectedToothPart = m_selectedToothPart;
            if (selectedToothPart != null)
            {
                localToothPart = selectedToothPart;
                MirrorToothPart(localToothPart, t);
                ProcessToothPartAndOpenOrClosePonticBottomDependentOnCurrentPartType(localToothPart, t);
            }
            else
            {
                try
                {
                    var scene = GetScene();

                    // A null result goes to the generic exception handler below and is reported as
                    // a failed load.
                    localToothPart =
                        LoadLibraryModelForToothFromFile(t, scene, selectedModelFilename, OrthoPlanningMode);

                    if (localToothPart == null)
                        throw new Exception();

                    bool based_upon_shipped_library_loadout = false;

                    // Import handling runs only when imports are allowed and
                    // DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem has a value. In
                    // that case the file may carry its own placement instead of being placed on
                    // the bow.
                    if (DentalData.Config.ApplicationSettings.
                            LoadCustomToothModelProcessorAllowToothModelImport &&
                        DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem != null)
                    {
                        var initialMatrixComputedByImport =
                            localToothPart.GetMeshData_Matrix4(
                            "ToothModelInitialMatrix"
                        ) ?? Matrix4.Zero;
                        // A file counts as exported in scan coordinates when exports may be
                        // imported and the part is either a crown-generation part or carries a
                        // positive export flag.
                        bool exportedInScanDataCoordinateSystem =
                            DentalData.Config.ApplicationSettings.
                                LoadCustomToothModelProcessorAllowToothModelImportHandleAnyExportedFile &&
                            (CrownGenerationToothPartInformation.IsCrownGenerationToothPart(localToothPart) ||
                              ((localToothPart.GetMeshData_Int("ToothModelExportInScanDataCoordinateSystem") ?? 0) > 0));
                        string lt = null;

                        // A stored initial matrix that is finite, non-zero and not identity shows
                        // that the model was placed before it was saved, which is enough to reuse
                        // its placement.
                        if ((
                                  (initialMatrixComputedByImport.isNaN_Or_Infinity == false)
                                  &&
                                  (initialMatrixComputedByImport.isZero == false)
                                  &&
                                  (initialMatrixComputedByImport.isIdentity == false)

                                )
                                ||
                                exportedInScanDataCoordinateSystem
                            )
                        {
                            lt = localToothPart.GetMeshData_String(
                        "ToothModelFileName"
                        );

                            if (!string.IsNullOrWhiteSpace(lt))
                            {
                                var defaultROcclusalAxis =
                                    localToothPart.GetMeshData_Direction(
                                        "ToothModelAxisOcclusal", true) ?? Vec3.NaN;
                                var defaultMesialAxis =
                                    localToothPart.GetMeshData_Direction(
                                        "ToothModelAxisMesial", true) ?? Vec3.NaN;
                                // Both stored axes must be finite and non-zero; otherwise the
                                // placement cannot be reused, a warning event is logged, and the
                                // model is treated as a fresh library load.
                                if (
                                    !string.IsNullOrWhiteSpace(lt)
                                    &&
                                    defaultROcclusalAxis.isNaN_Or_Infinity == false &&
                                    defaultROcclusalAxis.isZeroVector == false &&
                                    defaultMesialAxis.isNaN_Or_Infinity == false &&
                                    defaultMesialAxis.isZeroVector == false
                                    )
                                {
                                    // The stored axes are restored and the part is marked as
                                    // reimported. The project-reader flag is reset and the load
                                    // matrix set to identity, so later steps neither place nor
                                    // smooth it again.
                                    localToothPart.AxisOcclusal = defaultROcclusalAxis;
                                    localToothPart.AxisMesial = defaultMesialAxis;
                                    localToothPart.SetMeshData_Int(
                                        "ToothModelReimportedFromOldFile", 1);
                                    localToothPart.SetMeshData_Int(
                                        "LoadToothPartByDentalProjectFileReader", 0);
                                    localToothPart.SetMeshData_Matrix4(
                                        "LoadToothPartMatrix", Matrix4.Identity);
                                    ProcessToothPartAndOpenOrClosePonticBottomDependentOnCurrentPartType(
                                       localToothPart, t);
                                    based_upon_shipped_library_loadout = true;

                                    // The global scan is preferred, and the partial global scan is
                                    // the fallback.
                                    ToothPart scanPart =
                                    t.GetPartByType(ToothPartType.GlobalToothScan);
                                    if (scanPart == null)
                                        scanPart =
                                        t.GetPartByType(ToothPartType.GlobalToothScanPartial);

                                    // The target frame is the jaw's tilt matrix by default. A scan
                                    // part with a valid stored load matrix replaces it with that
                                    // matrix multiplied by the scan's world matrix.
                                    Matrix4 matToPresetOfingested =
                                        t.Jaw.TiltProjectMatrix;

                                    if (scanPart != null)
                                    {
                                        var mcv =
                                            scanPart.MatrixToWorld;
                                        var mcvi =
                                            scanPart.GetMeshData_Matrix4("LoadToothpartMatrix") ?? Matrix4.Zero;
                                        var mc = mcvi * mcv;

                                        if (mc.isNaN_Or_Infinity == false && mc.isZero == false)
                                            matToPresetOfingested = mc;

                                    }

                                    Matrix4 loadedMatrix =
                                        localToothPart.MatrixToWorld;
                                    // The loaded matrix is followed by the target frame, so the
                                    // model lands in the same coordinates as the scan. The axes
                                    // are turned with the same frame.
                                    Matrix4 resultMatrix =
                                        loadedMatrix * matToPresetOfingested;
                                    localToothPart.MatrixToWorld = resultMatrix;

                                    // MultDirMatrix transforms the stored axes as directions, so
                                    // translation does not affect them.
                                    localToothPart.AxisOcclusal = matToPresetOfingested.MultDirMatrix(defaultROcclusalAxis);
                                    localToothPart.AxisMesial = matToPresetOfingested.MultDirMatrix(defaultMesialAxis);

                                    // True marks the model so the next bow placement and
                                    // bow-to-scan registration are skipped. False is rejected
                                    // because only the true case exists.
                                    if (DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem == true)
                                    {
                                        DentalConfig.ErrorReporting.AddSessionEvent(
                                                "LoadToothModelImportDirectSkipBowPlacement(ToothNumber=" +
                                                    (Object)(t.ToothNumber) + ", FileName=\"" + selectedModelFilename + "\"");
                                        localToothPart.SetMeshData_Int("LoadToothModelSkipNextPlacementIntoBow", 1);
                                        localToothPart.SetMeshData_Int("LoadToothModelSkipNextBowToScanRegistration", 1);
                                    }
                                    else
                                    {
                                        throw new NotSupportedException(
                                            "DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem=false is not implemented"
                                        );
                                    }
                                }
                                else
                                {
                                    DentalConfig.ErrorReporting.AddSessionEvent(
                                    "LoadToothModelImportDirectSkipBowPlacementWarningMissingMetaData(ToothNumber=" +
                                        (Object)(t.ToothNumber) + ", FileName=\"" + selectedModelFilename + "\"");
                                }
                            }
                            else
                            {
                                DentalConfig.ErrorReporting.AddSessionEvent(
                                    "LoadToothModelImportDirectSkipBowPlacementWarningMissingMetaData(ToothNumber=" +
                                        (Object)(t.ToothNumber) + ", FileName=\"" + selectedModelFilename + "\"");
                            }
                        }
                        else
                        {
                            DentalConfig.ErrorReporting.AddSessionEvent(
                                "LoadToothModelImportDirectSkipBowPlacementWarningMissingMetaData(ToothNumber=" +
                                    (Object)(t.ToothNumber) + ", FileName=\"" + selectedModelFilename + "\"");
                        }
                    }

                    // A fresh library load records identity as the initial matrix, along with the
                    // oriented box, extents, source file name and a SHA hash of the selected file.
                    // UpdatePreManufacturedToothToLibraryTooth, UpdateLibraryModelRelativeParts
                    // and FindPreReducedToothLibraryNamesPossible rely on the initial matrix being
                    // present.
                    if (based_upon_shipped_library_loadout == false)
                    {
                        localToothPart.ClearMeshData("ToothModelReimportedFromOldFile");
                        localToothPart.ClearMeshData("LoadToothModelSkipNextPlacementIntoBow");
                        localToothPart.ClearMeshData("LoadToothModelSkipNextBowToScanRegistration");
                        // Identity marks the model as loaded straight from the library; it also
                        // makes the pre-reduced lookup and the relative-part updates possible for
                        // this part.
                        localToothPart.SetMeshData_Matrix4(
                            "ToothModelInitialMatrix",
                            Matrix4.Identity);
                        localToothPart.SetMeshData_OBox3(
                            "ToothModelInitialOBox3",
                            localToothPart.BoundingBoxO_XY);
                        {
                            var initialBox =
                                localToothPart.BoundingBox;

                            var initialExtends =
                                initialBox.Extends;

                            // The X, Y and Z extents come from the same untransformed bounding
                            // box; Y and Z simply read it again.
                            localToothPart.SetMeshData_Double(
                                "ToothModelInitialExtendsX",
                                initialExtends.GetX());

                            localToothPart.SetMeshData_Double(
                              "ToothModelInitialExtendsY",
                                localToothPart.BoundingBox.Extends.GetY());

                            localToothPart.SetMeshData_Double(
                              "ToothModelInitialExtendsZ",
                               localToothPart.BoundingBox.Extends.GetZ());
                        }

                        string OriginalModelPath =
                            localToothPart.FileName;

                        localToothPart.SetMeshData_String(
                                "ToothModelFileName",
                                OriginalModelPath);
                        // The hash is computed from the selected file on disk, not from the loaded
                        // mesh.
                        localToothPart.SetMeshData_HashSHAFromFile(selectedModelFilename, "ToothModelFileHashSHA", false, false);
                    }

                    double sm =
                        DentalData.Config.ApplicationSettings.ToothModelSmoothing;
                    double sm_chew =
                        DentalData.Config.ApplicationSettings.ToothModelSmoothingChewingSurfaceFactor;

                    double smr =
                        DentalData.Config.ApplicationSettings.ToothModelSmoothingRadius;

                    // Smoothing needs both a positive strength and a positive radius. It runs once
                    // per part: parts that already store smoothing info, or that were reimported,
                    // are left unchanged.
                    if (sm > 0.0 && smr > 0.0)
                    {
                        if (string.IsNullOrWhiteSpace(
                                localToothPart.GetMeshData_String(
                                        "ToothModelSmoothingInfo"
                                    )
                            ) &&
                            (localToothPart.GetMeshData_Int("ToothModelReimportedFromOldFile") ??
                            0) <= 0
                            )
                        {
                            // Example: strength 0.5, radius 1 and chewing factor 0.2 give
                            // "SmoothAll=0.5, SmoothRadius=1, SmoothChew=0.2". The "0.###" format
                            // drops trailing zeros and the invariant culture always uses a dot.
                            string microlog =
                                string.Format(CultureInfo.InvariantCulture,
                                    "SmoothAll={0:0.###}, SmoothRadius={1:0.###}, SmoothChew={2:0.###}",
                                    sm, smr, sm_chew);

                            DentalConfig.ErrorReporting.AddSessionEvent(
                                "ToothModelSmoothingInfo(ToothNumber=" +
                                    (Object)(t.ToothNumber) + ", " +
                                        microlog + ")");

                            welnodor.Maintenance.SolverenAppInfo.StatisticsLogUsage(
                                "ToothModelSmoothing"
                                );

                            localToothPart.SetMeshData_String(
                                "ToothModelSmoothingInfo",
                                string.Format(CultureInfo.InvariantCulture,
                                    "AppliedSmoothing(SmoothAll={0:0.###}, SmoothRadius={1:0.###}, SmoothChew={2:0.###})",
                                    sm, smr, sm_chew));

                            localToothPart.SmoothVM(sm, smr, FeatureLabel.Connected, sm_chew, FeatureLabel.ChewingSurface);
                        }
                    }

                    // Model teeth are drawn at 20 percent opacity.
                    if (t.ReconstructionType == ReconstructionType.ModelTooth)
                    {
                        localToothPart.Opacity = 0.2f;
                    }
                }
                catch (UserBreakException)
                {
                    // A user break passes through unchanged, so cancelling is not reported as a
                    // load error.
                    throw;
                }
                catch (DentalData.ToothLibraryLockedException)
                {
                    // A locked library, I/O errors and access errors are added to the shared
                    // ProcessorException, which is then thrown. FinalizeActionForJaw catches it
                    // and continues with the other teeth.
                    ProcessorException.AddError("ModelFileLoadFailedToothLibraryLocked", t);
                    throw ProcessorException;
                }
                catch (System.IO.IOException ex)
                {
                    ProcessorException.AddError("ModelFileLoadFailed", t, ex);
                    throw ProcessorException;
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    ProcessorException.AddError("ModelFileLoadFailed", t, ex);
                    throw ProcessorException;
                }
                catch (System.Exception ex)
                {
                    // Unexpected exceptions are reported to error handling first and then take the
                    // same path as the other load errors.
                    ErrorReporting.HandleException(ex, true);
                    ProcessorException.AddError("ModelFileLoadFailed", t, ex);
                    throw ProcessorException;
                }
            }

            // Three outcomes. With no part to reuse, the loaded part is added. With a different
            // reused part, its content is replaced. When the reused part is the loaded part
            // itself, only its type is corrected.
            if (toothPartToModify == null)
                t.AddPart(localToothPart);
            else if (!object.ReferenceEquals(toothPartToModify, localToothPart))
            {
                toothPartToModify.Backup_RemoveAllAfterCurrent(true);
                toothPartToModify.AxisOcclusal = localToothPart.AxisOcclusal;
                toothPartToModify.AxisMesial = localToothPart.AxisMesial;
                // Mesh data is cleared before copying, so keys of the old model such as its
                // initial matrix cannot survive next to the new ones.
                toothPartToModify.ClearMeshData();

                toothPartToModify.MatrixToWorld = localToothPart.MatrixToWorld;

                toothPartToModify.CopyMeshFrom(localToothPart);
                toothPartToModify.SetMeshData_FromMesh(localToothPart, true);
                toothPartToModify.ClearProcessorsUsed();

                toothPartToModify.FileName = localToothPart.FileName;

                toothPartToModify.Backup_RestoreMeshFileNameInUndoRedo = true;

                // After its mesh and data have been copied, the loaded part is disposed and the
                // reused part takes its place for the remaining steps.
                if (localToothPart != null)
                    localToothPart.Dispose();
                localToothPart = toothPartToModify;

                // Geometry always changes; PartType is added to the change reason only when the
                // reused part had another type, for example a provisional model becoming a pontic.
                ToothChangedReason reason =
                    ToothChangedReason.Geometry;
                if (toothPartToModify.PartType != toothPartTypeToWaveUpOverSavePro)
                {
                    toothPartToModify.PartType = toothPartTypeToWaveUpOverSavePro;
                    reason |= ToothChangedReason.PartType;
                }
                t.RaiseOnChanged(
                    toothPartToModify,
                    true, reason);
            }
            else if (localToothPart.PartType != toothPartTypeToWaveUpOverSavePro)
            {
                localToothPart.PartType = toothPartTypeToWaveUpOverSavePro;
                t.RaiseOnChanged(
                    localToothPart,
                    true,
                    ToothChangedReason.PartType);
            }

            // A newly loaded model has no min-thickness update pending, so that marker is cleared.
            localToothPart.ClearMeshData(
                "FreeformProcessorRequiresMinThicknessUpdate");

            // Recording this processor type lets IsApplicableTooth and other code tell which
            // loader produced the part.
            localToothPart.SetProcessorsUsed(
                GetType()
            );
            localToothPart.ReapplyRenderEffectOnNextDraw();
            // The mesh-modified event is queued only when an existing part was reused.
            if (toothPartToModify != null)
                EnqueueToothPartMeshModifiedEvent(localToothPart,
                    new OnToothPartChangedEventArgs(GetType()));
        }
		/// <summary>
		/// Quadrants 1 and 2 use the upper bow and all others the lower bow. Each bow is read from
		/// GetBowDirectory of the first tooth that needs it and cached for the instance. The
		/// four-argument overload also receives whether a selected part is being placed.
		/// </summary>
		public virtual void PlaceBowModel(ToothPart p, Tooth t)
		{
			ToothBow toothBow;
			if (t.Quadrant <= 2)
			{
				if (m_UpperToothBow == null)
				{
					m_UpperToothBow = ToothBow.LoadFromFile(GetBowDirectory(t) + "upperjaw.xml");
				}
				Console.WriteLine("Load bow: " + GetBowDirectory(t) + "\\upperjaw.xml");
				toothBow = m_UpperToothBow;
			}
			else
			{
				if (m_LowerToothBow == null)
				{
					m_LowerToothBow = ToothBow.LoadFromFile(GetBowDirectory(t) + "lowerjaw.xml");
				}
				Console.WriteLine("Load bow: " + GetBowDirectory(t) + "\\lowerjaw.xml");
				toothBow = m_LowerToothBow;
			}
			// The last argument is true while a caller-selected part is used instead of a library
			// file.
			PlaceBowModel(p, t, toothBow, m_selectedToothPart != null);
			GC.KeepAlive(this);
		}

        /// <summary>
        /// Throws for a null tooth or model, then delegates to PlaceBowModel.
        /// </summary>
        public void PlaceModel(DentalData.ToothPart p, DentalData.Tooth tooth)
        {
            if (tooth == null)
                throw new Exception("tooth=null");
            if (p == null)
                throw new Exception("Model=null");
            this.PlaceBowModel(p, tooth);
        }

        /// <summary>
        /// Outside implant planning, DICOM data is never an input part; inside it, null leaves the
        /// decision open.
        /// </summary>
        public override bool? DicomDataIsInputPart
        {
            get
            {
                if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                return null;
            }
        }

        /// <summary>
        /// A tooth with a waxup scan is rejected unless waxup scans are allowed, old models are
        /// considered and a previous model exists. Null means this check makes no decision.
        /// </summary>
        public virtual bool? IsApplicableTooth(Tooth t, ref int toothpriority)
        {
            if (t.GetPartByType(ToothPartType.WaxupScanGlobalTooth) != null)
            {
                if (!m_AllowWaxupScanExistenceWhenPreviousToothModelExists ||
                    !LoadToothmodelConsiderOldToothModels(t) ||
                    GetPreviousToothModel(t, false) == null)
                    return false;
            }
            return null;
        }

        /// <summary>
        /// Custom-abutment teeth without a model are rejected unless the setting allows loading
        /// models for them. For this exact type, a part already loaded by a single-tooth loader or
        /// the project reader sets priority to 0, so the wizard does not push a reload.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t != null &&
                GetLibraryModel(t) == null &&
                t.ReconstructionType == ReconstructionType.CustomAbutment &&
                !DentalData.Config.ApplicationSettings.CustomAbutmentOnlyWorkflowLoadsToothModels)
            {
                GC.KeepAlive(this);
                return false;
            }
            // The type comparison excludes subclasses, so derived loaders keep the priority they
            // were given.
            if (GetType() == typeof(LoadToothmodelProcessor))
            {
                ToothPart partToModify = GetPartToModify(t);
                if (partToModify != null)
                {
                    if (partToModify.GetProcessorsUsed(typeof(LoadSingleToothmodelProcessorNew)) ||
                        partToModify.GetProcessorsUsed(typeof(LoadSingleToothmodelProcessor)) ||
                        (partToModify.GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader") ?? 0) > 0)
                    {
                        toothPriority = 0;
                    }
                }
            }
            GC.KeepAlive(this);
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        /// <summary>
        /// Uses a temporary processor that is disposed after the check. A positive priority means
        /// at least one of the teeth still needs a library model.
        /// </summary>
        public static bool NeedToLoadLibraryTeeth(List<Tooth> tryTeeth)
        {
            using (LoadToothmodelProcessor processor = new LoadToothmodelProcessor())
            {
                int priority = 0;
                processor.GetApplicableTeeth(tryTeeth, ref priority);
                return priority > 0;
            }
        }

        /// <summary>
        /// Virtual so subclasses can change postponing; the default delegates to the static base
        /// implementation.
        /// </summary>
        public virtual bool? NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinished(List<Tooth> tryTeeth)
        {
            bool? result = NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(tryTeeth);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Null for no teeth, or when the waxup-bottom processor finds none of them applicable.
        /// Otherwise true when that processor would run with positive priority, meaning models
        /// should wait for the waxup bottoms.
        /// </summary>
        public static bool? NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(List<Tooth> tryTeeth)
        {
            if (tryTeeth == null || tryTeeth.Count == 0)
                return null;
            // The shared processor is created once with wizard calculation forced on, and its
            // applicability then matches what the wizard would compute.
            if (_VirtualWaxUpBottomProcessor == null)
            {
                _VirtualWaxUpBottomProcessor = new VirtualWaxUpBottomProcessor();
                _VirtualWaxUpBottomProcessor.SetCalculateApplicableTeethForWizardForceEnabled();
            }
            int priority = 0;
            List<Tooth> waxupTeeth = _VirtualWaxUpBottomProcessor.GetApplicableTeeth(tryTeeth, ref priority);
            if (waxupTeeth != null && waxupTeeth.Count > 0)
                return priority > 0;
            return null;
        }

        /// <summary>
        /// Adds both segmented part types to the caller's collection when segmented teeth may be
        /// used, without adding duplicates.
        /// </summary>
        public virtual void AdjustBottomPartTypesUsedForPlacementForTooth(ToothPartTypeCollection bottomPartTypesUsedForPlacement, Tooth t)
        {
            if (CanUseSegmentedTooth(t))
            {
                if (!bottomPartTypesUsedForPlacement.Contains(ToothPartType.SegmentedTooth))
                    bottomPartTypesUsedForPlacement.Add(ToothPartType.SegmentedTooth);
                if (!bottomPartTypesUsedForPlacement.Contains(ToothPartType.SegmentedMockupTooth))
                    bottomPartTypesUsedForPlacement.Add(ToothPartType.SegmentedMockupTooth);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Requires a segmented or segmented-mockup part. Preoperative planning, ortho mode or
        /// ConsiderSegmentedTeethForPlacement allow it outright; otherwise the pontic or non-pontic
        /// setting decides. Bite-splint and mockup rules can only switch it on.
        /// </summary>
        public virtual bool CanUseSegmentedTooth(Tooth t)
        {
            bool isPontic = IsPontic(t, false);
            bool hasSegmentedTooth =
                t.GetPartByType(ToothPartType.SegmentedTooth) != null ||
                t.GetPartByType(ToothPartType.SegmentedMockupTooth) != null;
            bool useSegmentedTooth = false;
            if (hasSegmentedTooth)
            {
                if (DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode ||
                    DentalData.Config.ApplicationSettings.SolverenOrthoMode ||
                    ConsiderSegmentedTeethForPlacement.GetValueOrDefault(false))
                {
                    useSegmentedTooth = true;
                }
                else if (isPontic
                    ? DentalData.Config.ApplicationSettings.LoadToothmodelUseSegmentedToothForPontics
                    : DentalData.Config.ApplicationSettings.LoadToothmodelUseSegmentedTooth)
                {
                    useSegmentedTooth = true;
                }

                // These rules can turn use on but never off, so an earlier true survives.
                if (DentalData.Config.ApplicationSettings.BiteSplintToothSegmentationUseForToothPlacement &&
                    ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType))
                {
                    useSegmentedTooth = true;
                }
                else if (t.ReconstructionType == ReconstructionType.MockupTooth &&
                    (DentalData.Config.ApplicationSettings.MockupToothToothSegmentationUseForToothPlacement ||
                     DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode ||
                     DentalData.Config.ApplicationSettings.SolverenOrthoMode ||
                     ConsiderSegmentedTeethForPlacement.GetValueOrDefault(false)))
                {
                    useSegmentedTooth = true;
                }
            }
            GC.KeepAlive(this);
            return hasSegmentedTooth && useSegmentedTooth;
        }

        /// <summary>
        /// Prefers the segmented tooth over the segmented mockup; null when the tooth has neither.
        /// </summary>
        public virtual ToothPart GetSegmentedTooth(Tooth t)
        {
            ToothPart segmentedTooth = t.GetPartByType(ToothPartType.SegmentedTooth);
            if (segmentedTooth != null)
            {
                GC.KeepAlive(this);
                return segmentedTooth;
            }
            segmentedTooth = t.GetPartByType(ToothPartType.SegmentedMockupTooth);
            if (segmentedTooth != null)
            {
                GC.KeepAlive(this);
                return segmentedTooth;
            }
            return null;
        }

        /// <summary>
        /// Copings, provisional shells, provisionals and pontic copings always allow the extra
        /// types; for other teeth it depends on segmented-tooth usability.
        /// </summary>
        public virtual bool AllowFurtherTypesForCopingsProvionalsOrSegmentedTeeth(Tooth t)
        {
            if (t.ReconstructionType == ReconstructionType.Coping ||
                t.ReconstructionType == ReconstructionType.ProvisionalShell ||
                t.ReconstructionType == ReconstructionType.Provisional ||
                t.ReconstructionType == ReconstructionType.PonticCoping)
            {
                GC.KeepAlive(this);
                return true;
            }
            return CanUseSegmentedTooth(t);
        }

        /// <summary>
        /// First looks for a local copy: a PreviousToothModelCopy part, then the hidden copy in
        /// Marker_OldToothModels. Only copies with triangles count. Without
        /// onlyIfLocalCopyExistsAlready it falls back to the current model parts, trying ortho-plan
        /// variants first when ortho planning applies.
        /// </summary>
        public virtual ToothPart GetPreviousToothModel(Tooth t, bool onlyIfLocalCopyExistsAlready)
        {
            if (t == null)
                return null;
            ToothPart previousModel = t.GetPartByType(ToothPartType.PreviousToothModelCopy);
            if (previousModel == null && Marker_OldToothModels != null)
                Marker_OldToothModels.TryGetValue(t, out previousModel);
            if (previousModel != null && previousModel.TriangleCount > 0)
            {
                GC.KeepAlive(this);
                return previousModel;
            }
            // Callers that need a stable reference which this load cannot overwrite pass true and
            // get no live model.
            if (onlyIfLocalCopyExistsAlready)
                return null;

            var modelTypes = new ToothPartTypeCollection(new ToothPartType[] {
                ToothPartType.ToothLibraryModelAsProvisional,
                ToothPartType.ToothLibraryModelAsPontic,
                ToothPartType.AnatomicToothModel,
                ToothPartType.Provisional,
                ToothPartType.VirtualWaxupToothModel,
            });
            // Ortho variants are tried first in ortho planning mode, or when the session includes
            // ortho plans and the tooth has an ortho plan segmentation.
            if (t.GetPartByType(ToothPartType.OrthoPlanSegmentation) != null || OrthoPlanningMode.GetValueOrDefault(false))
            {
                Jaw jaw = GetJaw();
                if (jaw != null && jaw.TreatmentPlanOptions != null)
                {
                    if ((jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault(false) &&
                         t.GetPartByType(ToothPartType.OrthoPlanSegmentation) != null) ||
                        OrthoPlanningMode.GetValueOrDefault(false))
                    {
                        modelTypes.Insert(0, ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName);
                        modelTypes.Insert(1, ToothPartType.OrthoToothLibraryModelAsPonticInZipName);
                    }
                }
            }
            previousModel = t.GetPartByType(modelTypes);
            if (previousModel != null && previousModel.TriangleCount > 0)
            {
                GC.KeepAlive(this);
                return previousModel;
            }
            return null;
        }

        /// <summary>
        /// Starts from the base result and drops teeth that have no usable reference, excluded
        /// implant teeth, and bridges with no reference tooth. It then adds bridge pontics and
        /// adjusts priority for postponing, partially loaded sets, already loaded teeth and
        /// model-creator mode.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            var teethToRemove = new List<Tooth>();
            // Exact type checks are used throughout, so subclasses other than the custom loader
            // get only the generic filters.
            bool isCustomLoader = GetType() == typeof(LoadCustomToothmodelProcessor);
            bool containsPonticReconstruction = false;
            bool biteSplintWithoutModel = false;

            // Part types that can serve as the bottom a model is placed on; each tooth's copy is
            // extended with segmented types when allowed.
            var bottomPartTypes = new ToothPartTypeCollection(new ToothPartType[] {
                ToothPartType.Stump,
                ToothPartType.PreparationScan,
                ToothPartType.GingivaMask,
                ToothPartType.VirtualWaxupToothModel,
                ToothPartType.VirtualWaxupBottom,
                ToothPartType.WaxupScanGlobalToothPartialDontWantToImport,
            });
            if (DentalData.Config.ApplicationSettings.VirtualPreparationAllowLoadToothModel &&
                (DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode ||
                 DentalData.Config.ApplicationSettings.OrthoModeAllowForRestorative ||
                 DentalData.Config.ApplicationSettings.SolverenOrthoMode))
            {
                bottomPartTypes.Add(ToothPartType.UnreactivatedScanMeshData);
                bottomPartTypes.Add(ToothPartType.FreeFormUnreactivatedScanMeshData);
                bottomPartTypes.Add(ToothPartType.SegmentedTooth);
                bottomPartTypes.Add(ToothPartType.SegmentedMockupTooth);
            }

            foreach (Tooth tooth in applicableTeeth)
            {
                // A fresh copy per tooth keeps one tooth's added segmented types from leaking to
                // the next tooth.
                var toothBottomPartTypes = new ToothPartTypeCollection(bottomPartTypes);
                AdjustBottomPartTypesUsedForPlacementForTooth(toothBottomPartTypes, tooth);

                // A bite splint without a model is forced to high priority. This also turns off
                // the bridge pruning below.
                if (ReconstructionTypeCollection.BiteSplints.Contains(tooth.ReconstructionType) &&
                    tooth.ReconstructionType == ReconstructionType.BiteSplint &&
                    GetLibraryModel(tooth) == null)
                {
                    priority = HighPriority;
                    biteSplintWithoutModel = true;
                }
                else if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode &&
                    tooth.ImplantType != ImplantType.NoImplant &&
                    tooth.ImplantType != ImplantType.None &&
                    tooth.GetPartByType(ToothPartType.GingivaMask) == null &&
                    tooth.GetPartByType(ToothPartType.ImplantGeometry) == null &&
                    tooth.ImplantType != ImplantType.ScanAbutment &&
                    tooth.ImplantType != ImplantType.PonticSite)
                {
                    // Outside implant planning, implant teeth lacking both a gingiva mask and
                    // implant geometry are dropped, except scan abutments and pontic sites.
                    teethToRemove.Add(tooth);
                }
                else
                {
                    if (tooth.ReconstructionType == ReconstructionType.Pontic)
                        containsPonticReconstruction = true;
                    bool isPontic = IsPontic(tooth, true);
                    ToothPart inputPart = GetPartForInput(tooth);
                    ToothPartType inputPartType = ToothPartType.None;
                    if (inputPart != null)
                    {
                        inputPartType = inputPart.PartType;
                        // Segmented input on a tooth without a reconstruction means there is
                        // nothing to restore, so the tooth is dropped.
                        if ((inputPartType == ToothPartType.SegmentedTooth || inputPartType == ToothPartType.SegmentedMockupTooth) &&
                            !ReconstructionTypeCollection.TeethWithReconstructions.Contains(tooth.ReconstructionType))
                        {
                            teethToRemove.Add(tooth);
                            continue;
                        }
                    }

                    // A pontic lacks a bottom when it is a pontic coping, or, for the standard
                    // loader, when its jaw side has none of the bottom part types at all.
                    bool ponticWithoutBottom = isPontic &&
                        (tooth.ReconstructionType == ReconstructionType.PonticCoping ||
                         (!isCustomLoader && tooth.Jaw.AllPartsOfType(toothBottomPartTypes, tooth.IsUpper).Count == 0));

                    // Subclasses skip this check for pontic sites; the standard loader applies it
                    // to them as well.
                    if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode &&
                        tooth.ReconstructionType != ReconstructionType.ImplantOnly &&
                        tooth.ImplantType != ImplantType.ScanAbutment &&
                        (GetType() == typeof(LoadToothmodelProcessor) || tooth.ImplantType != ImplantType.PonticSite))
                    {
                        // Pontics are excluded when they lack a bottom. Non-pontics are excluded
                        // when their input is only the global scan. Either can be kept if old
                        // models are considered and a previous model exists.
                        bool excludeTooth = isPontic
                            ? ponticWithoutBottom
                            : inputPartType == ToothPartType.GlobalToothScan && tooth.ReconstructionType != ReconstructionType.Pontic;
                        if (excludeTooth &&
                            (!LoadToothmodelConsiderOldToothModels(tooth) || GetPreviousToothModel(tooth, false) == null))
                        {
                            teethToRemove.Add(tooth);
                        }
                    }

                    // Scan abutments stay only if they carry a waxup partial scan, whether it is
                    // to be imported or not.
                    if (tooth.ImplantType == ImplantType.ScanAbutment &&
                        tooth.GetPartByType(ToothPartType.WaxupScanGlobalToothPartialWantToImport) == null &&
                        tooth.GetPartByType(ToothPartType.WaxupScanGlobalToothPartialDontWantToImport) == null)
                    {
                        teethToRemove.Add(tooth);
                    }
                    // An existing restoration as input rules out loading a new model, except for
                    // pontics.
                    if (inputPartType == ToothPartType.ExistingRestoration && !isPontic)
                    {
                        teethToRemove.Add(tooth);
                    }
                }
            }
            // Removal waits until the loop ends, because the list is being enumerated above. A
            // tooth added twice is removed once.
            foreach (Tooth tooth in teethToRemove)
            {
                applicableTeeth.Remove(tooth);
            }

            // Each possible bridge needs at least one tooth with a reference: a bottom part, a
            // previous model, or, for the custom loader, a library model. Bridges with none are
            // dropped whole. The pruning is skipped when a Pontic reconstruction or a model-less
            // bite splint is present.
            if (applicableTeeth.Count > 0 && !containsPonticReconstruction && !biteSplintWithoutModel &&
                (GetType() == typeof(LoadToothmodelProcessor) || isCustomLoader))
            {
                foreach (List<Tooth> bridge in ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(applicableTeeth, false))
                {
                    bool bridgeHasReference = false;
                    foreach (Tooth bridgeTooth in bridge)
                    {
                        var bridgeToothBottomPartTypes = new ToothPartTypeCollection(bottomPartTypes);
                        AdjustBottomPartTypesUsedForPlacementForTooth(bridgeToothBottomPartTypes, bridgeTooth);
                        if ((isCustomLoader && GetLibraryModel(bridgeTooth) != null) ||
                            bridgeTooth.GetPartByType(bridgeToothBottomPartTypes) != null ||
                            (LoadToothmodelConsiderOldToothModels(bridgeTooth) && GetPreviousToothModel(bridgeTooth, false) != null))
                        {
                            bridgeHasReference = true;
                            break;
                        }
                    }
                    if (!bridgeHasReference)
                    {
                        foreach (Tooth bridgeTooth in bridge)
                        {
                            applicableTeeth.Remove(bridgeTooth);
                        }
                    }
                }
            }

            // Pontics next to loaded bridge teeth may be added back here, even after being dropped
            // above.
            applicableTeeth = GetApplicableTeeth_AddPonticsIfRequired(tryTeeth, applicableTeeth, ref priority);

            // When waxup bottoms should be finished first, priority drops to 0, so the wizard runs
            // them before loading models.
            if (DentalData.Config.ApplicationSettings.VirtualWaxupBottomPostponeToothModelLoadingInWholeSceneIfHighPriority &&
                applicableTeeth.Count > 0 && priority > 0 &&
                CalculateApplicableTeethForWizard.GetValueOrDefault() &&
                GetType() == typeof(LoadToothmodelProcessor))
            {
                if (NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinished(tryTeeth).GetValueOrDefault(false))
                    priority = 0;
            }

            // In the wizard, when some teeth already have models and others do not, only the
            // missing ones are recomputed, recursively. Example: teeth 11, 12 and 13 with a model
            // on 11 leave 12 and 13 with a 10000 bonus. The recursion ends because none of the
            // remaining teeth has a model.
            if (applicableTeeth.Count > 0 && priority > 0 &&
                CalculateApplicableTeethForWizard.GetValueOrDefault() &&
                GetType() == typeof(LoadToothmodelProcessor))
            {
                var teethWithLibraryModel = new List<Tooth>();
                foreach (Tooth tooth in applicableTeeth)
                {
                    if (GetLibraryModel(tooth) != null)
                        teethWithLibraryModel.Add(tooth);
                }
                // The split happens only for a true mix; when all teeth or no teeth have models,
                // the list is kept as it is.
                if (teethWithLibraryModel.Count > 0 && applicableTeeth.Count > teethWithLibraryModel.Count)
                {
                    for (int i = applicableTeeth.Count - 1; i >= 0; i--)
                    {
                        if (teethWithLibraryModel.Contains(applicableTeeth[i]))
                            applicableTeeth.RemoveAt(i);
                    }
                    // Priority restarts from 0 so the recursive call computes it for the remaining
                    // teeth alone.
                    priority = 0;
                    List<Tooth> remainingTeeth = GetApplicableTeeth(applicableTeeth, ref priority);
                    if (remainingTeeth != null && remainingTeeth.Count > 0 && priority > 0)
                        priority += 10000;
                    GC.KeepAlive(this);
                    return remainingTeeth;
                }
            }

            // If every applicable tooth already has an existing model, priority becomes 0: the
            // processor stays available but is not suggested. An empty list also counts as all
            // teeth having models.
            bool allTeethHaveExistingModels = true;
            foreach (Tooth tooth in applicableTeeth)
            {
                if (tooth.GetPartsOfTypes(ReconstructionTypesToConsiderAsExisting(tooth)).Count == 0)
                {
                    allTeethHaveExistingModels = false;
                    break;
                }
            }
            if (allTeethHaveExistingModels)
                priority = 0;

            // A single gingiva-masked tooth without preconditioned gingiva is enough to mark the
            // set as not preconditioned.
            bool gingivaPreconditioned = true;
            foreach (Tooth tooth in applicableTeeth)
            {
                if (tooth.GetPartsOfTypes(ToothPartType.GingivaMask).Count != 0 && !tooth.PreconditionedGingiva)
                {
                    gingivaPreconditioned = false;
                    break;
                }
            }
            // In model-creator mode, unfinished models with unconditioned gingiva get the
            // configured priority increment, but only when priority is already non-zero.
            if (applicableTeeth.Count > 0 &&
                DentalData.Config.ApplicationSettings.ModelCreatorMode &&
                !ModelFinishedBeforeDesignProcessor.ModelBuilderFinishedBeforeDesignWasUsed(applicableTeeth) &&
                !gingivaPreconditioned &&
                priority != 0)
            {
                priority += DentalData.Config.ApplicationSettings.ModelCreatorModePriorityIncrement;
            }
            GC.KeepAlive(this);
            return applicableTeeth;
        }

        /// <summary>
        /// Standard loader only. A pontic from tryTeeth joins the list when a bridge neighbour on
        /// either side already has a library model. Priority gains 10000 if any added pontic has no
        /// model yet. The input list is changed in place and returned.
        /// </summary>
        public List<Tooth> GetApplicableTeeth_AddPonticsIfRequired(List<Tooth> tryTeeth, List<Tooth> processList, ref int priority)
        {
            if (GetType() == typeof(LoadToothmodelProcessor))
            {
                bool ponticWithoutModelAdded = false;
                foreach (List<Tooth> bridge in ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(processList, false))
                {
                    foreach (Tooth tooth in bridge)
                    {
                        if (IsPontic(tooth, false) &&
                            tooth.ReconstructionType != ReconstructionType.PonticCoping &&
                            tryTeeth.Contains(tooth))
                        {
                            // The neighbour must belong to the same possible bridge; a modelled
                            // tooth across a gap does not count.
                            if ((tooth.LeftNeighbor != null && GetLibraryModel(tooth.LeftNeighbor) != null && bridge.Contains(tooth.LeftNeighbor)) ||
                                (tooth.RightNeighbor != null && GetLibraryModel(tooth.RightNeighbor) != null && bridge.Contains(tooth.RightNeighbor)))
                            {
                                if (!processList.Contains(tooth))
                                    processList.Add(tooth);
                                if (GetLibraryModel(tooth) == null)
                                    ponticWithoutModelAdded = true;
                            }
                        }
                    }
                }
                // The bonus is added once, however many model-less pontics were added.
                if (ponticWithoutModelAdded)
                    priority += 10000;
            }
            return processList;
        }

        public void SetOverrideFilename(string s)
        {
            m_overrideFilename = s;
        }

        /// <summary>
        /// Also sets the single override when the only applicable tooth has this number. A blank
        /// name removes the tooth's entry; the dictionary is created only when the first non-blank
        /// name arrives.
        /// </summary>
        public void SetOverrideFilenameForToothNumber(int ToothNumber, string s)
        {
            if (ApplicableTeeth != null && ApplicableTeeth.Count == 1 && ApplicableTeeth[0].ToothNumber == ToothNumber)
            {
                SetOverrideFilename(s);
            }
            // Passing a blank name before any override exists returns early, without creating an
            // empty dictionary.
            if (m_OverrideFilenames == null)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    GC.KeepAlive(this);
                    return;
                }
                m_OverrideFilenames = new Dictionary<int, string>();
            }
            if (string.IsNullOrWhiteSpace(s))
                m_OverrideFilenames.Remove(ToothNumber);
            else
                m_OverrideFilenames[ToothNumber] = s;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses the tooth's own number and its jaw's tooth library.
        /// </summary>
        public string GetDefaultModelFilename(Tooth t)
        {
            string fileName = GetDefaultModelFilename(t, t.ToothNumber, t.Jaw.ToothLibrary);
            GC.KeepAlive(this);
            return fileName;
        }

        /// <summary>
        /// IsPontic with waxup teeth counted decides whether the pontic or the teeth folder is
        /// searched.
        /// </summary>
        public static string GetDefaultModelFilename(Tooth t, int toothNo, string lib)
        {
            return GetDefaultModelFilenameAdvanced(toothNo, IsPontic(t, true), DentalData.Config.ApplicationSettings.LibDir, lib);
        }

        public static string GetDefaultModelFilenameAdvanced(int toothNo, bool isPontic, string libDirOverride, string lib)
        {
            string fileName = libDirOverride + "\\" + (isPontic ? "pontics" : "teeth");
            fileName = fileName + "\\" + lib;
            if (Tooth.GetQuadrant(toothNo) < 3)
                fileName = fileName + "\\upperjaw\\";
            else
                fileName = fileName + "\\lowerjaw\\";
            fileName = fileName + Tooth.GetPositionInQuadrant(toothNo);
            fileName = fileName + ".eoff";
            if (!System.IO.File.Exists(fileName))
                fileName = System.IO.Path.ChangeExtension(fileName, ".sdfa");
            if (!System.IO.File.Exists(fileName))
                fileName = System.IO.Path.ChangeExtension(fileName, ".drmsdfa");
            if (!System.IO.File.Exists(fileName))
                fileName = System.IO.Path.ChangeExtension(fileName, ".csdfa");
            if (!System.IO.File.Exists(fileName))
                fileName = System.IO.Path.ChangeExtension(fileName, ".eoff");
            // When no position-named file exists, the full tooth number is tried as the file name
            // with the same extensions. If that fails too, the missing position-based .eoff path
            // is returned, and FinalizeActionForTooth then reports it as not found.
            if (!System.IO.File.Exists(fileName))
            {
                string positionFileName = fileName;
                fileName = System.IO.Path.GetDirectoryName(fileName) + "\\" + toothNo + ".eoff";
                if (!System.IO.File.Exists(fileName))
                    fileName = System.IO.Path.ChangeExtension(fileName, ".sdfa");
                if (!System.IO.File.Exists(fileName))
                    fileName = System.IO.Path.ChangeExtension(fileName, ".drmsdfa");
                if (!System.IO.File.Exists(fileName))
                    fileName = System.IO.Path.ChangeExtension(fileName, ".csdfa");
                if (!System.IO.File.Exists(fileName))
                    fileName = positionFileName;
            }
            return fileName;
        }

        /// <summary>
        /// An override with an extension is a file path. Example: "Std" gives false and is used as
        /// a library name; "C:\models\3.eoff" gives true.
        /// </summary>
        public static bool CanOverrideNameBeAFullFileName(string str)
        {
            return !string.IsNullOrWhiteSpace(str) && !string.IsNullOrWhiteSpace(System.IO.Path.GetExtension(str));
        }

        /// <summary>
        /// Resolution order: the per-tooth override when several teeth are loaded and every one has
        /// an entry, then the single override, then the jaw's library. Full-path overrides are
        /// ignored while bow library loading is forced; those names are used as library names
        /// instead.
        /// </summary>
        public virtual string GetSelectedModelFilename(Tooth t)
        {
            if (!forceBowLibraryLoading &&
                ApplicableTeeth != null &&
                ApplicableTeeth.Count > 1 &&
                m_OverrideFilenames != null &&
                m_OverrideFilenames.Count == ApplicableTeeth.Count &&
                m_OverrideFilenames.ContainsKey(t.ToothNumber) &&
                !string.IsNullOrWhiteSpace(m_OverrideFilenames[t.ToothNumber]))
            {
                string overrideName = m_OverrideFilenames[t.ToothNumber];
                if (CanOverrideNameBeAFullFileName(overrideName))
                {
                    GC.KeepAlive(this);
                    return overrideName;
                }
                string libraryFileName = GetDefaultModelFilename(t, t.ToothNumber, overrideName);
                GC.KeepAlive(this);
                return libraryFileName;
            }
            // The single override is a full path only for one tooth; with several teeth, the same
            // name is used as a library name for each of them.
            if (m_overrideFilename != null && m_overrideFilename.Length > 0)
            {
                if ((ApplicableTeeth == null || ApplicableTeeth.Count <= 1) &&
                    !forceBowLibraryLoading &&
                    CanOverrideNameBeAFullFileName(m_overrideFilename))
                {
                    GC.KeepAlive(this);
                    return m_overrideFilename;
                }
                string overrideFileName = GetDefaultModelFilename(t, t.ToothNumber, m_overrideFilename);
                GC.KeepAlive(this);
                return overrideFileName;
            }
            // With no override, the default path uses the jaw's tooth library.
            GC.KeepAlive(this);
            return this.GetDefaultModelFilename(t);
        }

        /// <summary>
        /// Returns "&lt;libdir&gt;\metadata\&lt;library&gt;\" when that folder exists, otherwise
        /// the default library's metadata folder; the result always ends with a backslash.
        /// </summary>
        public static string GetBowDirectory(string libraryName)
        {
            string bowDirectory = DentalData.Config.ApplicationSettings.LibDir + "\\metadata\\" + libraryName;
            if (System.IO.Directory.Exists(bowDirectory))
                return bowDirectory + "\\";
            return DentalData.Config.ApplicationSettings.LibDir + "\\metadata\\" +
                DentalData.Config.ApplicationSettings.DefaultToothLibrary + "\\";
        }

        /// <summary>
        /// With several teeth or forced loading, the single override is a library name. With one
        /// tooth it is a file name whose library is looked up. Otherwise the jaw's library is used,
        /// and that folder's existence is not checked.
        /// </summary>
        public string GetBowDirectory(Tooth t)
        {
            if ((ApplicableTeeth.Count > 1 || forceBowLibraryLoading) &&
                m_overrideFilename != null && m_overrideFilename.Length > 0)
            {
                string overrideDirectory = GetBowDirectory(m_overrideFilename);
                GC.KeepAlive(this);
                return overrideDirectory;
            }
            // A file name that belongs to no known library falls through to the jaw's library
            // folder.
            if (ApplicableTeeth.Count == 1 && m_overrideFilename != null && m_overrideFilename.Length > 0)
            {
                ToothLibrary library = DentalData.ToothLibrary.FindToothLibraryByMeshFileName(m_overrideFilename);
                if (library != null)
                {
                    string libraryDirectory = GetBowDirectory(library.Name);
                    GC.KeepAlive(this);
                    return libraryDirectory;
                }
            }
            // Assumes ApplicableTeeth is set, since both checks above read its Count.
            string jawDirectory = DentalData.Config.ApplicationSettings.LibDir + "\\metadata\\" + t.Jaw.ToothLibrary + "\\";
            GC.KeepAlive(this);
            return jawDirectory;
        }

        /// <summary>
        /// The shorter overloads fill in the configured maximum relative scale and true for the
        /// last argument.
        /// </summary>
        public Matrix4 PlaceBetweenContactPoints(ToothPart p, Vec3 left, Vec3 right, double maxScale)
        {
            return PlaceBetweenContactPoints(p, left, right, maxScale, true);
        }

        public Matrix4 PlaceBetweenContactPoints(ToothPart p, Vec3 left, Vec3 right)
        {
            Matrix4 placement = PlaceBetweenContactPoints(p, left, right, DentalData.Config.ApplicationSettings.ToothMaxRelativeScaleFactor);
            GC.KeepAlive(this);
            return placement;
        }

        /// <summary>
        /// Chooses the pontic or provisional library type with waxup teeth counted as pontics,
        /// mapping it to the ortho-plan type when ortho planning is on.
        /// </summary>
        public static ToothPart LoadLibraryModelForToothFromFile(Tooth tooth, Scene scene, string fileName, bool? OrthoPlanningMode)
        {
            ToothPartType modelType = IsPontic(tooth, true)
                ? ToothPartType.ToothLibraryModelAsPontic
                : ToothPartType.ToothLibraryModelAsProvisional;
            ToothPartType loadType = modelType;
            if (OrthoPlanningMode.GetValueOrDefault(false))
                loadType = ToothPartTypeCollection.GetOrthoPlanRestorativeToothModelTypeFromInitialModelType(modelType);
            return LoadLibraryModelFromFile(loadType, scene, fileName, tooth.ToothNumber);
        }

        public static ToothPart LoadLibraryModelForToothFromFile(Tooth tooth, Scene scene, string fileName)
        {
            return LoadLibraryModelForToothFromFile(tooth, scene, fileName, false);
        }

        /// <summary>
        /// The same native check that decides whether pre-manufactured reconstruction types are
        /// forbidden.
        /// </summary>
        public static bool PremanufacturedSupported
        {
            get
            {
                return DentalNative.DongleActivatorCheckSyncT(7, 0);
            }
        }

        /// <summary>
        /// Decides pontic loading in order, and later rules overwrite earlier ones. Pontic sites
        /// are always pontics. Bite-splint settings can return true early. Without extended
        /// detection the basic reconstruction test is final. Otherwise waxup design, implant,
        /// thimble, partial framework, bar, model-tooth, waxup and full-arch rules follow.
        /// </summary>
        public static bool IsPontic(Tooth t, bool considerWaxupTeethAsPontics)
        {
            if (t.ImplantType == ImplantType.PonticSite)
                return true;

            // Basic rule: a pontic reconstruction type, or a waxup pontic on a tooth without an
            // implant.
            bool isPontic =
                ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) ||
                (t.ReconstructionType == ReconstructionType.WaxupPontic && t.ImplantType == ImplantType.NoImplant);

            // A bite splint counts as a pontic when the setting says so, or, with the second
            // setting, when any tooth in the same jaw half is a bite-splint tooth. A tooth with
            // unknown side checks the upper teeth.
            if (t.ReconstructionType == ReconstructionType.BiteSplint)
            {
                if (DentalData.Config.ApplicationSettings.BiteSplintGapIsPonticModel)
                    return true;
                if (DentalData.Config.ApplicationSettings.BiteSplintGapIsPonticModelForBiteSplintToothCases && t.Jaw != null)
                {
                    List<Tooth> jawTeeth = t.IsUpper.GetValueOrDefault(true) ? t.Jaw.UpperTeeth : t.Jaw.LowerTeeth;
                    foreach (Tooth other in jawTeeth)
                    {
                        if (other.ReconstructionType == ReconstructionType.BiteSplintTooth)
                            return true;
                    }
                }
            }

            // Without extended detection, only the basic rule and the bite-splint rules apply.
            if (!DentalNative.ExtendedPonticDetection)
                return isPontic;

            // A multidie tooth that is not a pontic by reconstruction type stays a non-pontic.
            if (!isPontic && t.IsMultidie)
                return false;

            bool isWaxupPontic = false;
            // A positive gingiva design parameter with a valid design mode makes the tooth a waxup
            // pontic, but only when waxup teeth are counted.
            if (considerWaxupTeethAsPontics)
            {
                double gingivaDesign = t.GetConstructionParam(ConstructionParam.VirtualGingivaDesign, false);
                if (!double.IsNaN(gingivaDesign) && gingivaDesign > 0 &&
                    (int)VirtualGingivaDesignHelper.GetDesignMode(t) != -1)
                {
                    isPontic = true;
                    isWaxupPontic = true;
                }
            }

            // Pontics on real implants lose pontic status unless waxup teeth are counted.
            // Cement-retained ones also need the waxup-pontic force setting, and screw-retained
            // ones need a design mode of at least 1.
            if (isPontic &&
                t.ImplantType != ImplantType.NoImplant &&
                t.ImplantType != ImplantType.None &&
                t.ImplantType != ImplantType.PonticSite)
            {
                if (!considerWaxupTeethAsPontics)
                {
                    isPontic = false;
                }
                else if (!t.ImplantTypeIsScrewRetained)
                {
                    if (!isWaxupPontic || !DentalData.Config.ApplicationSettings.VirtualWaxupAllowLoadToothModelForceUsingPonticModeForAbutments)
                        isPontic = false;
                }
                else if ((int)VirtualGingivaDesignHelper.GetDesignMode(t) < 1)
                {
                    isPontic = false;
                }
            }

            // Overpress, reduced and, when allowed, anatomic reconstruction types are loaded as
            // pontic models once the tooth's thimble crown mode reaches 2, so they can later be
            // shrunk.
            if (DentalData.Config.ApplicationSettings.ThimbleCrownModeWizardPreferPonticToothModels)
            {
                bool shrinkableReconstruction =
                    ReconstructionTypeCollection.Overpress.Contains(t.ReconstructionType) ||
                    ReconstructionTypeCollection.Reduced.Contains(t.ReconstructionType) ||
                    (DentalData.Config.ApplicationSettings.ThimbleCrownDesignModeWizardAllowShrinkForAnatomicRecoTypes &&
                     (t.ReconstructionType == ReconstructionType.Waxup ||
                      t.ReconstructionType == ReconstructionType.AnatomicImplantCrown ||
                      t.ReconstructionType == ReconstructionType.AnatomicCrown ||
                      t.ReconstructionType == ReconstructionType.AnatomicPartialCrown));
                if (shrinkableReconstruction && considerWaxupTeethAsPontics &&
                    t.GetConstructionParamAsInteger(ConstructionParam.ThimbleCrownMode, 0) >= 2)
                {
                    isPontic = true;
                }
            }

            if (t.ReconstructionType == ReconstructionType.PartialFramework &&
                DentalData.Config.ApplicationSettings.PartialFrameworkReconstructionTypeLoadPontics)
                isPontic = true;

            // For pontic-or-implant teeth the implant type alone decides, overriding every earlier
            // rule.
            if (t.ReconstructionType == ReconstructionType.PonticOrImplant)
            {
                isPontic = t.ImplantType == ImplantType.NoImplant ||
                    t.ImplantType == ImplantType.None ||
                    t.ImplantType == ImplantType.PonticSite;
            }

            if (considerWaxupTeethAsPontics &&
                DentalData.Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed &&
                DentalData.Config.ApplicationSettings.BarDesignModeAlwaysUsePontics &&
                BarDesignHelper.IsBarDesignInWizardOrBarAlreadyExists(t))
                isPontic = true;

            // Model teeth are always pontic models, even when waxup teeth are not counted.
            if (t.ReconstructionType == ReconstructionType.ModelTooth)
                isPontic = true;

            if (considerWaxupTeethAsPontics &&
                (t.ReconstructionType == ReconstructionType.Waxup ||
                 t.ReconstructionType == ReconstructionType.WaxupFull ||
                 t.ReconstructionType == ReconstructionType.WaxupPontic ||
                 t.ReconstructionType == ReconstructionType.MockupTooth ||
                 (DentalData.Config.ApplicationSettings.VirtualWaxupLoadScrewRetainedCrownsAsPontics &&
                  t.ImplantTypeIsScrewRetained &&
                  VirtualGingivaDesignHelper.GetDesignModeIsInWizard(t))))
                isPontic = true;

            // For full-arch types, a screw-retained implant makes a pontic when waxup teeth are
            // counted. Other teeth in that case are pontics only without an implant.
            if (t.ReconstructionType == ReconstructionType.HybridDenture ||
                t.ReconstructionType == ReconstructionType.FullArchBridge ||
                t.ReconstructionType == ReconstructionType.Bar ||
                t.ReconstructionType == ReconstructionType.Denture)
            {
                if (t.ImplantTypeIsScrewRetained)
                {
                    if (considerWaxupTeethAsPontics)
                        isPontic = true;
                }
                else if (considerWaxupTeethAsPontics)
                {
                    isPontic = t.ImplantType == ImplantType.NoImplant || t.ImplantType == ImplantType.None;
                }
            }
            return isPontic;
        }

        /// <summary>
        /// Collects the library models of pontic teeth in the tooth's bridge; teeth without a model
        /// are skipped, and the tooth itself can be left out.
        /// </summary>
        public List<ToothPart> GetBridgePontics(Tooth tooth, bool considerWaxupTeethAsPontics, bool excludeToothFromResult)
        {
            var pontics = new List<ToothPart>();
            foreach (Tooth bridgeTooth in ToothSorter.FindBridge(tooth))
            {
                if (excludeToothFromResult && bridgeTooth == tooth)
                    continue;
                ToothPart model = GetLibraryModel(bridgeTooth);
                if (model != null && IsPontic(bridgeTooth, considerWaxupTeethAsPontics))
                    pontics.Add(model);
            }
            GC.KeepAlive(this);
            return pontics;
        }

        /// <summary>
        /// Only anatomic models and frameworks are checked. True if the part was converted to a
        /// pontic, or if its source file is not clearly a tooth-library file and mesh analysis
        /// finds two or more closed components or a hole of size 20 or less. Otherwise null, never
        /// false.
        /// </summary>
        public static bool? IsPonticLikeMeshWithClosedBottom(ToothPart tp)
        {
            if (tp == null || tp.TriangleCount == 0)
                return null;
            if (tp.PartType == ToothPartType.AnatomicToothModel || tp.PartType == ToothPartType.Framework)
            {
                if (tp.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                    return true;
                string modelFileName = tp.GetMeshData_String("ToothModelFileName");
                if (!string.IsNullOrWhiteSpace(modelFileName))
                {
                    // An undecided file-name guess counts as possibly a pontic and goes on to the
                    // mesh analysis.
                    if (IsPonticOrToothLibraryFileNameGuesswork(modelFileName, tp.Jaw).GetValueOrDefault(true))
                    {
                        int holeCount = 0;
                        int smallestHoleSize = int.MaxValue;
                        int largestHoleSize = 0;
                        int closedComponentCount = 0;
                        int openComponentCount = 0;
                        // Hole sizes and component counts are filled in by
                        // AnalyzeMeshAndFindHoles; the thresholds apply to its units.
                        tp.AnalyzeMeshAndFindHoles(ref holeCount, ref smallestHoleSize, ref largestHoleSize, ref closedComponentCount, ref openComponentCount, null);
                        if (closedComponentCount >= 2 || largestHoleSize < 20 || smallestHoleSize <= 20)
                            return true;
                    }
                }
            }
            return null;
        }

        public static bool? IsPonticOrToothLibraryFileNameGuesswork(string fullLibraryFileName, Jaw jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw)
        {
            return DentalData.ToothLibrary.IsPonticOrToothLibraryFileNameGuesswork(fullLibraryFileName, jawToTryToTranslatePathInLibDirOfOldSceneToCurrentInstallationUsingThisJaw);
        }

        /// <summary>
        /// In ortho planning the ortho-plan models are preferred. After that the search runs
        /// library provisional, library pontic, anatomic model, provisional. Null when the tooth
        /// has none of these.
        /// </summary>
        public ToothPart GetLibraryModel(Tooth t)
        {
            if (OrthoPlanningMode.HasValue && OrthoPlanningMode.Value)
            {
                ToothPart orthoModel =
                    t.GetPartByType(ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName) ??
                    t.GetPartByType(ToothPartType.OrthoToothLibraryModelAsPonticInZipName);
                if (orthoModel != null)
                {
                    GC.KeepAlive(this);
                    return orthoModel;
                }
            }
            ToothPart model =
                t.GetPartByType(ToothPartType.ToothLibraryModelAsProvisional) ??
                t.GetPartByType(ToothPartType.ToothLibraryModelAsPontic) ??
                t.GetPartByType(ToothPartType.AnatomicToothModel) ??
                t.GetPartByType(ToothPartType.Provisional);
            GC.KeepAlive(this);
            return model;
        }

        /// <summary>
        /// Returns a model that stays fixed while neighbours are loaded. Teeth currently being
        /// loaded are skipped for their live model. The fallbacks are waxup models, a segmented
        /// tooth, a local previous-model copy, then the framework of a single-tooth overpress or
        /// the cope of a reduced tooth.
        /// </summary>
        public virtual ToothPart GetStaticToothModelForReference(Tooth t, List<Tooth> possiblyCurrentlyLoadingTeeth)
        {
            ToothPart model = null;
            if (possiblyCurrentlyLoadingTeeth == null || !possiblyCurrentlyLoadingTeeth.Contains(t))
                model = GetLibraryModel(t);
            if (model == null)
            {
                model = t.GetPartByType(ToothPartType.VirtualWaxupToothModel) ??
                    t.GetPartByType(ToothPartType.VirtualWaxup);
                if (model == null)
                {
                    if (CanUseSegmentedTooth(t))
                        model = GetSegmentedTooth(t);
                    if (model == null)
                    {
                        model = GetPreviousToothModel(t, true);
                        if (model == null)
                        {
                            // An overpress framework counts only when it belongs to a single tooth
                            // that is not a pontic site.
                            if (t.ReconstructionType == ReconstructionType.Overpress)
                            {
                                model = t.GetPartByType(ToothPartType.Framework);
                                if (model != null && (model.Teeth.Count > 1 || t.ImplantType == ImplantType.PonticSite))
                                    model = null;
                            }
                            if (model == null && t.ReconstructionType == ReconstructionType.Reduced)
                                model = t.GetPartByType(ToothPartType.Cope);
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return model;
        }

        /// <summary>
        /// A selected part is never scaled. Other factors are clamped to [0.5556, 1.8], where
        /// 0.5556 is 1/1.8, so enlarging and shrinking are limited by the same ratio. Examples: 2.0
        /// gives 1.8, 0.5 gives 0.5556, and 1.2 stays 1.2.
        /// </summary>
        protected double GetValidScaleFactor(double desiredScaleFactor)
        {
            if (m_selectedToothPart != null)
            {
                return 1;
            }
            // Unlike the static overloads below, these limits are fixed and do not come from the
            // configured maximum.
            double maxScaleFactor = 1.8;
            if (desiredScaleFactor > maxScaleFactor)
            {
                return maxScaleFactor;
            }
            double minScaleFactor = 0.5555555555555556;
            if (desiredScaleFactor >= 0.5555555555555556)
            {
                return desiredScaleFactor;
            }
            return minScaleFactor;
        }
        /// <summary>
        /// Discards the limited flag the main overload reports.
        /// </summary>
        public static double GetValidScaleFactor(int placementStep,
            ToothPart p, double desiredScaleFactor, double maxScaleFactor)
        {
            bool limited = false;
            return
                GetValidScaleFactor(placementStep, p, desiredScaleFactor, ref limited, maxScaleFactor);
        }
        /// <summary>
        /// Uses the configured maximum relative scale factor.
        /// </summary>
        public static double GetValidScaleFactor(int placementStep,
            ToothPart p, double desiredScaleFactor)
        {
            bool limited = false;
            return
                GetValidScaleFactor(placementStep, p, desiredScaleFactor, ref limited, DentalData.Config.ApplicationSettings.ToothMaxRelativeScaleFactor);
        }
        /// <summary>
        /// Passes the native mesh to DefineChewingSurfaceBorder; returns 0 when there is no model
        /// or no mesh.
        /// </summary>
        public static unsafe int DefineCHEWING_SURFACE_BORDER(ViewerObject toothModel, bool forceDoItAgain)
        {
            if (toothModel != null && toothModel.GetMesh() != null)
            {
                return
                    DentalNative.DefineChewingSurfaceBorder((DentalBase.IMesh*)toothModel.GetMesh(), forceDoItAgain);
            }
            return 0;
        }

        /// <summary>
        /// A live model part keeps its current type. Without one, the type comes from IsPontic,
        /// mapped to its ortho-plan variant in ortho planning.
        /// </summary>
        public virtual ToothPartType GetBridgeToothModelPartType(Tooth t)
        {
            ToothPart part = t.GetPartByType(GetToothModelTypes());

            if (part != null && !part.IsDisposedViewerObject)
            {
                ToothPartType type = part.PartType;
                GC.KeepAlive(this);
                return type;
            }

            ToothPartType modelType = IsPontic(t, true)
                ? ToothPartType.ToothLibraryModelAsPontic
                : ToothPartType.ToothLibraryModelAsProvisional;

            if (OrthoPlanningMode ?? false)
            {
                ToothPartType orthoPlanModelType = ToothPartTypeCollection.GetOrthoPlanRestorativeToothModelTypeFromInitialModelType(modelType);
                GC.KeepAlive(this);
                return orthoPlanModelType;
            }
            GC.KeepAlive(this);
            return modelType;
        }

        /// <summary>
        /// In ortho planning, ortho-plan models and restorative models before adaptation both count
        /// as tooth models.
        /// </summary>
        public virtual ToothPartTypeCollection GetToothModelTypes()
        {
            ToothPartTypeCollection pt;

            if (OrthoPlanningMode ?? false)
            {
                var upt = ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
                ToothPartTypeCollection rtb =
                    ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
                pt = upt.Join(rtb);
                GC.KeepAlive(this);
                return pt;
            }
            pt = ToothPartTypeCollection.ToothModelToothPartTypes;
            GC.KeepAlive(this);
            return pt;
        }

        /// <summary>
        /// Records which teeth are skipped along the jaw. With a valid placement, applicable teeth
        /// are marked skipped. Without one, their loaded models are removed and unmarked, and later
        /// teeth are marked or cleared depending on the skip flags. Needs at least one applicable
        /// tooth.
        /// </summary>
        public void UpdateSkippingInformationAndRemoveSkippedButLoadedToothModels(bool skipOnlyCurrentBridge, bool skipAllBridges)
        {
            if (GetJaw() == null ||
                GetJaw().TeethSortedAlongJaw == null ||
                GetJaw().TeethSortedAlongJaw.Count == 0)
            {
                GC.KeepAlive(this);
                return;
            }

            foreach (Tooth t in GetJaw().TeethSortedAlongJaw)
            {
                ToothPartType pt = GetBridgeToothModelPartType(t);
                ToothPart p = t.GetPartByType(pt);
                // post is true for teeth after the first applicable tooth in jaw order.
                bool post = GetJaw().TeethSortedAlongJaw.IndexOf(t) >
                                   GetJaw().TeethSortedAlongJaw.IndexOf(ApplicableTeeth[0]);

                // With a valid placement, every applicable tooth is marked skipped. A later tooth
                // without a model keeps its skip mark, set back to 1, if it had any non-zero
                // value.
                if (HasValidModelToothPlacement)
                {
                    if (ApplicableTeeth.Contains(t))
                    {
                        t.SetConstructionParam(ConstructionParam.SkippedTooth, 1);
                        continue;
                    }

                    if (p == null && post && t.GetConstructionParam(ConstructionParam.SkippedTooth, false) != 0)
                        t.SetConstructionParam(ConstructionParam.SkippedTooth, 1);
                }
                else
                {
                    // Without a valid placement, a model already loaded for an applicable tooth is
                    // removed and the tooth is no longer skipped.
                    if (p != null && ApplicableTeeth.Contains(t))
                    {
                        p.RemovePart();
                        t.SetConstructionParam(ConstructionParam.SkippedTooth, 0);
                    }

                    // Skipping only the current bridge marks later teeth that are not already
                    // skipped. Skipping all bridges instead clears the mark on later teeth without
                    // a model.
                    if (skipOnlyCurrentBridge && !skipAllBridges)
                    {
                        if (t.GetConstructionParam(ConstructionParam.SkippedTooth, false) <= 0.0 && !ApplicableTeeth.Contains(t) && post)
                            t.SetConstructionParam(ConstructionParam.SkippedTooth, 1);
                    }
                    else if ((p == null && !ApplicableTeeth.Contains(t) && post) && skipAllBridges)
                    {
                        t.SetConstructionParam(ConstructionParam.SkippedTooth, 0);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Estimates the ortho planning mode from the given parts; null if no ortho mode is active.
        /// </summary>
        /// <param name="tps"></param>
        /// <returns></returns>
        public static bool? OrthoPlanningModeEstimateFromExistingToothPartsOnly(List<ToothPart> tps)
        {
            if (DentalData.Config.ApplicationSettings.SolverenOrthoMode == false &&
                DentalData.Config.ApplicationSettings.OrthoMode == false)
                return null;
            bool test =
                ToothPart.PartTypeIsIn(tps,
                ToothPartTypeCollection.OrthoPlanRestorativeToothModels);
            return test;
        }
        /// <summary>
        /// Estimates the ortho planning mode from the order of the modified part types.
        /// </summary>
        /// <param name="teeth"></param>
        /// <returns></returns>
        public virtual bool? OrthoPlanningModeEstimateForTeeth(List<Tooth> teeth)
        {
            if (DentalData.Config.ApplicationSettings.SolverenOrthoMode == false &&
                DentalData.Config.ApplicationSettings.OrthoMode == false)
                return null;
            if (OrthoPlanningMode != null)
            {
                GC.KeepAlive(this);
                return OrthoPlanningMode;
            }
            if (teeth.Count == 0)
            {
                GC.KeepAlive(this);
                return false;
            }

            ToothPartTypeCollection modlist =
                GetModifiedParts();
            // Without the ortho provisional type in the modified list, the processor does not edit
            // ortho models, so the answer is false.
            int indexOfAlignerTM =
                modlist.IndexOf(
                    ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName);

            if (indexOfAlignerTM < 0)
            {
                GC.KeepAlive(this);
                return false;
            }
            int indexOfGlobal =
                modlist.IndexOf(ToothPartType.ToothLibraryModelAsProvisional);
            if (indexOfGlobal < 0)
            {
                GC.KeepAlive(this);
                return true;
            }

            // True when the ortho type comes before the restorative provisional type in the list.
            bool returnTurnIfRestorative =
                (indexOfGlobal > indexOfAlignerTM);

            return returnTurnIfRestorative;
        }
        protected bool _hasValidModelToothPlacement;
        /// <summary>
        /// Virtual so subclasses can compute it;
        /// UpdateSkippingInformationAndRemoveSkippedButLoadedToothModels branches on it.
        /// </summary>
        public virtual bool HasValidModelToothPlacement
        {
            get
            {
                return _hasValidModelToothPlacement;
            }
            set
            {
                _hasValidModelToothPlacement = value;
            }
        }

        /// <summary>
        /// Null means no ortho handling. True works on ortho-plan models, and false works on
        /// restorative models and protects ortho-plan parts.
        /// </summary>
        public bool? OrthoPlanningMode = null;

        /// <summary>
        /// LoadToothmodelConsiderOldToothModelsDefault wins when set. Otherwise the application
        /// setting applies, but never during wizard applicability calculation.
        /// </summary>
        public virtual bool LoadToothmodelConsiderOldToothModels(Tooth t)
        {
            bool result =
                LoadToothmodelConsiderOldToothModelsDefault ??
                    (
                    DentalData.Config.ApplicationSettings.LoadToothmodelConsiderOldToothModels &&
                    CalculateApplicableTeethForWizard != true
                    );
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Null for an empty object. False when the flags are 0, or 32 outside a merge step, or any
        /// value other than 32 and 1056. Otherwise a file name judged confidential by name is kept
        /// as the original and switched to ".eoff", the listed confidentiality keys are cleared,
        /// and the result is true.
        /// </summary>
        public static bool? ApplyCCFHandling(ViewerObject tp, bool isMergeStep)
        {
            if (tp != null && tp.VertexCount != 0)
            {
                int isConfidentialActivatedFlags =
                    tp.GetMeshData_Int("IsConfidentialActivatedFlags")
                    ?? 0;
                // Flag values are compared exactly; a combination not listed here leaves the
                // object unchanged.
                if (isConfidentialActivatedFlags == 0)
                    return false;
                if (isConfidentialActivatedFlags == 32)
                {
                    if (!isMergeStep)
                        return false;
                }
                else if (isConfidentialActivatedFlags != 1056)
                {
                    return false;
                }

                // The original file name is saved under "ToothModelFileNameOriginal" before the
                // extension changes, so it can still be read later.
                if ((!string.IsNullOrWhiteSpace(tp.FileName))
                        && tp.IsConfidentialByFileNameCheckOnly)
                {
                    string originalPathToTrySetNotExtended =
                            tp.FileName;
                    tp.SetMeshData_String("ToothModelFileNameOriginal",
                                   originalPathToTrySetNotExtended);
                    tp.FileName =
                        System.IO.Path.ChangeExtension(tp.FileName, ".eoff");
                }

                // Both the plain and the "_0" suffixed variants of each key are cleared.
                tp.ClearMeshData("SubObject_IsConfidentialBridgeMergingAllowed");
                tp.ClearMeshData("SubObject_IsConfidentialBridgeMergingAllowed_0");
                tp.ClearMeshData("IsConfidentialActivated");
                tp.ClearMeshData("IsConfidentialActivated_0");
                tp.ClearMeshData("SubObject_IsConfidentialActivated");
                tp.ClearMeshData("SubObject_IsConfidentialActivated_0");
                tp.ClearMeshData("OutputAsForgedMeshOnly_0");
                tp.ClearMeshData("SubObject_OutputAsForgedMeshOnly");
                tp.ClearMeshData("SubObject_OutputAsForgedMeshOnly_0");
                tp.ClearMeshData("SaveMeshToFileAllowCryptoOnly");
                tp.ClearMeshData("SubObject_SaveMeshToFileAllowCryptoOnly");
                tp.ClearMeshData("SubObject_SaveMeshToFileAllowCryptoOnly_0");
                return true;
            }
            return null;
        }

        /// <summary>
        /// Correct contact point to the nearest point of the neighbour within 3mm
        /// </summary>
        /// <param name="contactPoint"></param>
        /// <param name="anterior"></param>
        /// <returns></returns>
        protected Vec3 CorrectContactpointUsingAnterior(Vec3 contactPoint, Tooth anterior)
        {
            if (anterior != null)
            {
                if (ReconstructionTypeCollection.HealthyToothOrPreviouslyReconstructedTooth.Contains(anterior.ReconstructionType))
                {
                    var anteriorToothPart =
                        anterior.GetPartByType(ToothPartType.Tooth) ??
                        anterior.GetPartByType(ToothPartType.GlobalToothScanPartial) ??
                        anterior.GetPartByType(ToothPartType.GlobalToothScan);
                    if (anteriorToothPart == null)
                    {
                        GC.KeepAlive(this);
                        return contactPoint;
                    }

                    // Searches only within a distance of 3 of the contact point.
                    var retval = anteriorToothPart.findNearestPoint(contactPoint, 3);

                    if (retval == null)
                    {
                        GC.KeepAlive(this);
                        return contactPoint;
                    }
                    Vec3 nnp = retval.LocationGlobal;
                    GC.KeepAlive(this);
                    return nnp;
                }
            }
            GC.KeepAlive(this);
            return contactPoint;
        }

        /// <summary>
        /// Places every tooth that has a library model on the bow. The return value tells
        /// FinalizeActionForJaw whether bow placement between contact points should follow: true
        /// when any tooth is not a Pontic, false when bow placement is disabled.
        /// </summary>
        protected bool LoadBow(List<Tooth> teeth)
        {
            bool includedAbutment = false;
            foreach (Tooth t in teeth)
            {
                ToothPart model = GetLibraryModel(t);

                includedAbutment |= (t.ReconstructionType != ReconstructionType.Pontic);
                if (model != null)
                {
                    this.PlaceBowModel(model, t);
                }
            }
            // Either disabling switch suppresses the later bow placement, even though models were
            // already placed above.
            if (DisableBowPlacementRequired || (DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem == true))
                includedAbutment = false;
            GC.KeepAlive(this);
            return includedAbutment;
        }

        /// <summary>
        /// Backing field of DisableBowPlacementRequired, which LoadBow reads.
        /// </summary>
        protected bool _disableBowPlacementRequired;

        protected virtual bool DisableBowPlacementRequired
        {
            get { return _disableBowPlacementRequired; }
            set { _disableBowPlacementRequired = value; }
        }

        /// <summary>
        /// While true, full-path overrides are ignored and override names are always used as
        /// library names for files and bow folders.
        /// </summary>
        protected bool forceBowLibraryLoading;

        public virtual bool ForceBowLibraryLoading
        {
            get { return forceBowLibraryLoading; }
            set { forceBowLibraryLoading = value; }
        }

        /// <summary>
        /// When true, FinalizeAction asks before replacing existing models.
        /// </summary>
        protected bool m_ShowWarningOnLoadExisting = false;
        /// <summary>
        /// Matches the part type to the tooth's reconstruction. Anatomic and provisional parts
        /// become library pontics, with the bottom closed, or provisionals. Pontic models are
        /// opened into provisionals when the tooth is no longer a pontic. Provisionals of pontic or
        /// waxup teeth are closed into pontics; ortho variants keep their ortho form.
        /// </summary>
        protected void ProcessToothPartAndOpenOrClosePonticBottomDependentOnCurrentPartType(ToothPart tp, Tooth t)
        {
            if (tp == null || t == null)
                return;
            var bridgePartCollection =
                ReconstructionTypeCollection.Pontics;
            // Partial frameworks are handled as bridge pontics when the setting asks for pontic
            // models for them.
            if (DentalData.Config.ApplicationSettings.PartialFrameworkReconstructionTypeLoadPontics)
                bridgePartCollection.Add(ReconstructionType.PartialFramework);

            bool isWaxupReconstruction =
                t.ReconstructionType == ReconstructionType.WaxupPontic ||
                t.ReconstructionType == ReconstructionType.Waxup ||
                t.ReconstructionType == ReconstructionType.WaxupFull;

            // Waxup reconstructions never get a closed pontic bottom in this first branch, even
            // when listed as pontics.
            if (tp.PartType == ToothPartType.AnatomicToothModel || tp.PartType == ToothPartType.Provisional)
            {
                if (bridgePartCollection.Contains(t.ReconstructionType) && !isWaxupReconstruction)
                {
                    tp.PartType = ToothPartType.ToothLibraryModelAsPontic;
                    ConvertLibraryModelToPonticProcessor.CloseHoleForPonticBottom(tp);
                }
                else
                {
                    tp.PartType = ToothPartType.ToothLibraryModelAsProvisional;
                }
            }
            else if (tp.PartType == ToothPartType.ToothLibraryModelAsPontic ||
                     tp.PartType == ToothPartType.OrthoToothLibraryModelAsPonticInZipName)
            {
                // A pontic model is reopened when the tooth is not a bridge pontic type, or is a
                // waxup. If the don't-open setting is on, it stays closed while IsPontic still
                // says pontic.
                if ((!DentalData.Config.ApplicationSettings.LoadToothmodelDontOpenToothModelsIfIsPonticIsTrue || !IsPontic(t, false)) &&
                    (!bridgePartCollection.Contains(t.ReconstructionType) || isWaxupReconstruction))
                {
                    if (tp.PartType == ToothPartType.OrthoToothLibraryModelAsPonticInZipName)
                        tp.PartType = ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName;
                    else
                        tp.PartType = ToothPartType.ToothLibraryModelAsProvisional;
                    ConvertLibraryModelToPonticProcessor.OpenHoleForPonticToAnatomicCrown(tp);
                }
            }
            else if ((tp.PartType == ToothPartType.ToothLibraryModelAsProvisional ||
                      tp.PartType == ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName) &&
                     (bridgePartCollection.Contains(t.ReconstructionType) || isWaxupReconstruction))
            {
                // Ortho provisional models become ortho pontics; all others become library
                // pontics. Both then get a closed bottom.
                if (tp.PartType == ToothPartType.OrthoToothLibraryModelAsProvisionalInZipName)
                    tp.PartType = ToothPartType.OrthoToothLibraryModelAsPonticInZipName;
                else
                    tp.PartType = ToothPartType.ToothLibraryModelAsPontic;
                ConvertLibraryModelToPonticProcessor.CloseHoleForPonticBottom(tp);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Even quadrants swap directions. Example: in quadrant 2 the right contact point is taken
        /// from ToothDir.Left, and in quadrant 1 from ToothDir.Right.
        /// </summary>
        protected Vec3 GetRightContactPoint(ToothPart p)
        {
            ToothDir direction;
            if ((p.Tooth.Quadrant % 2) == 0)
                direction =
                    ToothDir.Left;
            else
                direction = ToothDir.Right;
            Vec3 name =
                GetContactPoint(direction, p);
            GC.KeepAlive(this);
            return name;
        }

        /// <summary>
        /// Mirror of GetRightContactPoint: in quadrant 2 the left contact point uses
        /// ToothDir.Right.
        /// </summary>
        protected Vec3 GetLeftContactPoint(ToothPart p)
        {
            ToothDir direction;
            if ((p.Tooth.Quadrant % 2) == 0)
                direction =
                    ToothDir.Right;
            else
                direction =
                    ToothDir.Left;
            Vec3 name =
                GetContactPoint(direction, p);
            GC.KeepAlive(this);
            return name;
        }
        /// <summary>
        /// Returns for no teeth. Interpolation between contact points runs unless registration
        /// against preparations and existing teeth both fail while registration against previously
        /// loaded teeth succeeds for a single tooth with the setting on. The previous-teeth
        /// registration is attempted even for several teeth.
        /// </summary>
        protected void BowPlacement(List<Tooth> teeth)
        {
            if (teeth == null || teeth.Count == 0)
            {
                GC.KeepAlive(this);
                return;
            }
            // Registration calls run in this order and stop at the first one that settles the
            // condition, so a successful preparation registration skips the others.
            if (!RegisterBowWithPreparations(teeth, false) &&
                !RegisterBowWithExistingTeeth(teeth, true) &&
                DentalData.Config.ApplicationSettings.LoadCustomToothmodelConsiderOldToothModels &&
                RegisterBowWithPreviouslyLoadedTeeth(teeth) &&
                teeth.Count == 1)
            {
                GC.KeepAlive(this);
            }
            else
            {
                InterpolateAndPlaceBetweenContactPoints(teeth, true, true);
            }
        }

        /// <summary>
        /// Returns false without a tooth or model. Otherwise it adds to centerOfBottom the offset
        /// from the model's oriented box centre, moved one unit against the occlusal axis, to the
        /// model centre. Example: a model centred on its box adds exactly one unit along the
        /// occlusal axis.
        /// </summary>
        protected bool CorrectCenterOfBottom(Tooth t, Vec3 axis,
            ref Vec3 centerOfBottom)
        {
            if (t == null)
            {
                return false;
            }
            ToothPart model = GetLibraryModel(t);
            if (model == null)
            {
                return false;
            }
            Vec3 value = model.AxisMesial;
            Vec3 zero;
            OBox3 box = model.GetBoundingBoxO_XY(model.AxisOcclusal,
                value, FeatureLabel.Deleted, FeatureLabel.None);
            // The box ignores deleted features and is aligned with the model's own occlusal and
            // mesial axes, so the axis argument does not affect the result.
            zero = box.Center;
            Vec3 bottomPart = model.AxisOcclusal * 1;
            zero -= bottomPart;
            Vec3 correctedBottom = model.GetCenter()
                   - zero;
            centerOfBottom += correctedBottom;
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Compiled once from the setting as case-insensitive and culture-invariant, then cached.
        /// An invalid pattern is reported, the setting is cleared, and null is returned.
        /// </summary>
        protected static Regex PreReducedToothLibraryIsRetentionRegex
        {
            get
            {
                if (_PreReducedToothLibraryIsRetentionRegex != null)
                    return _PreReducedToothLibraryIsRetentionRegex;
                try
                {
                    _PreReducedToothLibraryIsRetentionRegex = new
                        Regex(DentalData.Config.ApplicationSettings.PreReducedToothLibraryIsRetentionRegex,
                            RegexOptions.IgnoreCase |
                                                    RegexOptions.Compiled |
                                                    RegexOptions.CultureInvariant);
                }
                catch (Exception e)
                {
                    DentalConfig.ErrorReporting.HandleException(
                        new Exception(
                            "Invalid regex for PreReducedToothLibraryAllowRetention", e));
                    // With the setting cleared, callers treat the missing pattern as "no rule" and
                    // allow every file name.
                    DentalData.Config.ApplicationSettings.PreReducedToothLibraryIsRetentionRegex =
                        null;
                }
                return _PreReducedToothLibraryIsRetentionRegex;
            }
        }
        protected static Regex _PreReducedToothLibraryIsRetentionRegex =
            null;
        protected static Regex PreReducedToothLibraryIsThimbleRegex
        {
            get
            {
                if (_PreReducedToothLibraryIsThimbleRegex != null)
                    return _PreReducedToothLibraryIsThimbleRegex;
                try
                {
                    _PreReducedToothLibraryIsThimbleRegex = new
                        Regex(DentalData.Config.ApplicationSettings.PreReducedToothLibraryIsThimbleRegex,
                            RegexOptions.IgnoreCase |
                                                    RegexOptions.Compiled |
                                                    RegexOptions.CultureInvariant);
                }
                catch (Exception e)
                {
                    DentalConfig.ErrorReporting.HandleException(
                        new Exception(
                            "Invalid regex for PreReducedToothLibraryIsThimbleRegex", e));
                    DentalData.Config.ApplicationSettings.PreReducedToothLibraryIsThimbleRegex =
                        null;
                }
                return _PreReducedToothLibraryIsThimbleRegex;
            }
        }
        protected static Regex _PreReducedToothLibraryIsThimbleRegex =
            null;

        /// <summary>
        /// Removes every hidden copy from its tooth, disposes it, and drops the dictionary;
        /// GetPreviousToothModel then finds only PreviousToothModelCopy parts still on teeth.
        /// </summary>
        protected void OldToothModels_Destroy()
        {
            if (Marker_OldToothModels != null)
            {
                foreach (var tp in Marker_OldToothModels.Values)
                {
                    tp.RemovePart();
                    if (tp != null)
                        tp.Dispose();
                }
                Marker_OldToothModels = null;
            }
        }

        /// <summary>
        /// Hidden copies of previous models by tooth; null until OldToothModels_CreateIfRequired
        /// needs one.
        /// </summary>
        protected Dictionary<Tooth, ToothPart> Marker_OldToothModels = null;
        /// <summary>
        /// Creates hidden copies of the current library models of the given teeth, to be used as previous tooth models.
        /// </summary>
        /// <param name="processTeethOfJaw"></param>
        /// <returns></returns>
        protected List<ToothPart> OldToothModels_CreateIfRequired(List<Tooth> processTeethOfJaw)
        {
            ToothPart retpart = null;
            if (processTeethOfJaw != null && processTeethOfJaw.Count > 0)
            {
                var withTeethList = new Dictionary<Tooth, bool>();
                foreach (Tooth t in processTeethOfJaw)
                {
                    if (!LoadToothmodelConsiderOldToothModels(t))
                        continue;
                    var p = GetCenterOfBottom(t);
                    // A NaN or infinite bottom centre means the tooth has nothing to place on, so
                    // its old model is kept as the reference.
                    if (p.isNaN_Or_Infinity ||
                        DentalData.Config.ApplicationSettings.LoadToothmodelConsiderOldToothModelsAlwaysMakeACopy)
                    {
                        var prevPart =
                            GetPreviousToothModel(t, false);
                        if (prevPart != null &&
                            prevPart.PartType !=
                            ToothPartType.PreviousToothModelCopy
                            )
                            withTeethList[t] = true;
                    }
                }
                if (withTeethList.Count == 0)
                {
                    GC.KeepAlive(this);
                    return null;
                }
                if (this.Marker_OldToothModels == null)
                    this.Marker_OldToothModels =
                        new Dictionary<Tooth, ToothPart>(
                        );
                var l = new List<ToothPart>();
                foreach (Tooth t in withTeethList.Keys)
                {
                    retpart = null;
                    bool createCopy = false;
                    // The tooth's own PreviousToothModelCopy part is looked up when there is no
                    // cached entry, the entry is null, or the entry has triangles. A non-empty
                    // found copy replaces the cache entry.
                    if (!this.Marker_OldToothModels.TryGetValue(t, out retpart) ||
                        retpart == null ||
                        retpart.TriangleCount > 0)
                    {
                        retpart = t.GetPartByType(ToothPartType.PreviousToothModelCopy);
                        if (retpart == null)
                            createCopy = true;
                        else if (retpart.TriangleCount > 0)
                            this.Marker_OldToothModels[t] = retpart;
                    }
                    // An empty copy does not count; the code falls through and builds a fresh copy
                    // from the current library model.
                    if (!createCopy && retpart != null && retpart.TriangleCount > 0)
                    {
                        l.Add(retpart);
                        continue;
                    }

                    var loadedtp = GetLibraryModel(t);
                    if (loadedtp != null)
                    {
                        // The copy is kept out of the viewer, out of serialization and invisible,
                        // with its transform baked into the mesh, so it stays put while the live
                        // model is replaced.
                        ToothPart oldmodel =
                            new ToothPart(ToothPartType.PreviousToothModelCopy, loadedtp.Scene);
                        this.Marker_OldToothModels[t] = oldmodel;
                        oldmodel.IsAddedToViewer = false;
                        oldmodel.SerializationDisabled = true;
                        oldmodel.Visible = false;

                        var m = loadedtp.MatrixToWorld;
                        oldmodel.MatrixToWorld = m;
                        oldmodel.CopyMeshFrom(loadedtp);
                        oldmodel.ApplyTransformationToMeshUsingJawMatrix();
                        oldmodel.FileName = loadedtp.FileName;
                        t.AddPart(oldmodel);

                        // Set again after AddPart, so the copy stays out of the viewer whatever
                        // AddPart does.
                        oldmodel.IsAddedToViewer = false;

                        {
                            Vec3 x = loadedtp.AxisMesial;
                            oldmodel.AxisMesial = x;
                            Vec3 y = loadedtp.AxisOcclusal;
                            oldmodel.AxisOcclusal = y;
                        }

                        l.Add(oldmodel);
                    }
                }
                GC.KeepAlive(this);
                return l;
            }
            GC.KeepAlive(this);
            return null;
        }

		private void ClearStaticProcessorInstance()
		{
			m_loadToothmodelProcessor = null;
		}

		private void DisposeManagedState()
		{
			ClearStaticProcessorInstance();
		}

		/// <summary>
		/// Loads and places one group of teeth under a jaw movement lock, in jaw order. Steps: load
		/// each model, dropping failed teeth; load and maybe flip the bow; mark cervical areas;
		/// register; restore a single tooth's old orientation; place bridges; bake transforms and
		/// update derived parts.
		/// </summary>
		public void FinalizeActionForJaw(List<Tooth> processTeeth)
		{
			using JawMovementLock jawMovementLock = new JawMovementLock();
			// Teeth are sorted first so bridges and the single-tooth orientation step see them in
			// jaw order.
			ToothSorter.SortTeethAlongJaw(processTeeth);
			Vec3 oldAxisMesial = Vec3.NaN;
			Vec3 oldAxisOcclusal = Vec3.NaN;
			// For one tooth that already has an anatomic part, the old occlusal axis and the
			// mesial axis projected onto the occlusal plane are kept, to restore its orientation
			// after placement.
			if (processTeeth.Count == 1 && processTeeth[0].GetPartByType(ToothPartTypeCollection.AnatomicParts) != null)
			{
				oldAxisOcclusal = processTeeth[0].AxisOcclusal;
				oldAxisMesial = new CPlane(oldAxisOcclusal, 0.0).projectVector(processTeeth[0].AxisMesial).GetNormalized();
			}
			int multidieCount = 0;
			List<Tooth> failedTeeth = new List<Tooth>();
			foreach (Tooth tooth in processTeeth)
			{
				if (tooth.IsMultidie)
				{
					multidieCount++;
				}
				// A failing tooth is recorded and the rest continue. Non-processor exceptions add
				// their text as an error for that tooth.
				try
				{
					FinalizeActionForTooth(tooth);
				}
				catch (ToothProcessorException)
				{
					failedTeeth.Add(tooth);
				}
				catch (Exception ex)
				{
					failedTeeth.Add(tooth);
					ProcessorException.AddError(ex.ToString(), tooth);
				}
			}
			// Failed teeth are left out of placement. If none remain, the collected errors are
			// thrown, or a new exception when none were recorded.
			if (failedTeeth.Count > 0)
			{
				List<Tooth> remainingTeeth = new List<Tooth>();
				foreach (Tooth tooth in processTeeth)
				{
					if (!failedTeeth.Contains(tooth))
					{
						remainingTeeth.Add(tooth);
					}
					else
					{
						Trace.WriteLine("LoadToothModelProcessor continue without Tooth " + tooth.ToothNumber);
					}
				}
				if (remainingTeeth.Count == 0)
				{
					if (ProcessorException.Error)
					{
						throw ProcessorException;
					}
					throw new ToothProcessorException("ProcessTeeth got empty");
				}
				processTeeth = remainingTeeth;
			}
			bool runBowPlacement = false;
			// An explicit false is rejected before any placement starts.
			if (DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.HasValue && !DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.Value)
			{
				throw new NotImplementedException("DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem=false is not implemented");
			}
			if (!DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.GetValueOrDefault())
			{
				bool bowNeedsFlip = false;
				// The segmentation occlusal axes of teeth with a valid occlusal axis are summed. A
				// negative z flips the bow after loading. Example: axes with z 0.9 and -1.0 sum to
				// -0.1, so the bow is flipped.
				Vec3 segmentationAxisSum = new Vec3(0.0, 0.0, 0.0);
				foreach (Tooth tooth in processTeeth)
				{
					Vec3 axisOcclusal = tooth.AxisOcclusal;
					if (!axisOcclusal.isNaN)
					{
						Vec3 axisOcclusalForSegmentation = tooth.AxisOcclusalForSegmentation;
						segmentationAxisSum = segmentationAxisSum + axisOcclusalForSegmentation;
					}
				}
				// Exactly zero does not flip.
				if (segmentationAxisSum.z < 0.0)
				{
					bowNeedsFlip = true;
				}
				// LoadBow's result decides whether bridges get BowPlacement later in this method.
				runBowPlacement = LoadBow(processTeeth);
				if (bowNeedsFlip)
				{
					FlipBow(processTeeth);
				}
			}
			// Models reimported with their own placement are not marked; all others get the
			// cervical marking.
			if (Config.ApplicationSettings.LoadToothmodelCorrectCenterOfBottom)
			{
				foreach (Tooth tooth in processTeeth)
				{
					ToothPart libraryModel = GetLibraryModel(tooth);
					if (libraryModel == null)
					{
						continue;
					}
					int? meshData_Int = libraryModel.GetMeshData_Int("ToothModelReimportedFromOldFile");
					if (meshData_Int.GetValueOrDefault() <= 0)
					{
						Mark_ToothBelowCervical(libraryModel, 2048, int.MinValue, true);
					}
				}
			}
			if (!DisableBowPlacementButAssumeModelsInScanDataCoordinateSystem.GetValueOrDefault())
			{
				bool allTeethArePackToArchModels = false;
				// Registration against preparations comes first. If it fails, existing teeth are
				// used, with pack-to-arch handling when every tooth in the group is a multidie.
				if (!RegisterBowWithPreparations(processTeeth, true))
				{
					// Example: with 3 teeth all multidie, multidieCount is 3, which equals Count, so the
					// models are treated as pack-to-arch models.
					if (multidieCount > 0 && multidieCount == processTeeth.Count)
					{
						allTeethArePackToArchModels = true;
					}
					if (!RegisterBowWithExistingTeeth(processTeeth, allTeethArePackToArchModels))
					{
						string text = ToothList.ToothNumbersForDisplay(processTeeth, false);
						Trace.WriteLine("Warning: tooth placement could not register with existing preparations or teeth" + text);
					}
				}
				// Only set for the single-tooth case saved at the start.
				if (!oldAxisMesial.isNaN && !oldAxisOcclusal.isNaN)
				{
					ToothPart libraryModel2 = GetLibraryModel(processTeeth[0]);
					if (libraryModel2 != null)
					{
						Vec3 axisOcclusal2 = processTeeth[0].AxisOcclusal;
						// An occlusal axis that turned by more than 90 degrees makes the old
						// orientation unusable; the problem is reported and the model keeps its
						// new placement.
						if (oldAxisOcclusal.Dot(axisOcclusal2) < 0.0)
						{
							ErrorReporting.HandleException(new Exception("A tooth model axis got flipped here for some reason, therefore its too dangerous to continue trying to use old placement"), true);
						}
						else
						{
							CPlane cPlane = new CPlane(axisOcclusal2, 0.0);
							Vec3 newMesialInPlane = cPlane.projectVector(processTeeth[0].AxisMesial);
							Vec3 newAxisMesial = newMesialInPlane.GetNormalized();
							Vec3 center = libraryModel2.GetCenter();
							Vec3 oldAxisOcclusalUnit = oldAxisOcclusal.GetNormalized();
							Vec3 oldBuccalDir = oldAxisMesial.Cross(oldAxisOcclusal);
							Vec3 oldAxisBuccal = oldBuccalDir.GetNormalized();
							// Frame from the old mesial, buccal and occlusal axes at the model
							// centre; buccal is the cross product of mesial and occlusal.
							Matrix4 toOldFrame = Matrix4.TransformationToCoordinateSystem(oldAxisMesial.GetNormalized(), oldAxisBuccal, oldAxisOcclusalUnit, center);
							Vec3 center2 = libraryModel2.GetCenter();
							Vec3 newAxisOcclusal = axisOcclusal2.GetNormalized();
							Vec3 newBuccalDir = newAxisMesial.Cross(axisOcclusal2);
							Vec3 newAxisBuccal = newBuccalDir.GetNormalized();
							// The rotation maps the new frame onto the old one about the model
							// centre, turning the model back to its earlier orientation.
							Matrix4 oldRotation = Matrix4.TransformationFromCoordinateSystem(newAxisMesial.GetNormalized(), newAxisBuccal, newAxisOcclusal, center2) * toOldFrame;
							// The rotation is applied only if it is finite, non-zero and has a
							// determinant within 0.0001 of 1, so no scaling or mirroring is
							// introduced.
							if (!oldRotation.isNaN_Or_Infinity && !oldRotation.isZero && !(Math.Abs(oldRotation.Det4 - 1.0) > 0.0001))
							{
								Matrix4 matrixToWorld = libraryModel2.MatrixToWorld;
								Matrix4 newMatrixToWorld = matrixToWorld * oldRotation;
								libraryModel2.MatrixToWorld = newMatrixToWorld;
								Vec3 rotatedAxisOcclusal = oldRotation.MultDirMatrix(libraryModel2.AxisOcclusal);
								libraryModel2.AxisOcclusal = rotatedAxisOcclusal;
								Vec3 rotatedAxisMesial = oldRotation.MultDirMatrix(libraryModel2.AxisMesial);
								libraryModel2.AxisMesial = rotatedAxisMesial;
							}
							else
							{
								ErrorReporting.HandleException(new Exception("Invalid oldRotMat"), true);
							}
						}
					}
				}
				// Errors collected so far stop the group before bow placement.
				if (ProcessorException.Error)
				{
					throw ProcessorException;
				}
				try
				{
					// Bow placement runs per bridge and only when LoadBow allowed it. A failure is
					// recorded as an error and thrown at the end of the method.
					foreach (List<Tooth> bridge in ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(processTeeth, true))
					{
						if (runBowPlacement)
						{
							BowPlacement(bridge);
						}
					}
				}
				catch (Exception ex)
				{
					ProcessorException.AddErrorException("FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes error", ex);
				}
			}
			// Each tooth's transform is baked into its mesh. Without a selected part,
			// pre-manufactured teeth are synchronized, enlarged and re-synchronized with their
			// library model; other teeth load and place their pre-reduced freeform parts. The
			// final axes are stored as mesh data.
			foreach (Tooth tooth in processTeeth)
			{
				ToothPart partToModify = GetPartToModify(tooth);
				if (partToModify == null)
				{
					continue;
				}
				partToModify.ApplyTransformationToMeshUsingJawMatrix();
				// A selected part has no library relationship, so these updates are skipped for
				// it.
				if (m_selectedToothPart == null)
				{
					if (ReconstructionTypeCollection.PreManufactured.Contains(tooth.ReconstructionType))
					{
						UpdatePreManufacturedToothFromLibraryTooth(tooth, true);
						EnlargePreManufacturedModelToContainMinThicknessParts(tooth, true);
						UpdatePreManufacturedToothToLibraryTooth(tooth, true);
					}
					else
					{
						LoadLibraryModelRelativeParts(tooth);
						UpdateLibraryModelRelativeParts(tooth, true, null);
					}
				}
				// The tooth's axes after placement are saved as mesh data on the model part.
				Vec3 axisOcclusal3 = tooth.AxisOcclusal;
				partToModify.SetMeshData_Direction("OcclusalDirection", axisOcclusal3, true, true);
				Vec3 axisMesial = tooth.AxisMesial;
				partToModify.SetMeshData_Direction("MesialDirection", axisMesial, true, true);
			}
			// Errors from bow placement and derived-part updates are thrown after all teeth have
			// been processed.
			if (ProcessorException.Error)
			{
				throw ProcessorException;
			}
		}

		/// <summary>
		/// Asks about existing models when warnings are on, then splits the teeth to load into
		/// multidie teeth, teeth numbered above 30 and the rest. Teeth above 30 are placed first,
		/// then the rest, then each multidie tooth alone. Backups wrap the loading when instance
		/// preservation is on.
		/// </summary>
		public override void FinalizeAction()
		{
			using JawMovementLock jawMovementLock = new JawMovementLock();
			List<Tooth> keptTeeth = new List<Tooth>();
			// Without the warning, every applicable tooth is reloaded.
			if (m_ShowWarningOnLoadExisting)
			{
				// Teeth with an existing model are collected as kept teeth, and keeping them
				// excludes them from loading.
				bool allTeethHaveExisting = true;
				bool anyToothHasExisting = false;
				foreach (Tooth applicableTooth in ApplicableTeeth)
				{
					allTeethHaveExisting = allTeethHaveExisting && applicableTooth.GetPartsOfTypes(ReconstructionTypesToConsiderAsExisting(applicableTooth)).Count > 0;
					if (applicableTooth.GetPartsOfTypes(ReconstructionTypesToConsiderAsExisting(applicableTooth)).Count > 0)
					{
						anyToothHasExisting = true;
						keptTeeth.Add(applicableTooth);
					}
				}
				if (allTeethHaveExisting)
				{
					// Answering No leaves everything unchanged; Yes clears the kept list, so every
					// tooth is reloaded.
					MessageBoxResult questionKind_Type = SolverenMessageBox.Show(ConfigBase.Translation["ReallyLoadToothmodelsQuestion"], ConfigBase.Translation["DentalProcessors.LoadToothmodelProcessor.Title"], MessageBoxButton.YesNo);
					if (questionKind_Type == MessageBoxResult.No)
					{
						GC.KeepAlive(this);
						return;
					}
					keptTeeth.Clear();
				}
				else if (anyToothHasExisting)
				{
					List<MultiMessageBoxItemData> choices = new List<MultiMessageBoxItemData>();
					choices.Add(new MultiMessageBoxItemData(ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.AddMissing.Caption"], ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.AddMissing.Description"], (ImageSource)ConfigBase.Icon["AddTeethIcon"]));
					choices.Add(new MultiMessageBoxItemData(ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.Reload.Caption"], ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.Reload.Description"], (ImageSource)ConfigBase.Icon["ClearTeethIcon"]));
					choices.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Cancel"], ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.Cancel.Description"], (ImageSource)ConfigBase.Icon["Cancel.Icon"]));
					string toothNumbers = ToothList.ToothNumbersForDisplay(keptTeeth, true);
					string sourceMessage = ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.Description"];
					string text = ConfigBase.Translation.StringFormat(sourceMessage, new object[] { toothNumbers });
					string caption = ConfigBase.Translation["LoadToothmodelProcessor.ModelsExisting.Title"];
					// Choice 0 adds only the missing models and keeps existing ones, 1 reloads
					// all, and 2 cancels; any other value behaves like 0.
					int chosenIndex = MultiMessageBox.Show(caption, text, choices);
					if (chosenIndex == 1)
					{
						keptTeeth.Clear();
					}
					else if (chosenIndex == 2)
					{
						GC.KeepAlive(this);
						return;
					}
				}
			}
			// Each tooth not kept goes into exactly one group, and multidie status is checked
			// before the tooth number.
			List<Tooth> multidieTeeth = new List<Tooth>();
			List<Tooth> teethNumberedAbove30 = new List<Tooth>();
			List<Tooth> otherTeeth = new List<Tooth>();
			List<Tooth> teethToPlace = new List<Tooth>();
			foreach (Tooth tooth in ApplicableTeeth)
			{
				if (!keptTeeth.Contains(tooth))
				{
					teethToPlace.Add(tooth);
					if (tooth.IsMultidie)
					{
						multidieTeeth.Add(tooth);
					}
					else if (tooth.ToothNumber > 30)
					{
						teethNumberedAbove30.Add(tooth);
					}
					else
					{
						otherTeeth.Add(tooth);
					}
				}
			}
			// The estimator is initialized with the jaw unless placement is to ignore existing
			// scan data.
			if (!IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem.GetValueOrDefault())
			{
				estimator.init(GetJaw());
			}
			// The before-backup runs once for all teeth to place, so one undo step covers every
			// group.
			if (Config.ApplicationSettings.LoadCustomToothModelPreserveToothPartInstance)
			{
				StoreMeshBackupAndSynchronizePossiblyReplacedToothModelParts(teethToPlace, true);
			}
			// Each group gets its own FinalizeActionForJaw call, so bow placement and registration
			// never mix the groups.
			if (teethNumberedAbove30.Count > 0)
			{
				FinalizeActionForJaw(teethNumberedAbove30);
			}
			if (otherTeeth.Count > 0)
			{
				FinalizeActionForJaw(otherTeeth);
			}
			// Multidie teeth are placed one at a time, so each registers on its own.
			if (multidieTeeth.Count > 0)
			{
				foreach (Tooth multidieTooth in multidieTeeth)
				{
					List<Tooth> singleTooth = new List<Tooth>();
					singleTooth.Add(multidieTooth);
					FinalizeActionForJaw(singleTooth);
				}
			}
			// The after-backup runs only once all groups have finished loading.
			if (Config.ApplicationSettings.LoadCustomToothModelPreserveToothPartInstance)
			{
				StoreMeshBackupAndSynchronizePossiblyReplacedToothModelParts(teethToPlace, false);
			}
			// Bridge-model loading skips the antagonist distance display; every other type shows
			// it when required.
			if (GetType() != typeof(LoadBridgeModelsProcessor))
			{
				AutoShowDistanceToAntagonistsIfRequired();
			}
		}
    }
}
