/*
 * Merges surgical guide parts in implant planning mode, and also serves as the model attachment
 * host that restores attachments onto guide layers. GetApplicableTeeth decides whether the
 * processor may run and caches the guide workflow of each jaw. PrepareAction snapshots several
 * surgical guide flags of the jaw once, and UndoAction writes them back. UndoAction also
 * re-registers merged parts with the views and drops layer references to disposed guides.
 * FinalizeAction stores a mesh checksum for every merged guide on the jaw, and both paths end in
 * CleanUp, which frees the native attachment manager, controllers and model base data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using ModelAttachmentsDotNet;

namespace DentalProcessors;

public partial class SurgicalGuideMergePartsProcessor : MergePartsProcessor, IModelAttachmentProcessor
{
    public bool deleteAnyMerged;

    public ModelBuilderSettings _modelBuilderSettings;

    public FreeFormSettingsChanger _freeFormSettingsChanger;

    /// <summary>
    /// Native attachment manager owned by this processor: CleanUp passes it to Module1.aurj, frees
    /// it with Module1.delete and sets it to null, so a second CleanUp does nothing.
    /// </summary>
    public unsafe ModelAttachments* _attachment_manager;

    public ModelAttachmentLibrary _modelAttachmentLibrary;

    public List<ToothPart> _base_models;

    /// <summary>
    /// The GetModelBase overloads enumerate this field directly rather than through ModelBases, so
    /// it must be non-null before they are called.
    /// </summary>
    public List<ModelBase> _model_bases;

    public Matrix4 _postAlignmentTransform;

    public Matrix4 _postAlignmentTransformInverse;

    /// <summary>
    /// Scanned by RestoreTextAttachmentFromSurgicalGuideLayer for components whose associated base
    /// is the model base mapped to a layer; their objects become extra candidates for anchoring
    /// text.
    /// </summary>
    public List<ModelAttachment> _modelAttachments;

    /// <summary>
    /// Read by HasMeshControllerWithInputPriority and disposed and set to null by CleanUp, so that
    /// method needs it to be assigned and not yet cleaned up.
    /// </summary>
    public MeshControllerManager _attachmentControllerManager;

    public UndoRedoControlInformation _undoRedoInformationForAttachments;

    /// <summary>
    /// The constructor sets this and the moving-jaw field to (SurgicalGuideWorkflows)(-1);
    /// GetApplicableTeeth overwrites both from the jaw's design information, but only when it
    /// returns a non-empty result.
    /// </summary>
    private SurgicalGuideData.SurgicalGuideWorkflows m_SurgicalGuideWorkflowCachedForStaticJaw;

    private SurgicalGuideData.SurgicalGuideWorkflows m_SurgicalGuideWorkflowCachedForMovingJaw;

    /// <summary>
    /// The three backups below are taken together by CreateBackupInformation and written back to
    /// the jaw by RestoreBackupInformation during undo.
    /// </summary>
    private bool? m_fixationGuideCreationForStaticJawIsRequestedBackup;

    private bool? m_fixationGuideCreationForMovingJawIsRequestedBackup;

    private bool? m_isEdentulousCaseWithoutAnchorPinsButUserProceedsBackup;

    /// <summary>
    /// Highlighter boxes whose visibility follows the merged tray through OnVisibilityChanged;
    /// DeleteDetachedPartsHighlighter removes them from the scene, disposes them and resets this to
    /// null.
    /// </summary>
    private List<BoxObject> _detachedPartsBoxes;

    /// <summary>
    /// Maps each guide layer to its model base; RestoreTextAttachmentFromSurgicalGuideLayer only
    /// works for layers present here. RemoveModelBaseInformation clears this map and the next one.
    /// </summary>
    private Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase> _surgicalGuideLayersToModelBases;

    private Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart> _surgicalGuideLayersToBaseModels;

    /// <summary>
    /// Processor-level override set through CutIntersectingAreasBetweenStackedGuidesRequested;
    /// while null, the getter falls back to the jaw's stored value and then to the application
    /// default.
    /// </summary>
    private bool? _cutIntersectingAreasBetweenStackedGuidesRequested;

    /// <summary>
    /// Jaw value captured before the merge; undo writes it back, and a null backup also clears the
    /// jaw's stored cut target.
    /// </summary>
    private bool? _cutIntersectingAreasBetweenStackedGuidesRequestedBackup;

    /// <summary>
    /// Override for CutTargetForStackableGuideIntersections; it is only returned while cutting is
    /// requested.
    /// </summary>
    private SurgicalGuideData.CutTargetTypeForStackableGuideIntersections _cutTargetForStackableGuideIntersections;

    private bool? _cutIntersectingAreasFromStackedGuides;

    /// <summary>
    /// Makes CreateBackupInformation keep the first snapshot when PrepareAction runs again, and
    /// stops RestoreBackupInformation from writing fields that were never captured.
    /// </summary>
    private bool _isBackupCreated;

    public SurgicalGuideMergePartsProcessor()
    {
        deleteAnyMerged = true;
        _modelAttachments = new List<ModelAttachment>();
        _detachedPartsBoxes = null;
        _surgicalGuideLayersToModelBases = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase>();
        _surgicalGuideLayersToBaseModels = new Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ToothPart>();
        _cutIntersectingAreasBetweenStackedGuidesRequested = null;
        _cutIntersectingAreasBetweenStackedGuidesRequestedBackup = null;
        _cutTargetForStackableGuideIntersections = null;
        _cutIntersectingAreasFromStackedGuides = null;
        _isBackupCreated = false;
        // If any assignment in the try block throws, initialized stays false and the finally block
        // releases the base part of the object before the exception propagates.
        bool initialized = false;
        try
        {
            ControlTypeName = "DentalProcessorControls.MergePartsProcessorControl";
            // Module id passed to Module1.DongleActivatorCheckSyncT in GetApplicableTeeth.
            m_DongleModuleID = 34;
            m_SurgicalGuideWorkflowCachedForStaticJaw = (SurgicalGuideData.SurgicalGuideWorkflows)(-1);
            m_SurgicalGuideWorkflowCachedForMovingJaw = (SurgicalGuideData.SurgicalGuideWorkflows)(-1);
            initialized = true;
        }
        finally
        {
            if (!initialized)
            {
                base.Dispose(true);
            }
        }
    }

    /// <summary>
    /// Managed cleanup path of Dispose(true); it only detaches from the merged guides.
    /// </summary>
    private void ReleaseManagedState()
    {
        DetachFromMergedGuides();
    }

    /// <summary>
    /// Unsubscribes OnVisibilityChanged from every merged guide on the jaw and then removes the
    /// highlighter boxes. Removing a handler that was never added has no effect on a C# event, so
    /// this may safely overlap with the unsubscription in DeleteDetachedPartsHighlighter.
    /// </summary>
    private void DetachFromMergedGuides()
    {
        // AllMergedGuides is null when there is no jaw, so nothing is detached in that case.
        if (AllMergedGuides != null)
        {
            List<ToothPart>.Enumerator enumerator = AllMergedGuides.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    enumerator.Current.OnVisibilityChanged -= OnVisibilityChanged;
                }
                while (enumerator.MoveNext());
            }
        }
        DeleteDetachedPartsHighlighter();
    }

    public override void PrepareAction()
    {
        base.PrepareAction();
        // View arrangements are loaded from file only in implant planning mode, with the user
        // setting enabled and secondary views allowed; StandardCAD is the fallback preset for this
        // processor's name.
        if (Config.ApplicationSettings.ImplantPlanningMode && ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews)
        {
            ImplantPlanningVisualizationPreset defaultPresetForThisProcessor = ImplantPlanningVisualizationPreset.StandardCAD;
            ImplantPlanningProcessorBase.SetImplantPlanningViewUserArrangementsFromFile(ProcessorName, defaultPresetForThisProcessor);
        }
        // The jaw flags are recorded here so UndoAction can write them back after the merge has
        // changed them.
        CreateBackupInformation();
        SetupDatastructuresForAttachmentRecoveryIfRequired();
    }

    public override void UndoAction()
    {
        // The base undo runs first, then the jaw flags are restored from the snapshot taken in
        // PrepareAction.
        base.UndoAction();
        RestoreBackupInformation();
        IEnumerator<Tooth> toothEnumerator = ApplicableTeeth.GetEnumerator();
        if (toothEnumerator.MoveNext())
        {
            do
            {
                Tooth tooth = toothEnumerator.Current;
                // For every tooth, each merged guide's part type is looked up on that tooth. The
                // unsubscription at the end of the inner loop therefore repeats once per tooth,
                // which has no further effect after the first pass.
                List<ToothPart>.Enumerator mergedGuideEnumerator = AllMergedGuides.GetEnumerator();
                if (mergedGuideEnumerator.MoveNext())
                {
                    do
                    {
                        ToothPart mergedGuide = mergedGuideEnumerator.Current;
                        ToothPartType partType = mergedGuide.PartType;
                        // A part of the merged type on this tooth is removed from all views and
                        // then added back to the secondary views only, so the view registration
                        // matches the undone state.
                        if (tooth[partType] != null)
                        {
                            ImplantPlanningViewTypeCollection imViewTypes = ImplantPlanningViewTypeCollection.All;
                            ImplantPlanningHelper.RemoveObjectFromViews(tooth[partType], imViewTypes);
                            imViewTypes = ImplantPlanningViewTypeCollection.All;
                            ImplantPlanningHelper.AddObjectToSecondaryViews(tooth[partType], imViewTypes);
                        }
                        mergedGuide.OnVisibilityChanged -= OnVisibilityChanged;
                    }
                    while (mergedGuideEnumerator.MoveNext());
                }
            }
            while (toothEnumerator.MoveNext());
        }
        // Layers can still point to a merged guide that was disposed during undo; those references
        // are reset to null so no layer keeps a dead viewer object.
        IEnumerator<SurgicalGuideData.SurgicalGuideLayerInformation> layerEnumerator = GetJaw().SurgicalGuideData.AllSurgicalGuideLayers.GetEnumerator();
        if (layerEnumerator.MoveNext())
        {
            do
            {
                SurgicalGuideData.SurgicalGuideLayerInformation layer = layerEnumerator.Current;
                if (layer.MergedSurgicalGuide != null && layer.MergedSurgicalGuide.IsDisposedViewerObject)
                {
                    layer.MergedSurgicalGuide = null;
                }
            }
            while (layerEnumerator.MoveNext());
        }
        // Highlighters go first, while the scene and merged guides are still reachable; CleanUp
        // then frees the attachment and model base state.
        DeleteDetachedPartsHighlighter();
        CleanUp();
    }

    public override void FinalizeAction()
    {
        // A fresh dictionary replaces any previous checksums, so only guides merged in this run
        // are recorded. Dictionary.Add would throw if the same part appeared twice in
        // AllMergedGuides.
        GetJaw().SurgicalGuideData.ChecksumsOfMergedParts = new Dictionary<ToothPart, string>();
        if (AllMergedGuides != null)
        {
            List<ToothPart>.Enumerator mergedGuideEnumerator = AllMergedGuides.GetEnumerator();
            if (mergedGuideEnumerator.MoveNext())
            {
                do
                {
                    ToothPart mergedGuide = mergedGuideEnumerator.Current;
                    // Each merged guide is tagged with this processor type and stops notifying
                    // OnVisibilityChanged before its mesh checksum is stored.
                    mergedGuide.SetProcessorsUsed(GetType());
                    mergedGuide.OnVisibilityChanged -= OnVisibilityChanged;
                    Dictionary<ToothPart, string> checksumsOfMergedParts = GetJaw().SurgicalGuideData.ChecksumsOfMergedParts;
                    string checksumOfMesh = ImplantPlanningHelper.GetChecksumOfMesh(mergedGuide);
                    checksumsOfMergedParts.Add(mergedGuide, checksumOfMesh);
                }
                while (mergedGuideEnumerator.MoveNext());
            }
        }
        // CleanUp runs before base.FinalizeAction, so native attachment data and model bases are
        // released first.
        CleanUp();
        base.FinalizeAction();
    }

    /// <summary>
    /// An empty list means the processor is not offered. It requires implant planning mode and a
    /// first tooth whose jaw has both implant planning and surgical guide data.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        if (Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.ImplantPlanningData != null && tryTeeth[0].Jaw.SurgicalGuideData != null)
        {
            // Module1.aapm works as a state here: 0 runs the check once, setting it to 1 before
            // and 2 after a success; while it is 1 no teeth are returned, and any other value goes
            // straight on.
            if (global::Module1.aapm == 0)
            {
                global::Module1.aapm = 1;
                if (!Module1.DongleActivatorCheckSyncT(m_DongleModuleID, 0))
                {
                    global::Module1.auog();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                global::Module1.aapm = 2;
            }
            else if (global::Module1.aapm == 1)
            {
                return new List<Tooth>();
            }
            // A global setting can turn the surgical guide off entirely, whatever the license
            // state.
            if (Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            Jaw jaw = tryTeeth[0].Jaw;
            // Needs at least one surgical guide layer and enough registration information;
            // otherwise the result is empty.
            if (jaw.SurgicalGuideData.AllSurgicalGuideLayers != null && jaw.SurgicalGuideData.AllSurgicalGuideLayers.Count > 0 && jaw.ImplantPlanningData.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow)
            {
                // Every tooth of the base result is validated, and a single failing tooth empties
                // the whole result. A tooth on a jaw without a planning implant is skipped. An
                // implant needs output data generated for it, or the jaw needs imported planning
                // with precise registration, and it always needs a library implant body part.
                List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);
                using (List<Tooth>.Enumerator enumerator = result.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Tooth tooth = enumerator.Current;
                        PlanningImplant pi = (PlanningImplant)tooth[ToothPartType.ImplantPlanningPlanningImplant];
                        if (tooth.Jaw != null)
                        {
                            if (pi == null)
                            {
                                continue;
                            }
                            if (!pi.IsOutputDataGeneratedForMe && tooth.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration != true)
                            {
                                GC.KeepAlive(this);
                                return new List<Tooth>();
                            }
                        }
                        if (pi != null && tooth[ToothPartType.SurgicalGuideLibraryImplantBody] == null)
                        {
                            GC.KeepAlive(this);
                            return new List<Tooth>();
                        }
                    }
                }
                // Only anchor pins on the available jaw are checked, and JawType.All matches every
                // pin. Each checked pin needs both its model-pin part and its marker part.
                foreach (AnchorPin anchorPin in ImplantPlanningHelper.AnchorPins)
                {
                    if (jaw.SurgicalGuideData.SurgicalGuideDesignInformation.AvailableJaw != JawType.All && jaw.SurgicalGuideData.SurgicalGuideDesignInformation.AvailableJaw != ((ToothPart)anchorPin).JawType)
                    {
                        continue;
                    }
                    ToothPart anchorPartForModel = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinForSurgicalGuideModelPin);
                    ToothPart anchorPartForMarker = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinForSurgicalGuideMarker);
                    if (anchorPartForModel == null || anchorPartForMarker == null)
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                }
                // Workflows are cached only after all checks pass, so a rejected call keeps the
                // previous cached values.
                m_SurgicalGuideWorkflowCachedForStaticJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetGuideDesignModeForStaticJaw();
                m_SurgicalGuideWorkflowCachedForMovingJaw = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetGuideDesignModeForMovingJaw();
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }
        GC.KeepAlive(this);
        return new List<Tooth>();
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
        // Only the merged tray and fixation guide part type is reported as directly modified.
        return new ToothPartTypeCollection(ToothPartType.SurgicalGuideMergedTrayAndFixationGuide);
    }

    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
        // Joins the required parts of the standard and denture workflows with the registered
        // geometry types and the static-jaw bone-supported base mesh.
        ToothPartTypeCollection result = ToothPartTypeCollection.SurgicalGuideMergePartsProcessorRequiredToothParts.Join(ToothPartTypeCollection.SurgicalGuideMergePartsProcessorRequiredToothPartsWhenUsingDentureWorkflow).Join(ToothPartType.ImplantPlanningRegisteredGeometryImagingSpecific).Join(ToothPartType.ImplantPlanningRegisteredGeometryModelSpecific)
            .Join(ToothPartType.GeneratedBaseMeshForBoneSupportedSurgicalGuideStaticJaw);
        GC.KeepAlive(this);
        return result;
    }

    public override ToothPartTypeCollection GetForbiddenParts()
    {
        ToothPartTypeCollection result = ToothPartTypeCollection.None;
        GC.KeepAlive(this);
        return result;
    }

    public override ToothPartTypeCollection GetInputParts()
    {
        ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(new ToothPartType[]
        {
            ToothPartType.PositioningCaseOriginalScanObject,
            ToothPartType.PositioningCaseModifiedAlignmentToRegistredGeometryScanObject,
            ToothPartType.SurgicalGuideLibraryImplantBody,
            ToothPartType.GeneratedBaseMeshForBoneSupportedSurgicalGuideStaticJaw,
            ToothPartType.ImplantPlanningRegisteredGeometryImagingSpecific,
            ToothPartType.ImplantPlanningRegisteredGeometryModelSpecific,
            ToothPartType.ImplantPlanningCaseRefinedModel,
            ToothPartType.ImplantPlanningVirtualOpposingTeeth,
            ToothPartType.ImplantPlanningVirtualOpposingTeethModifiedForGuideCreation
        });
        toothPartTypeCollection.AddRange(ToothPartTypeCollection.SurgicalGuideRelatedLibraryParts);
        toothPartTypeCollection.AddRange(ToothPartTypeCollection.FixationGuideTopBottom);
        toothPartTypeCollection.AddRange(ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides);
        // Denture antagonists and template base are inputs only when either jaw uses the denture
        // workflow.
        if (IsDentureWorkflowForStaticJaw || IsDentureWorkflowForMovingJaw)
        {
            toothPartTypeCollection.Add(ToothPartType.DentureWorkflowModifiedAntagonists);
            toothPartTypeCollection.Add(ToothPartType.DentureWorkflowModifiedTeethAndTemplateBase);
        }
        GC.KeepAlive(this);
        return toothPartTypeCollection;
    }

    public override ToothPartTypeCollection GetRequiredParts()
    {
        ToothPartTypeCollection result = ToothPartTypeCollection.None;
        GC.KeepAlive(this);
        return result;
    }

    public void DeleteDetachedPartsHighlighter()
    {
        // Without a scene this returns at once, so the boxes and the handler subscriptions stay in
        // place until a later call that has a scene.
        if (GetScene() == null)
        {
            return;
        }
        List<BoxObject> detachedPartsBoxes = _detachedPartsBoxes;
        if (detachedPartsBoxes != null)
        {
            // Each box is removed from the scene before it is disposed, and the list is reset to
            // null so OnVisibilityChanged stops mirroring visibility.
            foreach (BoxObject detachedPartsBox in detachedPartsBoxes)
            {
                GetScene().RemoveObject(detachedPartsBox, true);
                detachedPartsBox?.Dispose();
            }
            _detachedPartsBoxes.Clear();
            (_detachedPartsBoxes as IDisposable)?.Dispose();
            _detachedPartsBoxes = null;
        }
        // Merged guides are unsubscribed only when a jaw exists; without one, AllMergedGuides is
        // null.
        if (AllMergedGuides == null)
        {
            return;
        }
        using List<ToothPart>.Enumerator enumerator = AllMergedGuides.GetEnumerator();
        if (enumerator.MoveNext())
        {
            do
            {
                enumerator.Current.OnVisibilityChanged -= OnVisibilityChanged;
            }
            while (enumerator.MoveNext());
        }
        GC.KeepAlive(this);
    }

    public void ShowSurgicalGuideBaseMesh(bool forceToShow)
    {
        if (GetJaw() != null && GetJaw().SurgicalGuideData != null && GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation != null)
        {
            // Only a true argument has an effect: both upper and lower base meshes of the seated
            // guide are shown. False leaves their visibility unchanged.
            if (forceToShow)
            {
                GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.ShowHideBaseMeshForSeatedGuide(JawType.Upper, show: true);
                GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.ShowHideBaseMeshForSeatedGuide(JawType.Lower, show: true);
            }
            GC.KeepAlive(this);
            return;
        }
        GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool AlwaysKeepThisExistingMergedPart(ToothPart tp)
    {
        // Returns true for any part type outside SurgicalGuideMergedParts, so only merged surgical
        // guide parts may be replaced. A null part or a part without a tooth gives false.
        if (tp != null && tp.Tooth != null)
        {
            bool isOtherPart = !ToothPartTypeCollection.SurgicalGuideMergedParts.Contains(tp.PartType);
            GC.KeepAlive(this);
            return isOtherPart;
        }
        GC.KeepAlive(this);
        return false;
    }

    public bool IsGingivaContactSurfaceExtractionRequired(Jaw jaw, JawType jawType)
    {
        if (jaw != null && jaw.SurgicalGuideData != null)
        {
            // The result is true when the surgical guide design for jawType uses splints, has no
            // extracted gingiva surface, and its design part's
            // "ModifiedByVirtualToothExtractionProcessor" mesh value is missing or 0. It is also
            // true when the fixation guide design uses splints and has no extracted surface; that
            // side has no mesh-data check, because && binds tighter than ||.
            SurgicalGuideDesignInformation sgdForSurgicalGuide = jaw.SurgicalGuideData.SurgicalGuideDesignInformation.GetForJaw(jawType);
            SurgicalGuideDesignInformation sgdForFixationGuide = jaw.SurgicalGuideData.FixationGuideDesignInformation.GetForJaw(jawType);
            bool result = sgdForSurgicalGuide != null && sgdForSurgicalGuide.SelectedGuideType == SurgicalGuideData.GuideTypes.GuideWithSplints && sgdForSurgicalGuide.GetExtractedGingivaSurfaceFromGuideDesignBasePartIfExisting() == null && sgdForSurgicalGuide.PartUsedForGuideDesign.GetMeshData_Int("ModifiedByVirtualToothExtractionProcessor").GetValueOrDefault(0) == 0 || sgdForFixationGuide != null && sgdForFixationGuide.SelectedGuideType == SurgicalGuideData.GuideTypes.GuideWithSplints && sgdForFixationGuide.GetExtractedGingivaSurfaceFromGuideDesignBasePartIfExisting() == null;
            GC.KeepAlive(this);
            return result;
        }
        GC.KeepAlive(this);
        return false;
    }

    public override bool IsAvailableInImplantPlanning
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return true;
        }
    }

    public override bool IsAvailableInSurgicalGuideStandaloneMode
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return true;
        }
    }

    public override bool AutoNextStepAfterSuccessfulMerge
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            // A null wizard flag counts as false, so the step advances automatically only for
            // wizard-created processors.
            bool createdByWizardManager = _WizardManagerCreatedThisProcessor ?? false;
            GC.KeepAlive(this);
            return createdByWizardManager;
        }
    }

    public bool IsDentureWorkflowForStaticJaw
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return SurgicalGuideWorkflowForStaticJaw == SurgicalGuideData.SurgicalGuideWorkflows.Denture;
        }
    }

    public bool IsDentureWorkflowForMovingJaw
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.Denture;
        }
    }

    public List<ToothPart> AllMergedGuides
    {
        get
        {
            if (GetJaw() == null)
            {
                return null;
            }
            // Built anew from the jaw on every call, so callers get a fresh list and changes to it
            // do not affect the jaw.
            List<ToothPart> result = GetJaw().AllPartsOfTypes(ToothPartTypeCollection.SurgicalGuideMergedParts);
            GC.KeepAlive(this);
            return result;
        }
    }

    public bool CutIntersectingAreasBetweenStackedGuidesRequested
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            // The processor override wins, then the jaw's stored value, then the default. For
            // example, with both null, stacked layers present and the default setting on, the
            // result is true. Without a jaw or surgical guide data the result is false.
            bool result = false;
            if (_cutIntersectingAreasBetweenStackedGuidesRequested.HasValue)
            {
                result = _cutIntersectingAreasBetweenStackedGuidesRequested.Value;
            }
            else if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                if (GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringMerging.HasValue)
                {
                    result = GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringMerging.Value;
                }
                else
                {
                    result = GetJaw().SurgicalGuideData.HasAnyStackedLayer && ApplicationSettingsProviderImplantPlanning.Instance.CutIntersectingAreasBetweenStackedGuidesByDefault;
                }
            }
            GC.KeepAlive(this);
            return result;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            // Any assignment stores a non-null override, so the jaw's value is no longer consulted
            // afterwards.
            bool? cutIntersectingAreasBetweenStackedGuidesRequested = value;
            _cutIntersectingAreasBetweenStackedGuidesRequested = cutIntersectingAreasBetweenStackedGuidesRequested;
            GC.KeepAlive(this);
        }
    }

    public SurgicalGuideData.CutTargetTypeForStackableGuideIntersections CutTargetForStackableGuideIntersections
    {
        get
        {
            // When cutting is not requested there is never a target, even if an override was
            // stored.
            if (!CutIntersectingAreasBetweenStackedGuidesRequested)
            {
                return null;
            }
            SurgicalGuideData.CutTargetTypeForStackableGuideIntersections cutTargetForStackableGuideIntersections = _cutTargetForStackableGuideIntersections;
            if (cutTargetForStackableGuideIntersections != null)
            {
                return cutTargetForStackableGuideIntersections;
            }
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
            {
                if (GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringMerging != null)
                {
                    SurgicalGuideData.CutTargetTypeForStackableGuideIntersections cutTargetDuringMerging = GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringMerging;
                    GC.KeepAlive(this);
                    return cutTargetDuringMerging;
                }
                // The fallback returns the first entry of the jaw's target types whose integer
                // TargetType equals the application default, but only if that default is a defined
                // CutTargetsForStackableGuideIntersections value. For example, if the setting
                // equals the second entry's TargetType, the second entry is returned; if there is
                // no match or no jaw, the result is null.
                int defaultValueForTargetType = ApplicationSettingsProviderImplantPlanning.Instance.CutTargetForStackableGuideIntersectionsByDefault;
                SurgicalGuideData.CutTargetTypeForStackableGuideIntersections[] cutTargetTypesForStackableGuideIntersections = GetJaw().SurgicalGuideData.CutTargetTypesForStackableGuideIntersections;
                for (int i = 0; i < cutTargetTypesForStackableGuideIntersections.Length; i++)
                {
                    SurgicalGuideData.CutTargetTypeForStackableGuideIntersections typeInformation = cutTargetTypesForStackableGuideIntersections[i];
                    if (Enum.IsDefined(typeof(SurgicalGuideData.CutTargetsForStackableGuideIntersections), defaultValueForTargetType) && (int)typeInformation.TargetType == defaultValueForTargetType)
                    {
                        GC.KeepAlive(this);
                        return typeInformation;
                    }
                }
            }
            return null;
        }
        set
        {
            _cutTargetForStackableGuideIntersections = value;
        }
    }

    /// <summary>
    /// The three projection methods return null here; subclasses can override them with real
    /// projections.
    /// </summary>
    public virtual ModelPart ProjectPoint(Attachment inquirer, Vec3 point, ref Vec3 projected, ModelBase associated_base)
    {
        return null;
    }

    public virtual ModelPart ProjectPointXY(Attachment inquirer, Vec3 point, ref Vec3 projected)
    {
        return null;
    }

    public virtual ModelPart ProjectPointDir(Attachment inquirer, Vec3 point, Vec3 dir, ref Vec3 projected)
    {
        return null;
    }

    /// <summary>
    /// The upper flag is ignored; both jaws get the jaw plane from implant planning data when it is
    /// valid, and CPlane.Zero otherwise.
    /// </summary>
    public virtual CPlane GetBottomPlane([MarshalAs(UnmanagedType.U1)] bool upper)
    {
        if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
        {
            CPlane plane = GetJaw().ImplantPlanningData.JawPlane;
            if (plane.IsValid)
            {
                CPlane jawPlane = GetJaw().ImplantPlanningData.JawPlane;
                GC.KeepAlive(this);
                return jawPlane;
            }
        }
        CPlane result = CPlane.Zero;
        GC.KeepAlive(this);
        return result;
    }

    public virtual ModelBase GetModelBase(string Id)
    {
        using (List<ModelBase>.Enumerator enumerator = _model_bases.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ModelBase modelBase = enumerator.Current;
                // Returns the first model base whose Id matches exactly, using ordinal string
                // comparison; a null argument never matches.
                if (!((ModelPart)modelBase).Id.Equals(Id))
                {
                    continue;
                }
                GC.KeepAlive(this);
                return modelBase;
            }
        }
        return null;
    }

    public virtual ModelBase GetModelBase([MarshalAs(UnmanagedType.U1)] bool upper)
    {
        using (List<ModelBase>.Enumerator enumerator = _model_bases.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ModelBase modelBase = enumerator.Current;
                // Returns the first model base on the requested jaw, or null if there is none.
                if (modelBase.UpperJaw != upper)
                {
                    continue;
                }
                GC.KeepAlive(this);
                return modelBase;
            }
        }
        return null;
    }

    /// <summary>
    /// Fixed host answers for attachments: no builtin parameters, no external values, and every
    /// unique component is reported as existing.
    /// </summary>
    public virtual Dictionary<string, double> GetBuiltinParameters()
    {
        return new Dictionary<string, double>();
    }

    public virtual double? GetExternParameterValue(string parameter)
    {
        return null;
    }

    public virtual bool UniqueComponentExists(string unique_id)
    {
        return true;
    }

    public bool HasMeshControllerWithInputPriority()
    {
        // True only if a controller is focused and that controller has input priority.
        IMeshController meshController = _attachmentControllerManager.GetFocusedController();
        bool result = meshController != null && meshController.HasInputPriority();
        GC.KeepAlive(this);
        return result;
    }

    public virtual bool UpdateAttachmentValidity()
    {
        return true;
    }

    public void AlignCameraBeforeMerging()
    {
        // Does nothing without a jaw, planning data or scene. Note that SurgicalGuideData itself
        // is not null-checked on the next line.
        if (GetJaw() == null || GetJaw().ImplantPlanningData == null || GetScene() == null)
        {
            return;
        }
        ToothPart baseMeshUpper = GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetBaseMeshForJaw(JawType.Upper);
        // The upper and lower base mesh boxes are merged, and an empty union leaves the camera
        // untouched.
        OBox3 totalBox = OBox3.EmptyBox;
        if (baseMeshUpper != null)
        {
            OBox3 upperBox = ((ViewerObject)baseMeshUpper).BoundingBoxO;
            totalBox.ExtendBy(upperBox, false);
        }
        ToothPart baseMeshLower = GetJaw().SurgicalGuideData.SurgicalGuideDesignInformation.GetBaseMeshForJaw(JawType.Lower);
        if (baseMeshLower != null)
        {
            OBox3 lowerBox = ((ViewerObject)baseMeshLower).BoundingBoxO;
            totalBox.ExtendBy(lowerBox, false);
        }
        if (!totalBox.IsEmpty)
        {
            // A hidden, non-serialized helper box carries the merged bounds so FocusViewerObject
            // can frame it with a margin factor of 1.2.
            BoxObject helperObject = new BoxObject(GetScene());
            helperObject.SerializationDisabled = true;
            ((ViewerObject)helperObject).Visible = false;
            GetScene().AddObject(helperObject);
            helperObject.Box = totalBox;
            Scene scene = GetScene();
            Jaw jaw = GetJaw();
            ImplantPlanningHelper.FocusViewerObject(helperObject, jaw, scene, 1.2);
            Vec3 jawAxis = GetJaw().ImplantPlanningData.JawAxisTop;
            // The camera moves along JawAxisTop by 0.75 of the helper's third axis length in its
            // XY-aligned box; an extent of 40 gives a shift of 30. It is then aimed at the box
            // center while the first two view axes are kept.
            double upLength = ((ViewerObject)helperObject).GetBoundingBoxO_XY(jawAxis).AxisLengths[2];
            Vec3 camShift = GetJaw().ImplantPlanningData.JawAxisTop * upLength * 0.75;
            Vec3 newCamPos = GetScene().ViewPosition + camShift;
            Vec3 camView = ((ViewerObject)helperObject).GetCenter() - newCamPos;
            Vec3 ncv = camView.GetNormalized();
            GetScene().SetViewAxes(GetScene().GetViewAxes()[0], GetScene().GetViewAxes()[1], ncv);
            GetScene().ViewPosition = newCamPos;
            // The helper is only a framing aid and is removed and disposed once the camera is set.
            GetScene().RemoveObject(helperObject, true);
            helperObject.Dispose();
        }
        GC.KeepAlive(this);
    }

    public virtual ModelAttachmentLibrary ModelAttachmentLib
    {
        get
        {
            // Created lazily and only if the full library directory exists; otherwise null is
            // returned and creation is tried again on the next call.
            if (_modelAttachmentLibrary == null && Directory.Exists(SurgicalGuideAddRemoveStructuresProcessor.ModelAttachmentLibDirFull))
            {
                _modelAttachmentLibrary = new ModelAttachmentLibrary(SurgicalGuideAddRemoveStructuresProcessor.ModelAttachmentLibDirRelative);
            }
            GC.KeepAlive(this);
            return _modelAttachmentLibrary;
        }
    }

    public virtual FreeFormSettingsChanger FFSettingsChanger => _freeFormSettingsChanger;

    public virtual Viewer Viewer => GetScene();

    public virtual Matrix4 PostAlignmentTransform => _postAlignmentTransform;

    public virtual Matrix4 PostAlignmentTransformInverse => _postAlignmentTransformInverse;

    public virtual List<ModelBase> ModelBases
    {
        get
        {
            // ModelBases and BaseModels create empty lists on first access, so cleanup can always
            // enumerate them.
            if (_model_bases == null)
            {
                _model_bases = new List<ModelBase>();
            }
            return _model_bases;
        }
    }

    public virtual List<ToothPart> BaseModels
    {
        get
        {
            if (_base_models == null)
            {
                _base_models = new List<ToothPart>();
            }
            return _base_models;
        }
    }

    public bool HasAttachmentsForGuideLayers
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            // Reports whether the jaw's surgical guide data has attachments for any layer; it is
            // false without a jaw or surgical guide data.
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null && GetJaw().SurgicalGuideData.HasAttachmentsForSurgicalGuideLayers)
            {
                return true;
            }
            GC.KeepAlive(this);
            return false;
        }
    }

    protected void OnVisibilityChanged(ViewerObject obj)
    {
        if (obj != null && !obj.IsDisposedViewerObject && GetScene() != null)
        {
            // Only the merged tray-and-fixation part type drives the highlighter boxes: they take
            // its visibility, and a redraw is requested.
            if (_detachedPartsBoxes != null && ((ToothPart)obj).PartType == ToothPartType.SurgicalGuideMergedTrayAndFixationGuide)
            {
                foreach (BoxObject detachedPartsBox in _detachedPartsBoxes)
                {
                    ((ViewerObject)detachedPartsBox).Visible = obj.Visible;
                }
                GetScene().EnforceDrawSoon();
            }
            GC.KeepAlive(this);
        }
    }

    protected SurgicalGuideTextAttachment RestoreTextAttachmentFromSurgicalGuideLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer, ModelBuilderSettings.TextAttachment attachment)
    {
        if (layer == null || attachment == null)
        {
            GC.KeepAlive(this);
            return null;
        }
        // Works only for layers mapped to a model base; otherwise it returns null.
        Dictionary<SurgicalGuideData.SurgicalGuideLayerInformation, ModelBase> surgicalGuideLayersToModelBases = _surgicalGuideLayersToModelBases;
        if (surgicalGuideLayersToModelBases != null && surgicalGuideLayersToModelBases.ContainsKey(layer))
        {
            ModelBase associatedModelBase = _surgicalGuideLayersToModelBases[layer];
            ObjectPartInfo closestPartInfo = null;
            double minDistance = double.MaxValue;
            // The candidates are the layer's contained parts plus the objects of every attachment
            // component bound to the layer's model base.
            List<ViewerObject> attachmentObjectsForCurrentLayer = layer.GetContainedParts().Cast<ViewerObject>().ToList();
            foreach (ModelAttachment modelAttachment in _modelAttachments)
            {
                foreach (ModelAttachment.Component component in modelAttachment.Components)
                {
                    if (object.ReferenceEquals(associatedModelBase, component.AssociatedBase))
                    {
                        attachmentObjectsForCurrentLayer.Add(((ModelPart)component).Object);
                    }
                }
            }
            foreach (ViewerObject attachmentObject in attachmentObjectsForCurrentLayer)
            {
                // The anchor point is moved by the layer's post-alignment transform, then the
                // nearest point on each candidate is compared. The object with the smallest
                // distance supplies the part info.
                Vec3 pointFromRawModelTextCoordinates2 = layer.PostAlignmentTransformForModelAttachments * attachment.AnchorPoint;
                ObjectPartInfo partDetails = attachmentObject.findNearestPoint(pointFromRawModelTextCoordinates2);
                if (partDetails != null)
                {
                    Vec3 pointOnObject2 = partDetails.LocationGlobal;
                    Vec3 pointFromRawModelTextCoordinates3 = layer.PostAlignmentTransformForModelAttachments * attachment.AnchorPoint;
                    double distance = pointOnObject2.distanceTo(pointFromRawModelTextCoordinates3);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closestPartInfo = partDetails;
                    }
                }
            }
            if (closestPartInfo != null)
            {
                string font = attachment.Font;
                float thickness = (float)attachment.Thickness;
                float size = (float)attachment.Size;
                string text = attachment.Text;
                // The restored attachment starts hidden and is placed at the closest point using
                // the layer transform and the jaw's model builder settings.
                SurgicalGuideTextAttachment restoredAttachment = new SurgicalGuideTextAttachment(GetScene(), layer.PostAlignmentTransformForModelAttachments, text, size, thickness, font);
                restoredAttachment.SetVisible(visible: false);
                restoredAttachment.Restore(closestPartInfo, attachment, layer.PostAlignmentTransformForModelAttachments);
                restoredAttachment.UpdateTextPosition(closestPartInfo, GetJaw().ModelBuilderSettings);
                GC.KeepAlive(this);
                return restoredAttachment;
            }
            // No candidate yielded a nearest point, so nothing is restored.
            return null;
        }
        GC.KeepAlive(this);
        return null;
    }

    protected unsafe void CleanUp()
    {
        // Native memory is released first through aurj and then delete, and the pointer is cleared
        // so repeated calls do nothing.
        ModelAttachments* attachment_manager = _attachment_manager;
        if (attachment_manager != null)
        {
            ModelAttachments* s = attachment_manager;
            Module1.aurj(s);
            Module1.delete((void*)s, 368uL);
            _attachment_manager = null;
        }
        // Each managed helper is disposed and set to null so a later CleanUp or Dispose skips it.
        // RemoveModelBaseInformation then runs last.
        _freeFormSettingsChanger?.Dispose();
        _freeFormSettingsChanger = null;
        _undoRedoInformationForAttachments?.Dispose();
        _undoRedoInformationForAttachments = null;
        if (_attachmentControllerManager != null)
        {
            (_attachmentControllerManager as IDisposable)?.Dispose();
            _attachmentControllerManager = null;
        }
        RemoveModelBaseInformation();
    }

    protected void RemoveModelBaseInformation()
    {
        foreach (ToothPart baseModel in BaseModels)
        {
            // Each base model is removed from its owner before it is disposed, and both lists are
            // emptied afterwards.
            baseModel.RemovePart();
            baseModel?.Dispose();
        }
        BaseModels.Clear();
        if (ModelBases != null)
        {
            foreach (ModelBase modelBase in ModelBases)
            {
                (modelBase as IDisposable)?.Dispose();
            }
            ModelBases.Clear();
        }
        // The layer maps are cleared as well, so RestoreTextAttachmentFromSurgicalGuideLayer finds
        // no mapping until they are rebuilt.
        _surgicalGuideLayersToModelBases?.Clear();
        _surgicalGuideLayersToBaseModels?.Clear();
        GC.KeepAlive(this);
    }

    protected ToothPartType GetBaseMeshTypeForLayer(SurgicalGuideData.SurgicalGuideLayerInformation layer, SurgicalGuideDesignInformation sgdi, SurgicalGuideDesignInformation sgdiFixationGuide, ref bool mergeForFixationGuide)
    {
        // Returns the part type the layer's guide is designed on; ToothPartType.None comes back
        // when the layer or the design information is missing.
        if (layer == null || sgdi == null)
        {
            return ToothPartType.None;
        }
        // Without fixation guide design information, the surgical guide's design part type is used
        // and the flag is not touched.
        if (sgdiFixationGuide == null)
        {
            ToothPartType designPartType = sgdi.PartUsedForGuideDesign.PartType;
            GC.KeepAlive(this);
            return designPartType;
        }
        bool containsAnySurgicaGuideDesignedPart = layer.HasAnySurgicalGuideDesignedPart();
        bool containsAnyFixationGuideDesignedPart = layer.HasAnyFixationGuideDesignedPart();
        bool layerContainsAnyPartFromDenturePreparation = layer.HasAnyPossibleDenturePart();
        // Fixation-guide parts, or only denture-based fixation parts together with a denture part,
        // select the fixation guide design part and set mergeForFixationGuide. The flag is never
        // reset to false here, so callers must initialise it.
        if (containsAnyFixationGuideDesignedPart || (layer.HasOnlyPartsOfDentureBasedFixationGuide() && layerContainsAnyPartFromDenturePreparation))
        {
            mergeForFixationGuide = true;
            ToothPartType fixationDesignPartType = sgdiFixationGuide.PartUsedForGuideDesign.PartType;
            GC.KeepAlive(this);
            return fixationDesignPartType;
        }
        // Every remaining branch returns the surgical guide's design part type; only the fixation
        // case above differs.
        if (layerContainsAnyPartFromDenturePreparation && containsAnySurgicaGuideDesignedPart)
        {
            ToothPartType designPartType = sgdi.PartUsedForGuideDesign.PartType;
            GC.KeepAlive(this);
            return designPartType;
        }
        if (containsAnySurgicaGuideDesignedPart || layerContainsAnyPartFromDenturePreparation)
        {
            ToothPartType designPartType = sgdi.PartUsedForGuideDesign.PartType;
            GC.KeepAlive(this);
            return designPartType;
        }
        ToothPartType fallbackDesignPartType = sgdi.PartUsedForGuideDesign.PartType;
        GC.KeepAlive(this);
        return fallbackDesignPartType;
    }

    protected void CreateBackupInformation()
    {
        // Takes the snapshot only once per processor and only when surgical guide data exists.
        if (GetJaw() != null && GetJaw().SurgicalGuideData != null && !_isBackupCreated)
        {
            m_fixationGuideCreationForStaticJawIsRequestedBackup = GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw;
            m_fixationGuideCreationForMovingJawIsRequestedBackup = GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw;
            m_isEdentulousCaseWithoutAnchorPinsButUserProceedsBackup = GetJaw().SurgicalGuideData.IsEdentulousCaseWithoutAnchorPinsButUserProceeds;
            _cutIntersectingAreasBetweenStackedGuidesRequestedBackup = GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringMerging;
            _isBackupCreated = true;
        }
    }

    protected void RestoreBackupInformation()
    {
        if (GetJaw() != null && GetJaw().SurgicalGuideData != null && _isBackupCreated)
        {
            GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw = m_fixationGuideCreationForStaticJawIsRequestedBackup;
            GetJaw().SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw = m_fixationGuideCreationForMovingJawIsRequestedBackup;
            // A null edentulous backup becomes false, because this jaw property is written as a
            // plain bool.
            GetJaw().SurgicalGuideData.IsEdentulousCaseWithoutAnchorPinsButUserProceeds = m_isEdentulousCaseWithoutAnchorPinsButUserProceedsBackup ?? false;
            GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringMerging = _cutIntersectingAreasBetweenStackedGuidesRequestedBackup;
            // If there was no stored cut flag before, the stored cut target is cleared too, so
            // both getters fall back to their defaults again.
            if (!_cutIntersectingAreasBetweenStackedGuidesRequestedBackup.HasValue)
            {
                GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringMerging = null;
            }
            GC.KeepAlive(this);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // With disposing true, the return inside try skips the finalizer path below, while finally
        // still runs base.Dispose(true). Both paths detach the visibility handlers before the base
        // releases its resources.
        if (disposing)
        {
            try
            {
                ReleaseManagedState();
                return;
            }
            finally
            {
                base.Dispose(true);
            }
        }
        try
        {
            DetachFromMergedGuides();
        }
        finally
        {
            base.Dispose(false);
        }
    }
}
