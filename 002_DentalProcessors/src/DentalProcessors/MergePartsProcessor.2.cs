/*
 * Decides which teeth the merge step covers and with what priority, and supplies the helpers used
 * while merging tooth parts. It pulls bridge-connected, thimble-substructure-connected and
 * virtual-gingiva-connected teeth into the applicable set, and merges a single wax-up into a
 * merged part that is recorded in currentResults. It also cuts screw channels through
 * superstructures, checks merged meshes against bridge constraints and estimates dental-midline
 * directions. Undo support is split across calls: UndoActionStoreBackup captures the jaw's
 * workflow flags and ModelBuildingRequired, and UndoAction restores them.
 * CalculateEstimatedDirectionOfDentalMidlineIfRequired must run before
 * write_SubObject_EstimatedDirectionOfDentalMidline, since the latter only reads the stored
 * directions. The per-tooth thimble-pass flags in InThimbleCrownMergePassOfTeeth steer the
 * WillPart/WillToothModel decisions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using welnodor.Maintenance;

namespace DentalProcessors
{
    public partial class MergePartsProcessor : IProcessor, IProcessorWithWatchDog
    {
        public bool? DoNotMergeAgainWhenProcessorIsReattached;

        /// <summary>
        /// When true, the processor switches to a substructure-only mode. IsApplicableTooth then
        /// accepts only teeth with an abutment substructure or scanbody-combination part, and
        /// AddPossiblyApplicableConnectedTeeth skips the thimble, bridge and virtual-gingiva
        /// expansion. Null reads as false everywhere in the code shown.
        /// </summary>
        public bool? MergeSubstructuresLikeAbutmentsOnlyCase;

        /// <summary>
        /// Null is read inconsistently on purpose-neutral terms:
        /// AddPossiblyApplicableConnectedTeeth and the first pontic check in
        /// RequireProcessPonticModelToMergedToothAlways treat null as true, while the later check
        /// there treats null as false. AddPossiblyApplicableConnectedTeeth sets it to true once a
        /// virtual gingiva overlaps a neighbouring appliance.
        /// </summary>
        public bool? AllowPonticsWithVirtualGingivaBase;

        public bool? ThimbleCrownGingivaAdaptToCrownsQuestionAnswer;

        public bool? FreeformMergeWasTriggeredOnceAsDefaultStep;

        /// <summary>
        /// When true, IsApplicableTooth no longer rejects clique framework teeth that lack a
        /// prosthetic base, and GetApplicableTeeth skips the unmerged custom-bridge-bottom veto.
        /// </summary>
        public bool? PreliminaryBridgeMergingOnlyMode;

        /// <summary>
        /// Merged parts produced by RunOnWaxUp are appended here under a lock on the list itself,
        /// without duplicates; ClearReferences sets it to null on dispose, so it must not be used
        /// after disposal.
        /// </summary>
        public List<ToothPart> currentResults;

        /// <summary>
        /// Set to true after the first backup with a jaw present. From then on later backups keep
        /// the originally captured workflow flags, and UndoAction only restores them when this is
        /// true.
        /// </summary>
        protected bool? m_UndoActionStoreBackupStoredLastFlags;

        /// <summary>
        /// Captured from the jaw only while still null, so repeated backups keep the first seen
        /// value; ResetModelBuildingRequiredBeforeStart writes it back to the jaw and clears it.
        /// </summary>
        protected bool? m_ModelBuildingRequiredBeforeStart;

        /// <summary>
        /// This field and the three after it hold jaw workflow flags captured by
        /// UndoActionStoreBackup and written back by UndoAction.
        /// </summary>
        protected bool? m_ThimbleCrownWorkflowTriggeredByUserBeforeStart;

        protected bool? m_OverdentureWorkflowTriggeredByUserBeforeStart;

        protected bool? m_VirtualPreparationWorkflowTriggeredByUser;

        protected bool? m_OrthoWorkflowTriggeredByUser;

        protected bool m_IOSaveErrorOccured;

        public bool? AutoBackAfterReattach;

        /// <summary>
        /// Only read through WasCanceled; Cancel does not set it.
        /// </summary>
        protected bool m_WasCanceled;

        /// <summary>
        /// Readonly and created first in the constructor so it exists even when later constructor
        /// steps throw.
        /// </summary>
        protected readonly Dictionary<int, int> currentAttachmentConnections;

        /// <summary>
        /// Set to null by ClearReferences during disposal.
        /// </summary>
        public List<KeyValuePair<WeakReferenceT<ToothPart>, Type>> m_SupraStructureAllowedForTheseParts;

        protected bool m_MergeMeshesForMilling;

        /// <summary>
        /// Polled for CancellationPending in RunOnWaxUp; replaceable through the WatchDog property.
        /// </summary>
        protected AsyncOperationWatchDog m_WatchDog;

        /// <summary>
        /// Volatile so that Cancel, which may be called from another thread, is seen by code
        /// reading IsRunning; Cancel only ever sets it to false.
        /// </summary>
        protected volatile bool m_IsRunning;

        protected static int m_LastRunId;

        /// <summary>
        /// Holds disposable drawing and viewer objects per tooth part;
        /// ClearTemporaryCachesForThisProcessorControlRun disposes both halves of each entry and
        /// empties it under a lock on the dictionary.
        /// </summary>
        protected Dictionary<ToothPart, KeyValuePair<SplineCurveDrawingInterface, ViewerObject>> _MergeBiteSplintPrepareBiteSplintToothTrimmingCache;

        /// <summary>
        /// Filled by CalculateEstimatedDirectionOfDentalMidlineIfRequired and read when writing
        /// midline sub-object data; null when no estimate was made for that jaw.
        /// </summary>
        protected Vec3? m_EstimatedDirectionOfDentalMidlineUpperJaw;

        protected Vec3? m_EstimatedDirectionOfDentalMidlineLowerJaw;

        /// <summary>
        /// Same shape as the result of CheckMergedMeshForBridgeConstraints: bridges paired with
        /// their sampled thickness errors. Cleared on dispose.
        /// </summary>
        public List<KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>> m_bridgeconstraintproblems;

        /// <summary>
        /// Per-tooth flag for the thimble crown merge pass. A missing dictionary or a missing tooth
        /// both read as null, which WillToothModelBeInMergedInVirtualGingivaNow treats differently
        /// from false.
        /// </summary>
        protected Dictionary<Tooth, bool?> InThimbleCrownMergePassOfTeeth;

        protected bool? InThimbleCrownMergePassOfTeethOver;

        public MergePartsProcessor()
        {
            // Assigned before the try block, so the readonly dictionary is present even if a later
            // step throws.
            currentAttachmentConnections = new Dictionary<int, int>();
            // Stays false unless every initialisation step completes; the finally block uses it to
            // release base resources when construction fails, and the exception still propagates.
            bool finalizeCalled = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.MergePartsProcessorControl";
                SetJawNeedSaveSceneFlagAfterAccept = true;
                MultithreadAction = false;
                m_IsRunning = false;
                m_WatchDog = new AsyncOperationWatchDog();
                m_MergeMeshesForMilling = true;
                currentResults = new List<ToothPart>();
                // Jaw movement is allowed unless the application setting locks it for the whole
                // merge step.
                JawMovementAllowed = !Config.ApplicationSettings.MergePartsJawMovementLockAllTime;
                // The async run shows no busy control, can be cancelled, does not render copies of
                // modified parts and blocks jaw movement while it runs.
                AsyncSettings.ShowBusyControlWhileRunning = false;
                AsyncSettings.EnableCancel = true;
                AsyncSettings.RenderCopiesForModifiedParts = false;
                AsyncSettings.EnableJawMovement = false;
                // Explicitly false rather than null, so the wizard does not move on to the other
                // jaw by default after this step.
                ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = new bool?(false);
                GC.KeepAlive(this);
                finalizeCalled = true;
            }
            finally
            {
                // Reached only when an initialisation step above threw, so the partly built object
                // releases its base resources before the exception leaves the constructor.
                if (!finalizeCalled)
                {
                    base.Dispose(true);
                }
            }
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            // Always false, so closing the wizard never accepts the merge result automatically.
            return new bool?(false);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // All merged types plus the types saved without merging, with surgical-guide merged
            // types removed; a type in both the surgical-guide set and the saved-without-merging
            // set is therefore excluded too.
            ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.MergedParts.Join(ToothPartTypeCollection.PartsThatAreSavedWithoutMerging).Minus(ToothPartTypeCollection.SurgicalGuideMergedParts);
            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // The gingiva inner level values and the settings for cutting the abutment screw
            // channel through the superstructure, which
            // CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure
            // reads per tooth.
            return new ConstructionParamCollection(ConstructionParam.GingivaInnerLevel, ConstructionParam.GingivaInnerLevelSaved, ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMode, ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameter, ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameterFeaturePossible, ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameterFeaturePossibleImplantLength);
        }

        public virtual ToothPartTypeCollection GetUndercutVisualizationParts()
        {
            ToothPartTypeCollection result;
            // With the setting off an empty collection is returned, so GetModifiedPartsIndirectly
            // adds nothing for undercuts.
            if (Config.ApplicationSettings.VisualizeUndercutsInMergeStep)
            {
                result = ToothPartTypeCollection.Preparations;
            }
            else
            {
                result = new ToothPartTypeCollection();
            }
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.GingivaInner, ToothPartType.CopyDiagnostics, ToothPartType.AbutmentCutScrewChannel);
            // Preparations join the indirect list only when undercut visualisation is on in the
            // merge step.
            toothPartTypeCollection.AddRange(GetUndercutVisualizationParts());
            GC.KeepAlive(this);
            return toothPartTypeCollection;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection mergePartsProcessorInput = ToothPartTypeCollection.MergePartsProcessorInput;
            GC.KeepAlive(this);
            return mergePartsProcessorInput;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection none = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return none;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool AlwaysKeepThisExistingMergedPart(ToothPart tp)
        {
            // A null part or a part without a tooth is never kept.
            if (tp != null && tp.Tooth != null)
            {
                // Parts saved without merging are always kept, before any of the adaptation checks
                // below are made.
                if (ToothPartTypeCollection.PartsThatAreSavedWithoutMerging.Contains(tp.PartType))
                {
                    GC.KeepAlive(this);
                    return true;
                }
                // True only when the setting routes partial-framework bridges through the
                // adapt-tooth-pocket workflow, the part is a merged bridge or wax-up, and its
                // tooth is a partial framework.
                bool isPartialFrameworkBridge = Config.ApplicationSettings.PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges && ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(tp.PartType) && tp.Tooth.ReconstructionType == ReconstructionType.PartialFramework;
                // Applies to prosthetic tooth bottoms and such partial-framework bridges whose
                // tooth has a PrepareGingiva and that one of the three prosthetic-base adaptation
                // processors has already touched.
                if ((tp.PartType == ToothPartType.ProstheticToothBottom || isPartialFrameworkBridge) && tp.Tooth[ToothPartType.PrepareGingiva] != null && (tp.GetProcessorsUsed(typeof(AdaptProstheticBaseProcessor)) || tp.GetProcessorsUsed(typeof(AdaptProstheticBaseForMergedTeethProcessor)) || tp.GetProcessorsUsed(typeof(AdaptProstheticBaseForPartialFrameworkProcessor))))
                {
                    bool keep = true;
                    // A positive adapted marker keeps the part outright. Otherwise the part is
                    // kept when it may have been changed by other processors. If not, only a
                    // partial-framework bridge whose last-changed marker is present (anything but
                    // the -100 default) is kept. Example: a non-bridge bottom with no marker and
                    // no reported change gives keep = false and falls through.
                    int? mesh_Int = tp.GetMeshData_Int("ProstheticToothIsAdapted");
                    if (mesh_Int.GetValueOrDefault(0) <= 0)
                    {
                        bool? flag = ProstheticToothPlacementProcessor.WasProstheticToothPossiblyChangedByProcessors(tp, true);
                        if (!flag.GetValueOrDefault(false))
                        {
                            keep = isPartialFrameworkBridge && tp.GetMeshData_Int("AdaptToProstheticBaseBridgeAsInputAppliedOnceToBaseMeshLastChangedTIMEVALUEBridge").GetValueOrDefault(-100) != -100;
                        }
                    }
                    if (keep)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                // Pontics are kept when either bridge-surface or bridge-bottom generation in the
                // adaptation processor recorded success with a positive value.
                if (tp.PartType == ToothPartType.ProstheticBridgePontic)
                {
                    int? mesh_Int3 = tp.GetMeshData_Int("AdaptProstheticBaseProcessorGenerateMergedBridgesByConnectingSurfacesSucceded");
                    if (mesh_Int3.GetValueOrDefault(0) > 0 || tp.GetMeshData_Int("AdaptProstheticBaseProcessorRunProstheticBridgeBottomGenerationSucceded").GetValueOrDefault(0) > 0)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                // No rule matched; the existing merged part may be replaced.
                return false;
            }
            GC.KeepAlive(this);
            return false;
        }

        public unsafe void AddPossiblyApplicableConnectedTeeth()
        {
            // With no applicable teeth nothing is added and no bridge search runs.
            if (ApplicableTeeth != null && ApplicableTeeth.Count > 0)
            {
                // Initial bridge groups from the current applicable teeth; recomputed below
                // whenever teeth are added so that later phases see the enlarged groups.
                List<ToothList> list = FindBridgesToMerge(ApplicableTeeth, false);
                // Substructure-only mode skips both expansion phases inside the try block.
                if (!MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                {
                    try
                    {
                        // Phase one: every tooth of every part in a thimble substructure group
                        // that is not yet applicable is added, so a group started from one tooth
                        // pulls in its whole chain.
                        List<List<ToothPart>> list2 = MergePartsProcessor.FindThimbleSubstructureBridgesToMerge(ApplicableTeeth);
                        if (list2 != null)
                        {
                            bool flag = false;
                            foreach (List<ToothPart> list3 in list2)
                            {
                                foreach (ToothPart toothPart in list3)
                                {
                                    foreach (Tooth tooth in toothPart.Teeth)
                                    {
                                        if (!ApplicableTeeth.Contains(tooth))
                                        {
                                            int toothNumber = tooth.ToothNumber;
                                            Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth because of a thimble substructure bridge connection:" + toothNumber.ToString());
                                            base.AddPossiblyApplicableTooth(tooth);
                                            flag = true;
                                        }
                                    }
                                }
                            }
                            // Bridge groups are searched again from ApplicableTeeth because
                            // thimble teeth may have joined new bridges.
                            if (flag)
                            {
                                list = FindBridgesToMerge(ApplicableTeeth, false);
                            }
                        }
                        // Phase two: each tooth of each bridge group that is missing is added,
                        // then the groups are rebuilt once more.
                        if (list != null && list.Count > 0 && !MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                        {
                            bool flag2 = false;
                            foreach (List<Tooth> list4 in list)
                            {
                                foreach (Tooth tooth2 in list4)
                                {
                                    if (!ApplicableTeeth.Contains(tooth2))
                                    {
                                        int toothNumber = tooth2.ToothNumber;
                                        Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth because of a bridge connection:" + toothNumber.ToString());
                                        base.AddPossiblyApplicableTooth(tooth2);
                                        flag2 = true;
                                    }
                                }
                            }
                            if (flag2)
                            {
                                list = FindBridgesToMerge(ApplicableTeeth, false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in either expansion phase is reported and the method continues
                        // with whatever bridge list it holds at that point.
                        ErrorReporting.HandleException(new Exception("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth Preamble", ex), true);
                    }
                }
                // Phase three works on the final bridge groups, whether or not the expansion
                // phases ran.
                if (list != null && list.Count > 0)
                {
                    if (!MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                    {
                        // Bridge groups that share a virtual gingiva are joined into one group in
                        // place before the gingiva overlap check runs.
                        this.ConnectBridgesToMergeByVirtualGingivaBase(ApplicableTeeth, list);
                    }
                    List<ToothPart> list5 = new List<ToothPart>();
                    foreach (List<Tooth> list6 in list)
                    {
                        foreach (Tooth tooth3 in list6)
                        {
                            // Null counts as true here, so the virtual-gingiva check runs unless
                            // pontics on virtual gingiva were explicitly forbidden.
                            if (!MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && AllowPonticsWithVirtualGingivaBase.GetValueOrDefault(true))
                            {
                                ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.Appliance, ToothPartType.VirtualPreparationMargin);
                                // PrepareGingiva is preferred; the bridge virtual gingiva is the
                                // fallback. A tooth with neither, or with an empty mesh, is
                                // skipped by continue, which also skips the add at the end of this
                                // loop body for that tooth.
                                ToothPart toothPart2 = tooth3.GetPartByType(ToothPartType.PrepareGingiva);
                                if (toothPart2 == null)
                                {
                                    toothPart2 = tooth3[ToothPartType.PrepareVirtualGingivaForBridgesAsModelBase];
                                    if (toothPart2 == null)
                                    {
                                        continue;
                                    }
                                }
                                if (toothPart2.TriangleCount == 0)
                                {
                                    continue;
                                }
                                // Each gingiva part is handled once, tracked in list5, and teeth
                                // that already carry a base model are excluded.
                                if (toothPart2 != null && !list5.Contains(toothPart2) && tooth3.GetPartByType(new ToothPartTypeCollection(ToothPartType.ToothBaseModel, ToothPartType.ToothBaseModelLower)) == null)
                                {
                                    // Meshes are moved into jaw coordinates before the native
                                    // overlap test so the two meshes are compared in the same
                                    // frame.
                                    toothPart2.ApplyTransformationToMeshUsingJawMatrix();
                                    list5.Add(toothPart2);
                                    foreach (Tooth tooth4 in toothPart2.Teeth)
                                    {
                                        // Only teeth that share this gingiva but are not yet
                                        // applicable are tested; the overlap decides whether they
                                        // join.
                                        if (!ApplicableTeeth.Contains(tooth4))
                                        {
                                            ToothPart toothPart3 = tooth4.GetPartByType(toothPartTypeCollection);
                                            if (toothPart3 != null && toothPart3.TriangleCount > 0)
                                            {
                                                toothPart3.ApplyTransformationToMeshUsingJawMatrix();
                                                IMesh* mesh = (IMesh*)toothPart3.GetMesh();
                                                // An appliance or virtual preparation margin that
                                                // overlaps the gingiva marks the neighbour as
                                                // connected, so it is added and pontics on virtual
                                                // gingiva become explicitly allowed for the rest of
                                                // the run.
                                                if (MeshNativeFunctions.MeshesOverlap((IMesh*)toothPart2.GetMesh(), mesh, 0L, 0.5f) && !ApplicableTeeth.Contains(tooth4))
                                                {
                                                    AllowPonticsWithVirtualGingivaBase = new bool?(true);
                                                    int toothNumber = tooth4.ToothNumber;
                                                    Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth because of virtual gingiva :" + toothNumber.ToString());
                                                    base.AddPossiblyApplicableTooth(tooth4);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Finally the bridge tooth itself is added if any earlier phase has
                            // not already added it.
                            if (!ApplicableTeeth.Contains(tooth3))
                            {
                                Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth :" + tooth3);
                                base.AddPossiblyApplicableTooth(tooth3);
                            }
                        }
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        public static ToothPart GetThimbleCrownShapeToMerge(Tooth t)
        {
            // An untrimmed thimble shape with zero triangles is treated as absent.
            ToothPart toothPart = t[ToothPartType.UntrimmedThimbleCrownShape];
            if (toothPart != null && toothPart.TriangleCount == 0)
            {
                toothPart = null;
            }
            // A tooth-level design mode of 0 falls back to the application default. Example: tooth
            // value 0 and default 2 give num = 2, so the appliance fallback below is allowed; a
            // negative mode blocks it unless the always-create setting is on.
            int num = t.GetConstructionParamAsInteger(ConstructionParam.ThimbleCrownDesignMode, 0);
            if (num == 0)
            {
                num = Config.ApplicationSettings.ThimbleCrownDesignModeDefault;
            }
            if (toothPart == null)
            {
                if (Config.ApplicationSettings.ThimbleCrownMergePartsAlwaysCreateMergedThimbleSubstructure || num > 0)
                {
                    // Fallback shape: the appliance, else the precut appliance, used only when it
                    // is a pre-reduced thimble crown and the tooth also has a PrepareGingiva.
                    ToothPart toothPart2 = t[ToothPartType.Appliance];
                    if (toothPart2 == null)
                    {
                        toothPart2 = t[ToothPartType.PrecutAppliance];
                    }
                    if (toothPart2 != null && (bool)LoadToothmodelProcessor.IsPrereducedThimbleCrown(toothPart2) && t.GetPartByType(ToothPartType.PrepareGingiva) != null)
                    {
                        toothPart = toothPart2;
                    }
                }
            }
            return toothPart;
        }

        /// <summary>
        /// Returns a list of groups, each group a list of parts that belong to one thimble
        /// substructure bridge. It starts with one group per tooth with a thimble shape, grows the
        /// groups until nothing changes, and ends by sorting each group along the jaw.
        /// </summary>
        public static List<List<ToothPart>> FindThimbleSubstructureBridgesToMerge(List<Tooth> StartingFromTheseTeeth)
        {
            List<List<ToothPart>> list = new List<List<ToothPart>>();
            // Null or empty input, or input without any thimble shape, gives an empty list.
            if (StartingFromTheseTeeth == null || StartingFromTheseTeeth.Count == 0)
            {
                return list;
            }
            foreach (Tooth t in StartingFromTheseTeeth)
            {
                ToothPart thimbleCrownShapeToMerge = MergePartsProcessor.GetThimbleCrownShapeToMerge(t);
                if (thimbleCrownShapeToMerge != null)
                {
                    List<ToothPart> item = new List<ToothPart>
                    {
                        thimbleCrownShapeToMerge
                    };
                    list.Add(item);
                }
            }
            if (list.Count == 0)
            {
                return list;
            }
            // Fixed-point loop: a pass that adds or joins anything sets flag, and passes repeat
            // until one pass changes nothing.
            bool flag;
            do
            {
                flag = false;
                for (int num = 0; num < list.Count; num++)
                {
                    List<ToothPart> list2 = list[num];
                    List<ToothPart> list3 = new List<ToothPart>();
                    foreach (ToothPart toothPart in list2)
                    {
                        // From a gingiva part, each tooth it spans contributes its thimble shape.
                        // If the tooth has none, its appliance, precut appliance, virtual
                        // preparation margin or prep area is used, in that order.
                        if (toothPart.PartType == ToothPartType.PrepareGingiva || toothPart.PartType == ToothPartType.PrepareFullyGingiva)
                        {
                            foreach (Tooth tooth in toothPart.Teeth)
                            {
                                ToothPart thimbleCrownShapeToMerge2 = MergePartsProcessor.GetThimbleCrownShapeToMerge(tooth);
                                if (thimbleCrownShapeToMerge2 != null)
                                {
                                    if (!list2.Contains(thimbleCrownShapeToMerge2))
                                    {
                                        list3.Add(thimbleCrownShapeToMerge2);
                                    }
                                }
                                else
                                {
                                    ToothPart toothPart2 = tooth[ToothPartType.Appliance];
                                    if (toothPart2 == null)
                                    {
                                        toothPart2 = tooth[ToothPartType.PrecutAppliance];
                                    }
                                    if (toothPart2 == null)
                                    {
                                        toothPart2 = tooth[ToothPartType.VirtualPreparationMargin];
                                    }
                                    if (toothPart2 == null)
                                    {
                                        toothPart2 = tooth[ToothPartType.PrepArea];
                                    }
                                    if (toothPart2 != null && !list2.Contains(toothPart2))
                                    {
                                        list3.Add(toothPart2);
                                    }
                                }
                            }
                        }
                        else if (toothPart.PartType == ToothPartType.Connector)
                        {
                            // A connector reached from one end contributes its other end, which
                            // lets a group walk across connector chains.
                            ConnectorPart connectorPart = toothPart as ConnectorPart;
                            if (connectorPart != null)
                            {
                                if (list2.Contains(connectorPart.Part1) && !list2.Contains(connectorPart.Part2))
                                {
                                    list3.Add(connectorPart.Part2);
                                }
                                else if (list2.Contains(connectorPart.Part2) && !list2.Contains(connectorPart.Part1))
                                {
                                    list3.Add(connectorPart.Part1);
                                }
                            }
                        }
                        else if (toothPart.Teeth.Count == 1)
                        {
                            // A single-tooth part contributes its own connectors and its tooth's
                            // gingiva, fully gingiva preferred over PrepareGingiva. Multi-tooth
                            // parts that are neither gingiva nor connector add nothing.
                            Tooth tooth2 = toothPart.Tooth;
                            foreach (ToothPart connectorCandidate in tooth2.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Connector)))
                            {
                                ConnectorPart connectorPart2 = connectorCandidate as ConnectorPart;
                                if (connectorPart2 != null && !list2.Contains(connectorPart2) && (connectorPart2.Part1 == toothPart || connectorPart2.Part2 == toothPart))
                                {
                                    list3.Add(connectorPart2);
                                }
                            }
                            ToothPart toothPart5 = tooth2[ToothPartType.PrepareFullyGingiva];
                            if (toothPart5 == null)
                            {
                                toothPart5 = tooth2[ToothPartType.PrepareGingiva];
                            }
                            if (toothPart5 != null && !list2.Contains(toothPart5))
                            {
                                list3.Add(toothPart5);
                            }
                        }
                    }
                    // Candidates are applied after the scan of list2, so list2 is not changed
                    // while it is being enumerated.
                    if (list3.Count > 0)
                    {
                        foreach (ToothPart toothPart3 in list3)
                        {
                            if (!list2.Contains(toothPart3))
                            {
                                bool flag2 = false;
                                // A candidate already owned by another group causes that group to
                                // be folded into the current one, which joins bridges that were
                                // found from different starting teeth. Example: teeth 11 and 12
                                // share one gingiva G; group {S11} gains G, and on the next pass G
                                // leads to S12, so group {S12} is absorbed.
                                for (int num2 = 0; num2 < list.Count; num2++)
                                {
                                    if (num2 == num)
                                    {
                                        continue;
                                    }
                                    List<ToothPart> list4 = list[num2];
                                    if (list4.Contains(toothPart3))
                                    {
                                        flag2 = true;
                                        foreach (ToothPart toothPart4 in list4)
                                        {
                                            if (!list2.Contains(toothPart4))
                                            {
                                                list2.Add(toothPart4);
                                            }
                                        }
                                        // Removing a group in front of the current index shifts
                                        // the current group down by one, so num is decremented to
                                        // keep pointing at the same list.
                                        list.RemoveAt(num2);
                                        if (num2 < num)
                                        {
                                            num--;
                                        }
                                    }
                                }
                                if (flag2)
                                {
                                    flag = true;
                                    continue;
                                }
                                // A candidate that belongs to no other group is simply appended.
                                list2.Add(toothPart3);
                                flag = true;
                            }
                        }
                    }
                }
            }
            while (flag);
            for (int num3 = 0; num3 < list.Count; num3++)
            {
                // Parts in each group are ordered along the jaw before being returned.
                ToothSorter.SortTeethAlongJaw(list[num3]);
            }
            return list;
        }

        public virtual bool? RequireProcessPonticModelToMergedToothAlways(Tooth t)
        {
            // A tooth with a connector gets null, which no caller shown treats as true.
            if (t[ToothPartType.Connector] != null)
            {
                GC.KeepAlive(this);
                return default(bool?);
            }
            // Teeth with both a prepared prosthetic base and a prep area are never processed as
            // single pontics.
            if (t[ToothPartType.PrepProstheticBase] != null && t[ToothPartType.PrepArea] != null)
            {
                GC.KeepAlive(this);
                return new bool?(false);
            }
            // Single pontic over virtual gingiva: allowed when the setting is on, the
            // substructure-only mode is off, pontics on virtual gingiva are not forbidden (null
            // counts as allowed), the tooth has a gingiva, a virtual margin or appliance, an
            // uncorrected implant type and no prepared prosthetic base.
            if (Config.ApplicationSettings.MergePartsAllowMergingSinglePonticsWhenVirtualGingivaExists && !MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && AllowPonticsWithVirtualGingivaBase.GetValueOrDefault(true) && (t[ToothPartType.PrepareGingiva] != null || t[ToothPartType.PrepareFullyGingiva] != null) && (t[ToothPartType.VirtualPreparationMargin] != null || t[ToothPartType.Appliance] != null) && t.ImplantType == ImplantType.UnCorrected && t[ToothPartType.PrepProstheticBase] == null)
            {
                GC.KeepAlive(this);
                return new bool?(true);
            }
            // Here null counts as not allowed, so this block runs unless pontics on virtual
            // gingiva were explicitly set to true and a PrepareGingiva exists.
            if (!AllowPonticsWithVirtualGingivaBase.GetValueOrDefault(false) || t[ToothPartType.PrepareGingiva] == null)
            {
                bool flag = false;
                AdaptToGingivaHardDirectCutMode constructionParamAsEnum = t.GetConstructionParamAsEnum<AdaptToGingivaHardDirectCutMode>(ConstructionParam.AdaptToGingivaHardDirectCutMode, AdaptToGingivaHardDirectCutMode.HardDirectCut_OffDisabling);
                // The hard direct cut mode qualifies either when it is restricted to pontics, or
                // when it is at its default disabling value on a fixed-partial-denture pontic.
                if (constructionParamAsEnum == AdaptToGingivaHardDirectCutMode.HardDirectCut_AllowedOnlyForPontics || (t.ReconstructionType == ReconstructionType.FixedPartialDenture_Pontic && constructionParamAsEnum == AdaptToGingivaHardDirectCutMode.HardDirectCut_OffDisabling))
                {
                    flag = true;
                }
                if (!Config.ApplicationSettings.MergePartsAllowMergingSinglePontics && !(Config.ApplicationSettings.MergePartsAllowMergingSinglePonticsInAdaptToGingivaHardDirectCutMode && flag))
                {
                    // Without a single-pontic setting that applies, merging is still allowed when
                    // the partial-framework setting is on and some tooth of the jaw is a partial
                    // framework. Example: a jaw with no partial-framework tooth returns false.
                    if (Config.ApplicationSettings.MergePartsAllowMergingSinglePonticsWhenPartialFrameworkExists && t.Jaw != null)
                    {
                        bool flag2 = false;
                        foreach (Tooth tooth in t.Jaw.Teeth)
                        {
                            flag2 = tooth.ReconstructionType == ReconstructionType.PartialFramework;
                            if (flag2)
                            {
                                break;
                            }
                        }
                        if (!flag2)
                        {
                            GC.KeepAlive(this);
                            return new bool?(false);
                        }
                    }
                    else
                    {
                        // Reached when the partial-framework setting is off or the tooth has no
                        // jaw.
                        return new bool?(false);
                    }
                }
            }
            // Every check either passed or did not apply, so the pontic is merged.
            return new bool?(true);
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Recorded up front because the last step lowers the priority of thimble teeth that
            // lack a PrepareGingiva.
            bool hasThimbleCrownShape = t[ToothPartType.UntrimmedThimbleCrownShape] != null;
            // Prepared prosthetic base plus prep area; several checks below exempt such teeth.
            bool flag = t[ToothPartType.PrepProstheticBase] != null && t[ToothPartType.PrepArea] != null;
            // Both of these bridge reconstruction types are always rejected; every other type goes
            // through the checks below.
            if (t.ReconstructionType != ReconstructionType.Bridge_WaxUpBridge2 && t.ReconstructionType != ReconstructionType.Bridge_Bridge1)
            {
                if (!flag)
                {
                    // Denture and framework teeth without the prepared base are rejected unless
                    // they carry a base model or a connector, or
                    // RequireProcessPonticModelToMergedToothAlways returns true.
                    if (t.ReconstructionType == ReconstructionType.FullDenture_ProsthesisHolderBar || t.ReconstructionType == ReconstructionType.FullDenture_MetalBase || t.ReconstructionType == ReconstructionType.PartialDenture_FrameworkPin_SplintOrCromePlast || t.ReconstructionType == ReconstructionType.PartialDenture_FrameworkTelescope || t.ReconstructionType == ReconstructionType.PartialFramework)
                    {
                        if (t[ToothPartType.ToothBaseModel] == null && t[ToothPartType.ToothBaseModelLower] == null && t[ToothPartType.Connector] == null && !RequireProcessPonticModelToMergedToothAlways(t).GetValueOrDefault(false))
                        {
                            GC.KeepAlive(this);
                            return new bool?(false);
                        }
                    }
                }
                // In substructure-only mode a tooth needs an abutment substructure or a
                // scanbody-combination part.
                if (MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && t[ToothPartType.AbutmentSubstructure] == null && t[ToothPartType.ImplantSubstructure3ShapeScanbodyCombination] == null)
                {
                    bool? flag3 = new bool?(false);
                    GC.KeepAlive(this);
                    return flag3;
                }
                // The bridge search covers all trial teeth, so a tooth can be rejected because of
                // another tooth in its bridge.
                List<ToothList> list = ToothSorter.FindBridges(tryTeeth, false);
                if (!t.ImplantTypeHasAbutment && !flag)
                {
                    foreach (ToothList toothList in list)
                    {
                        if (toothList.Contains(t))
                        {
                            foreach (Tooth tooth in toothList)
                            {
                                // A non-abutment tooth is rejected when any tooth of its bridge
                                // has a crown-bottom abutment substructure but no junction-based
                                // crown bottom.
                                if (tooth[ToothPartType.AbutmentSubstructure] != null && tooth[ToothPartType.AbutmentSubstructure].GetProcessorsUsed(typeof(CrownBottomProcessor)) && tooth[ToothPartType.JunctionBasedCrownBottom] == null)
                                {
                                    GC.KeepAlive(this);
                                    return new bool?(false);
                                }
                            }
                        }
                    }
                }
                // Prosthesis holders need an implant sub part; priority is high until this exact
                // processor type has been recorded on that part, after which it drops to 0.
                if (t.ReconstructionType == ReconstructionType.Implant_ProsthesisHolder)
                {
                    ToothPart toothPart = t[ToothPartType.ImplantSubPart];
                    if (toothPart == null)
                    {
                        bool? flag2 = new bool?(false);
                        GC.KeepAlive(this);
                        return flag2;
                    }
                    if (!toothPart.GetProcessorsUsed(this.GetType()))
                    {
                        toothPriority = base.HighPriority;
                    }
                    else
                    {
                        toothPriority = 0;
                    }
                    return default(bool?);
                }
                // Synthetic implants without an abutment bottom, and pin or custom-abutment
                // implants without an abutment substructure, are rejected.
                if (t.ReconstructionType == ReconstructionType.Implant_Synthetic && t[ToothPartType.AbutmentBottom] == null)
                {
                    bool? flag4 = new bool?(false);
                    GC.KeepAlive(this);
                    return flag4;
                }
                if (t.ReconstructionType == ReconstructionType.Implant_Pin || t.ImplantTypeHasCustomAbutment)
                {
                    if (t[ToothPartType.AbutmentSubstructure] == null)
                    {
                        bool? flag5 = new bool?(false);
                        GC.KeepAlive(this);
                        return flag5;
                    }
                }
                // Apart from the four listed implant types, an implant tooth must already have an
                // abutment.
                if (t.ImplantType != ImplantType.UnCorrected && t.ImplantType != ImplantType.Oversized_MAGURform && t.ImplantType != ImplantType.GingivaHeight_MAGURform && t.ImplantType != ImplantType.PinOrPostInToothImplantForProsthesis && t[ToothPartType.Abutment] == null)
                {
                    bool? flag6 = new bool?(false);
                    GC.KeepAlive(this);
                    return flag6;
                }
                // Clique framework teeth need a prosthetic base unless only preliminary bridges
                // are being merged.
                if (t.ReconstructionType == ReconstructionType.PartialDenture_FrameworkPin_Clique && t[ToothPartType.ProstheticBase] == null && !this.PreliminaryBridgeMergingOnlyMode.GetValueOrDefault(false))
                {
                    bool? flag7 = new bool?(false);
                    GC.KeepAlive(this);
                    return flag7;
                }
                // flag8 is set when a merged part made by this processor still has a pending save
                // level of at least 2, may be saved for production, and was probably merged once,
                // which means its output must be written again.
                bool flag8 = false;
                foreach (ToothPart toothPart2 in t.GetAllPartsByType(ToothPartTypeCollection.MergedParts))
                {
                    if (toothPart2.GetProcessorsUsed(typeof(MergePartsProcessor)))
                    {
                        int? mesh_Int = toothPart2.GetMeshData_Int("SaveModifiedPartsToOutputFilePending");
                        if (mesh_Int.GetValueOrDefault(0) >= 2 && !toothPart2.SaveFileForProductionDisabledForThisPart)
                        {
                            bool? flag9 = ConstructionInfoFileWriter.WasThisPartProbablyMergedOnce(toothPart2);
                            if (flag9.GetValueOrDefault(false))
                            {
                                flag8 = true;
                                break;
                            }
                        }
                    }
                }
                bool hasPartToSaveAgain = false;
                // Parts saved without merging: one that this processor has not handled yet counts
                // at once. One it has handled counts only under the same pending-save conditions
                // as above.
                foreach (ToothPart toothPart3 in t.GetAllPartsByType(ToothPartTypeCollection.PartsThatAreSavedWithoutMerging))
                {
                    if (toothPart3.GetProcessorsUsedCount(typeof(MergePartsProcessor)) > 0)
                    {
                        int? mesh_Int2 = toothPart3.GetMeshData_Int("SaveModifiedPartsToOutputFilePending");
                        if (mesh_Int2.GetValueOrDefault(0) < 2)
                        {
                            continue;
                        }
                        if (toothPart3.SaveFileForProductionDisabledForThisPart)
                        {
                            continue;
                        }
                        bool? flag10 = ConstructionInfoFileWriter.WasThisPartProbablyMergedOnce(toothPart3);
                        if (!flag10.GetValueOrDefault(false))
                        {
                            continue;
                        }
                    }
                    // A prosthetic tooth counts only when the tooth has no pontic
                    // preposthorobject, no prosthetic tooth bottom and no merged bridge or wax-up;
                    // other part types count as soon as they get here.
                    if (toothPart3.PartType != ToothPartType.ProstheticTooth || (t[ToothPartType.ProstheticBridgePonticPreposthorobject] == null && t[ToothPartType.ProstheticToothBottom] == null && t.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances) == null))
                    {
                        hasPartToSaveAgain = true;
                        break;
                    }
                }
                // Pending saves always win with high priority, before any reconstruction-specific
                // rule.
                if (hasPartToSaveAgain || flag8)
                {
                    toothPriority = base.HighPriority;
                }
                else if (t.ReconstructionType == ReconstructionType.Bridge_FullyCastedMetallBridge && !flag)
                {
                    toothPriority = 0;
                }
                else if (t.ReconstructionType == ReconstructionType.Bridge_TeethGumWax || t.ReconstructionType == ReconstructionType.FullDenture_WaxRim)
                {
                    // Gum wax and wax rim teeth need both the esthetic gum model and the bridge
                    // virtual gingiva; priority is high only while no base tripod model exists.
                    if (t.GetAllPartsByType(ToothPartType.GumPinkGingivaModelPerEstheticMode).Count <= 0 || t.GetAllPartsByType(ToothPartType.PrepareVirtualGingivaForBridgesAsModelBase).Count <= 0)
                    {
                        bool? flag12 = new bool?(false);
                        GC.KeepAlive(this);
                        return flag12;
                    }
                    if (t.GetAllPartsByType(ToothPartType.BasisdreifussModelPreposthorobject).Count == 0)
                    {
                        toothPriority = base.HighPriority;
                    }
                    else
                    {
                        toothPriority = 0;
                    }
                }
                else if (t.ReconstructionType == ReconstructionType.PartialDenture_FrameworkPin_Clique && t[ToothPartType.Connector] == null)
                {
                    // For clique teeth without connectors, toothPriority is only lowered to 0 when
                    // a prosthetic base or tooth exists; otherwise the caller's value stays.
                    if (t[ToothPartType.ProstheticBase] != null || t[ToothPartType.ProstheticTooth] != null)
                    {
                        toothPriority = 0;
                    }
                }
                else
                {
                    // Saddle parts are left out of the merged types here, so a tooth with only
                    // saddle parts is treated as not merged yet and gets high priority.
                    ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.MergedParts.Minus(new ToothPartTypeCollection(ToothPartType.ProstheticToothSaddlePart, ToothPartType.ProstheticToothSaddlePartMilled));
                    if (t.GetAllPartsByType(toothPartTypeCollection).Count > 0)
                    {
                        // Prepared-base teeth without any pontic preposthorobject or merged bridge
                        // or wax-up still need a merge.
                        bool flag11 = flag && t[ToothPartType.ProstheticBridgePonticPreposthorobject] == null && t.GetAllPartsByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances).Count == 0;
                        if (t[ToothPartType.GumBaseModel] == null && !flag)
                        {
                            toothPriority = 0;
                        }
                        else if (t[ToothPartType.JunctionBasedCrownBottom] != null && t.GetAllPartsByType(ToothPartTypeCollection.MergedParts.Minus(ToothPartType.GumBaseModel)).Count == 0 && t.GetAllPartsByType(ToothPartTypeCollection.Adapted.Minus(ToothPartTypeCollection.MergedParts.Join(ToothPartType.AbutmentSubstructure))).Count > 0)
                        {
                            // Junction-based crown bottoms with no merged part other than the gum
                            // base model, but with adapted parts outside the merged types and the
                            // abutment substructure, need merging again.
                            toothPriority = base.HighPriority;
                        }
                        else if (flag11)
                        {
                            toothPriority = base.HighPriority;
                        }
                        else
                        {
                            toothPriority = 0;
                        }
                    }
                    else
                    {
                        toothPriority = base.HighPriority;
                    }
                }
                // A thimble shape without a PrepareGingiva cannot be merged into gingiva, so its
                // priority is dropped last and overrides every earlier choice.
                if (!MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && hasThimbleCrownShape && t[ToothPartType.PrepareGingiva] == null)
                {
                    toothPriority = 0;
                }
                GC.KeepAlive(this);
                // Accepted teeth get null with toothPriority set; exclusions are expressed only by
                // false.
                return default(bool?);
            }
            bool? flag13 = new bool?(false);
            GC.KeepAlive(this);
            return flag13;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The base class collects the teeth and the priority; the checks below may lower the
            // priority or empty the list.
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth != null && applicableTeeth.Count > 0)
            {
                if (priority > 0)
                {
                    Type type = typeof(MergePartsProcessor);
                    Type type2 = typeof(MergePartsToWaxupProcessor);
                    // The postponement only applies to the two exact processor types, not to
                    // subclasses, and only while teeth are being calculated for the wizard.
                    if ((this.GetType() == type || this.GetType() == type2) && Config.ApplicationSettings.MockupToothPostPoneFreeformAndMergeInWizardUntilVirtualWaxupBottomsHaveBeenLoaded && tryTeeth.Count > 0)
                    {
                        bool valueOrDefault = base.CalculateApplicableTeethForWizard.GetValueOrDefault(false);
                        if (valueOrDefault)
                        {
                            bool flag = false;
                            foreach (Tooth tooth in tryTeeth)
                            {
                                // Pontics still without merged parts, anatomic-first wax-ups or a
                                // virtual coping connector, whose part to modify is a
                                // preparation-like type, are checked for a missing virtual wax-up
                                // bottom.
                                if (tooth.ReconstructionType == ReconstructionType.FixedPartialDenture_Pontic && tooth.GetPartByType(ToothPartTypeCollection.MergedParts) == null && tooth.GetPartByType(ToothPartTypeCollection.WaxupsAnatomicFirst) == null && tooth[ToothPartType.CopingVirtualConnector] == null)
                                {
                                    ToothPart partToModify = base.GetPartToModify(tooth);
                                    if (partToModify != null)
                                    {
                                        if (partToModify.PartType == ToothPartType.PrepArea || partToModify.PartType == ToothPartType.Preparation || partToModify.PartType == ToothPartType.VirtualPreparationMargin)
                                        {
                                            // A non-short-circuit OR that keeps the flag set once
                                            // any pontic lacks a wax-up bottom.
                                            flag = (tooth[ToothPartType.VirtualWaxupBottom] == null) | flag;
                                        }
                                    }
                                }
                            }
                            // Priority 0 postpones merging until the tooth-model loader reports
                            // that virtual wax-up bottoms must be finished first.
                            if (flag && DentalProcessorDLL.MockupToothAllowed && LoadToothmodelProcessor.NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(tryTeeth).GetValueOrDefault(false))
                            {
                                priority = 0;
                            }
                        }
                    }
                }
                // Upper and lower teeth are tested separately; if either has an unmerged denture
                // bridge in custom bridge-bottom mode, no tooth is applicable.
                if (Config.ApplicationSettings.TotalProsthesisDisableMergePartsProcessorOnJawWithUnmergedCustomBridgeBottomBridges && !this.PreliminaryBridgeMergingOnlyMode.GetValueOrDefault(false) && (this.HasUnmergedDentureBridgeInCustomBridgeBottomMode(ToothList.GetUpperTeeth(applicableTeeth)) || this.HasUnmergedDentureBridgeInCustomBridgeBottomMode(ToothList.GetLowerTeeth(applicableTeeth))))
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                return applicableTeeth;
            }
            GC.KeepAlive(this);
            return applicableTeeth;
        }

        public bool IsRunning
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_IsRunning;
            }
        }

        /// <summary>
        /// Only clears the running flag; the watchdog and WasCanceled are left as they are.
        /// </summary>
        public void Cancel()
        {
            if (this.IsRunning)
            {
                this.m_IsRunning = false;
            }
        }

        public override void PrepareAction()
        {
        }

        public override void FinalizeAction()
        {
        }

        public override void UndoActionStoreBackup([MarshalAs(UnmanagedType.U1)] bool overWriteExisting)
        {
            Jaw jaw = this.GetJaw();
            if (jaw != null)
            {
                // The model-building flag is captured once, and only when the jaw has a value; a
                // later backup cannot overwrite it until ResetModelBuildingRequiredBeforeStart
                // clears it.
                if (!this.m_ModelBuildingRequiredBeforeStart.HasValue && jaw.ModelBuildingRequired.HasValue)
                {
                    this.m_ModelBuildingRequiredBeforeStart = jaw.ModelBuildingRequired;
                }
                // Workflow flags are captured on the first backup only, so the values from before
                // this processor changed anything are the ones UndoAction restores.
                if (!this.m_UndoActionStoreBackupStoredLastFlags.GetValueOrDefault(false))
                {
                    this.m_ThimbleCrownWorkflowTriggeredByUserBeforeStart = jaw.ThimbleCrownWorkflowTriggeredByUser;
                    this.m_OverdentureWorkflowTriggeredByUserBeforeStart = jaw.OverdentureWorkflowTriggeredByUser;
                    this.m_VirtualPreparationWorkflowTriggeredByUser = jaw.VirtualPreparationWorkflowTriggeredByUser;
                    this.m_OrthoWorkflowTriggeredByUser = jaw.OrthoWorkflowTriggeredByUser;
                }
                this.m_UndoActionStoreBackupStoredLastFlags = true;
            }
            base.UndoActionStoreBackup(overWriteExisting);
        }

        public override void UndoAction()
        {
            Jaw jaw = this.GetJaw();
            // Flags are restored only if a backup captured them; the backup marker is left set.
            if (jaw != null && this.m_UndoActionStoreBackupStoredLastFlags.GetValueOrDefault(false))
            {
                jaw.ThimbleCrownWorkflowTriggeredByUser = this.m_ThimbleCrownWorkflowTriggeredByUserBeforeStart;
                jaw.OverdentureWorkflowTriggeredByUser = this.m_OverdentureWorkflowTriggeredByUserBeforeStart;
                jaw.VirtualPreparationWorkflowTriggeredByUser = this.m_VirtualPreparationWorkflowTriggeredByUser;
                jaw.OrthoWorkflowTriggeredByUser = this.m_OrthoWorkflowTriggeredByUser;
            }
            // Runs even without a jaw backup, so the model-building flag is always written back
            // and cleared on undo.
            this.ResetModelBuildingRequiredBeforeStart();
            base.UndoAction();
        }

        public virtual void ResetModelBuildingRequiredBeforeStart()
        {
            Jaw jaw = this.GetJaw();
            if (jaw != null)
            {
                // Writes back whatever was captured, including null when nothing was captured, so
                // the jaw's value may become null.
                jaw.ModelBuildingRequired = this.m_ModelBuildingRequiredBeforeStart;
            }
            this.m_ModelBuildingRequiredBeforeStart = default(bool?);
        }

        public virtual void ClearTemporaryCachesForThisProcessorControlRun()
        {
            // The count is checked on a local copy before locking, so an empty or missing cache
            // costs no lock.
            Dictionary<ToothPart, KeyValuePair<SplineCurveDrawingInterface, ViewerObject>> mergeBiteSplintPrepareBiteSplintToothTrimmingCache = this._MergeBiteSplintPrepareBiteSplintToothTrimmingCache;
            if (mergeBiteSplintPrepareBiteSplintToothTrimmingCache != null && mergeBiteSplintPrepareBiteSplintToothTrimmingCache.Count > 0)
            {
                lock (this._MergeBiteSplintPrepareBiteSplintToothTrimmingCache)
                {
                    // Both the drawing interface and the viewer object of each entry are disposed
                    // before the entries are dropped.
                    foreach (KeyValuePair<SplineCurveDrawingInterface, ViewerObject> keyValuePair in this._MergeBiteSplintPrepareBiteSplintToothTrimmingCache.Values)
                    {
                        SplineCurveDrawingInterface key = keyValuePair.Key;
                        if (key != null)
                        {
                            key.Dispose();
                        }
                        ViewerObject value = keyValuePair.Value;
                        if (value != null)
                        {
                            value.Dispose();
                        }
                    }
                    this._MergeBiteSplintPrepareBiteSplintToothTrimmingCache.Clear();
                }
            }
            GC.KeepAlive(this);
        }

        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return this.m_WatchDog;
            }
            set
            {
                this.m_WatchDog = value;
            }
        }

        public bool MergeMeshesForMilling
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_MergeMeshesForMilling;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_MergeMeshesForMilling = value;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetIgnoreAbutmentsForTooth(Tooth t)
        {
            // Abutments are ignored for teeth with a junction-based crown bottom, an encoded
            // scanbody reference or an esthetic gum base model, except for the two listed
            // reconstruction types.
            bool result = t.ReconstructionType != ReconstructionType.FullDenture_HouseAndComplicatedPrepSubstructureParallelizationZone && t.ReconstructionType != ReconstructionType.Implant_MAGURform_SingleTeeth_NoShoulder && (t[ToothPartType.JunctionBasedCrownBottom] != null || t[ToothPartType.EncodedScanbodyReference] != null || t[ToothPartType.GumBaseModelPerEstheticMode] != null);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Takes object so it can serve as a callback with an untyped state argument; anything but
        /// a Tooth is ignored.
        /// </summary>
        public void InvokeRunInternalOnSingleTooth(object o)
        {
            if (o is Tooth)
            {
                Tooth t = (Tooth)o;
                RetVal retVal = this.RunInternalOnSingleTooth(t);
                // Success and Skipped are normal outcomes; any other result records an error for
                // the tooth. Exceptions from RunInternalOnSingleTooth are not caught here.
                switch (retVal)
                {
                    case RetVal.Success:
                    case RetVal.Skipped:
                        break;
                    default:
                        base.ProcessorException.AddError("RunInternalOnSingleToothFailed", t);
                        break;
                }
                GC.KeepAlive(this);
            }
        }

        public void ConnectBridgesToMergeByVirtualGingivaBase(List<Tooth> ApplicableTeeth, List<ToothList> CurrentBridges)
        {
            // Groups are joined in place in CurrentBridges, so the caller's list reflects the
            // merged groups afterwards.
            if (CurrentBridges != null && CurrentBridges.Count > 0)
            {
                if (ApplicableTeeth != null)
                {
                    try
                    {
                        for (int i = 0; i < CurrentBridges.Count; i++)
                        {
                            ToothList toothList = CurrentBridges[i];
                            int num = -1;
                            List<ToothPart> list = new List<ToothPart>();
                            // Teeth of bridge i are scanned until a later bridge is found that
                            // contains a tooth holding this tooth's gingiva part (PrepareGingiva,
                            // else the bridge virtual gingiva).
                            for (int j = 0; j < toothList.Count && num < 0; j++)
                            {
                                ToothPart partByType = toothList[j].GetPartByType(ToothPartType.PrepareGingiva);
                                if (partByType == null)
                                {
                                    partByType = toothList[j].GetPartByType(ToothPartType.PrepareVirtualGingivaForBridgesAsModelBase);
                                }
                                if (partByType != null)
                                {
                                    if (!list.Contains(partByType) && toothList[j].GetPartByType(new ToothPartTypeCollection(ToothPartType.ToothBaseModel, ToothPartType.ToothBaseModelLower)) == null)
                                    {
                                        list.Add(partByType);
                                    }
                                }
                                // Only bridges after i are searched; earlier ones have already
                                // absorbed every bridge linked to them.
                                for (int k = i + 1; k < CurrentBridges.Count && num < 0; k++)
                                {
                                    foreach (Tooth tooth in CurrentBridges[k])
                                    {
                                        if (tooth.IsPart(partByType))
                                        {
                                            num = k;
                                            break;
                                        }
                                    }
                                }
                            }
                            // The linked bridge's teeth are appended, the bridge is removed and i
                            // is stepped back so the enlarged group is scanned again. Example: A
                            // links to B and B links to C; after B is joined, rescanning A finds
                            // C.
                            if (num >= 0)
                            {
                                foreach (Tooth item in CurrentBridges[num])
                                {
                                    toothList.Add(item);
                                }
                                CurrentBridges.RemoveAt(num);
                                i--;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported but not rethrown, leaving CurrentBridges joined
                        // only as far as the loop got.
                        ErrorReporting.HandleException(new Exception("MergeBridge crashed while consolidating data for virtual gingiva bases", ex), false);
                    }
                }
                GC.KeepAlive(this);
                return;
            }
            GC.KeepAlive(this);
        }

        public static List<KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>> CheckMergedMeshForBridgeConstraints(ToothPart tptocheck, Jaw jaw)
        {
            // A null part yields an empty result rather than an exception.
            if (tptocheck == null)
            {
                return new List<KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>>();
            }
            Jaw jaw2 = tptocheck.Jaw;
            int num2;
            // The sampling check runs only when the part's jaw has reduced-first wax-ups or
            // gingiva parts, or when the setting forces it; num2 holds that decision as 0 or 1.
            if (jaw2.AllPartsOfTypes(ToothPartTypeCollection.WaxupsReducedFirst).Count <= 0 && jaw2.AllPartsOfTypes(new ToothPartTypeCollection(ToothPartType.PrepareGingiva, ToothPartType.PrepareFullyGingiva)).Count <= 0 && !Config.ApplicationSettings.BridgeConstraintsAlwaysUseSamplingCheckForMergedMeshes)
            {
                num2 = 0;
            }
            else
            {
                num2 = 1;
            }
            // Nothing is checked unless some tooth of the part is connected to teeth with
            // connector constraints.
            if (num2 != 0 && ConnectorProcessor.FindTeethWithConnectorConstraintsConnectedTo(tptocheck.Teeth).Count > 0)
            {
                // Teeth are sorted along the jaw before the bridge lengths are calculated.
                ToothList toothList = new ToothList(tptocheck.Teeth);
                ToothSorter.SortTeethAlongJaw(toothList);
                List<ConnectorProcessor.BridgeWithLength> list = new List<ConnectorProcessor.BridgeWithLength>();
                DentalHelperLib.OutputForAutoTestSystemHelper.BridgeConstraintsData bridgeConstraintsData = new DentalHelperLib.OutputForAutoTestSystemHelper.BridgeConstraintsData();
                list.AddRange(ConnectorProcessor.CalculateBridgeLengths(toothList, false, bridgeConstraintsData));
                List<ConnectorProcessor.BridgeWithLength> list2 = new List<ConnectorProcessor.BridgeWithLength>();
                foreach (ConnectorProcessor.BridgeWithLength bridgeWithLength in list)
                {
                    // Only bridges whose bridgetype equals its type's default value are sampled
                    // for thickness.
                    if (bridgeWithLength.bridgetype == default)
                    {
                        list2.Add(bridgeWithLength);
                    }
                }
                List<ConnectorProcessor.BridgeWithLength> list3 = new List<ConnectorProcessor.BridgeWithLength>();
                // Sampling fills list4 with errors and may report extra bridges in list3, which
                // are appended so the returned bridges include them.
                List<ConnectorProcessor.BridgeSampleError> list4 = ConnectorProcessor.CalculateThicknessAlongArc(list2, tptocheck, list3, bridgeConstraintsData);
                if (list3.Count > 0)
                {
                    list2.AddRange(list3);
                }
                // Test-output mode: each distinct connector, by name, is saved as a mesh in the
                // project directory under an increasing index, then the collected constraint data
                // is written as XML. The jaw argument is used only for that directory.
                if (DentalData.Config.ApplicationSettings.SaveDataForChairSideBridgeConstraintsTest)
                {
                    List<string> list5 = new List<string>();
                    int num3 = 0;
                    foreach (ConnectorProcessor.BridgeWithLength bridgeWithLength2 in list)
                    {
                        if (bridgeWithLength2 != null)
                        {
                            List<Tooth> bridge = bridgeWithLength2.bridge;
                            if (bridge != null && bridge.Count > 0)
                            {
                                foreach (Tooth tooth in bridgeWithLength2.bridge)
                                {
                                    foreach (ToothPart toothPart in new List<ToothPart>(tooth.GetAllPartsByType(ToothPartType.Connector)))
                                    {
                                        if (toothPart != null && !list5.Contains(toothPart.Name))
                                        {
                                            list5.Add(toothPart.Name);
                                            string ext = "eoff";
                                            string folder = num3.ToString();
                                            string fileType = "Connector" + folder;
                                            string projectDir = jaw.ProjectDir;
                                            OutputForAutoTestSystemHelper.SaveMeshOfToothPartoFile(toothPart, MeshFileFormat.EOFF, projectDir, fileType, ext);
                                            num3++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    XmlSerializer xmlSerializer = ConfigBase.GetXmlSerializer(typeof(OutputForAutoTestSystemHelper.BridgeConstraintsData));
                    string path = "\\BridgeConstraintsData.xml";
                    // FileMode.Create replaces an earlier constraint file in the same project
                    // directory.
                    FileStream fileStream = Alphaleonis.Win32.Filesystem.File.Open(jaw.ProjectDir + path, FileMode.Create);
                    xmlSerializer.Serialize(fileStream, bridgeConstraintsData);
                    fileStream.Close();
                }
                List<KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>> list6 = new List<KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>>();
                // A result is returned only when sampling found errors: one pair of the checked
                // bridges and their errors; otherwise the list is empty.
                if (list4.Count > 0)
                {
                    KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>> item = new KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>(list2, list4);
                    list6.Add(item);
                    return list6;
                }
            }
            return new List<KeyValuePair<List<ConnectorProcessor.BridgeWithLength>, List<ConnectorProcessor.BridgeSampleError>>>();
        }

        private void DisposeManagedResources()
        {
            this.ClearReferences();
        }

        /// <summary>
        /// Only drops references; none of these lists' elements are disposed here.
        /// </summary>
        private void ClearReferences()
        {
            currentResults = null;
            m_SupraStructureAllowedForTheseParts = null;
            m_bridgeconstraintproblems = null;
        }

        public bool WasCanceled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_WasCanceled;
            }
        }

        public bool? ModelBuildingRequiredBeforeStart
        {
            get
            {
                return this.m_ModelBuildingRequiredBeforeStart;
            }
        }

        public bool ContainsToothToToothConnectors
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // True as soon as any applicable tooth has a connector that reports itself as
                // tooth-to-tooth; a non-connector part yields null from the cast and is skipped.
                using (List<Tooth>.Enumerator enumerator = ApplicableTeeth.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Tooth tooth = enumerator.Current;
                        using (List<ToothPart>.Enumerator enumerator2 = tooth.GetAllPartsByType(ToothPartType.Connector).GetEnumerator())
                        {
                            while (enumerator2.MoveNext())
                            {
                                if ((enumerator2.Current as ConnectorPart)?.IsToothToTooth == true)
                                {
                                    GC.KeepAlive(this);
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }

        public bool IOSaveErrorOccured
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_IOSaveErrorOccured;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_IOSaveErrorOccured = value;
            }
        }

        public virtual bool AutoNextStepAfterSuccessfulMerge
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Subclasses may override this to move on after a successful merge; this class
                // never does.
                return false;
            }
        }

        protected void RunOnProstheticBase(ToothPart @base)
        {
            // Shorthand that passes false and this processor to the full overload.
            this.RunOnProstheticBase(@base, false, this);
        }

        public static unsafe void SetSurfaceLabelToMeshWithoutOverwritingImportantOnes(ViewerObject tp, SurfaceType stOverwriteAlmostEverything)
        {
            if (tp != null)
            {
                // A null viewer object is ignored; otherwise its native mesh is labelled by the
                // pointer overload.
                MergePartsProcessor.SetSurfaceLabelToMeshWithoutOverwritingImportantOnes((IMesh*)tp.GetMesh(), stOverwriteAlmostEverything);
            }
        }

        public static void ProstheticBaseUpdateCAMTriangleFlags(ToothPart tpProstheticBase)
        {
            // Uses the base part's own teeth as the tooth set.
            MergePartsProcessor.ProstheticBaseUpdateCAMTriangleFlags((ViewerObject)tpProstheticBase, tpProstheticBase.Teeth);
        }

        public static int ProstheticBaseUpdateSurfaceTypeLabelsFromVertexNumbersAndFeatureLabels(ToothPart tpProstheticBase)
        {
            return MergePartsProcessor.ProstheticBaseUpdateSurfaceTypeLabelsFromVertexNumbersAndFeatureLabels((ViewerObject)tpProstheticBase, tpProstheticBase.Teeth);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsProstheticMonoblockAffectedInToothByThisProcesor(ToothPart tp)
        {
            // A null part is unaffected; otherwise the part is affected when any of its teeth
            // reports true, and null counts as false.
            if (tp == null)
            {
                return false;
            }
            foreach (Tooth tooth in tp.Teeth)
            {
                bool? flag = this.IsProstheticMonoblockAffectedInToothByThisProcesor(tooth);
                if (flag.GetValueOrDefault(false))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        public bool? IsProstheticMonoblockAffectedInToothByThisProcesor(Tooth t, ref ProstheticMonoblockMode out_prostheticMonoblockMode)
        {
            // The tooth's monoblock mode, Undef when not set, is used only when neither of the two
            // shortcuts below applies.
            ProstheticMonoblockMode constructionParamAsEnum = t.GetConstructionParamAsEnum<ProstheticMonoblockMode>(ConstructionParam.MergeProstheticToothPocketSuprastructureToMonoblock, ProstheticMonoblockMode.Undef);
            ToothPart toothPart = t[ToothPartType.ProstheticBase];
            bool? flag = default(bool?);
            if (toothPart != null && toothPart.TriangleCount > 0)
            {
                // A positive tooth-pockets-disabled marker on a non-empty prosthetic base turns
                // flag true; without such a base flag stays null.
                int? mesh_Int = toothPart.GetMeshData_Int("ProstheticBaseAdaptToothPocketsDisabled");
                flag = new bool?(mesh_Int.GetValueOrDefault(0) > 0);
            }
            // A non-empty milled saddle part always means affected. The reported mode is milling
            // or SLM generation depending on the prefer-for-milling setting.
            if (t[ToothPartType.ProstheticToothSaddlePartMilled] != null && t[ToothPartType.ProstheticToothSaddlePartMilled].TriangleCount > 0)
            {
                out_prostheticMonoblockMode = (Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabledPreferForMilling ? ProstheticMonoblockMode.MillMonoblockInsteadOfSlmSuprastructure : ProstheticMonoblockMode.GenerateSlmMonoblockInsteadOfSlmSuprastructure);
                GC.KeepAlive(this);
                return new bool?(true);
            }
            // The same result follows when generation is enabled for bases with disabled tooth
            // pockets and the tooth has a prosthetic tooth.
            if (Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabled && flag.GetValueOrDefault(false) && t[ToothPartType.ProstheticTooth] != null)
            {
                out_prostheticMonoblockMode = (Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabledPreferForMilling ? ProstheticMonoblockMode.MillMonoblockInsteadOfSlmSuprastructure : ProstheticMonoblockMode.GenerateSlmMonoblockInsteadOfSlmSuprastructure);
                GC.KeepAlive(this);
                return new bool?(true);
            }
            // An unset mode becomes mill-in-tooth-pocket only when the generate-during-merge
            // setting is true; a null setting leaves it Undef.
            if (constructionParamAsEnum == ProstheticMonoblockMode.Undef)
            {
                constructionParamAsEnum = (Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergeParts.GetValueOrDefault(false) ? ProstheticMonoblockMode.MergeToMillMonoblockInToothPocket : ProstheticMonoblockMode.Undef);
            }
            out_prostheticMonoblockMode = constructionParamAsEnum;
            // With a prosthetic base and a tooth or tooth bottom, the four monoblock modes mean
            // affected and any other mode means not affected.
            if (t[ToothPartType.ProstheticBase] != null && (t[ToothPartType.ProstheticTooth] != null || t[ToothPartType.ProstheticToothBottom] != null))
            {
                switch (constructionParamAsEnum)
                {
                    case ProstheticMonoblockMode.MergeToMillMonoblockInToothPocket:
                    case ProstheticMonoblockMode.GenerateSlmMonoblockInsteadOfSlmSuprastructure:
                    case ProstheticMonoblockMode.MergeToSlmMonoblockInToothPocket:
                    case ProstheticMonoblockMode.MillMonoblockInsteadOfSlmSuprastructure:
                        return new bool?(true);
                }
                return new bool?(false);
            }
            GC.KeepAlive(this);
            // Null when the tooth lacks a prosthetic base or has neither a prosthetic tooth nor a
            // tooth bottom.
            return default(bool?);
        }

        public virtual bool? IsProstheticMonoblockAffectedInToothByThisProcesor(Tooth t)
        {
            ProstheticMonoblockMode prostheticMonoblockMode = ProstheticMonoblockMode.Undef;
            // Starts from Undef and discards the mode the full overload reports.
            return this.IsProstheticMonoblockAffectedInToothByThisProcesor(t, ref prostheticMonoblockMode);
        }

        public static bool? PartialFrameworkAlreadyContainsThisTooth(Tooth t)
        {
            if (t != null)
            {
                // Null when the tooth is null or has no hollow removable die part.
                ToothPart toothPart = t[ToothPartType.PrecutApplianceHollowRemovableDie];
                if (toothPart != null)
                {
                    // The keys end in the tooth number; a positive value under either the
                    // merged-tooth or merged-telescope key means true. Example: tooth 36 checks
                    // the two keys ending in _36.
                    int? mesh_Int = toothPart.GetMeshData_Int("PartialFrameworkContainsMergedToothNumber_" + t.ToothNumber.ToString());
                    if (mesh_Int.GetValueOrDefault(0) <= 0)
                    {
                        int? mesh_Int2 = toothPart.GetMeshData_Int("PartialFrameworkContainsMergedTelescopeToothNumber_" + t.ToothNumber.ToString());
                        if (mesh_Int2.GetValueOrDefault(0) <= 0)
                        {
                            return new bool?(false);
                        }
                    }
                    return new bool?(true);
                }
            }
            return default(bool?);
        }

        public static unsafe RetVal CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure(ToothPart mergedPart, ToothProcessorException ProcessorException, AsyncOperationWatchDog wd)
        {
            // Skipped when the part is missing, has no tooth, or the feature is disabled.
            if (mergedPart != null && mergedPart.Tooth != null && Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureAllowedAtAll)
            {
                bool? flag = new bool?(true);
                // With true, only teeth whose resolved mode is above Undef are returned.
                List<Tooth> list = MergePartsProcessor.IsCutOutScrewChannelsPossibleOrRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure(mergedPart, flag);
                if (list != null && list.Count > 0)
                {
                    bool flag2 = false;
                    foreach (Tooth tooth in list)
                    {
                        // Cancellation is checked before each tooth, right after each cut, and
                        // after its reporting; any of them returns UserAbort at once.
                        if (wd != null && wd.CancellationPending)
                        {
                            return RetVal.UserAbort;
                        }
                        // The mode is resolved again per tooth, unset falling back to the
                        // application default, and the cut runs only for modes above Undef.
                        AbutmentCutScrewChannelAlsoThroughSuperstructureMode abutmentCutScrewChannelAlsoThroughSuperstructureMode = tooth.GetConstructionParamAsEnum<AbutmentCutScrewChannelAlsoThroughSuperstructureMode>(ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMode, AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Undef);
                        if (abutmentCutScrewChannelAlsoThroughSuperstructureMode == AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Undef)
                        {
                            abutmentCutScrewChannelAlsoThroughSuperstructureMode = (AbutmentCutScrewChannelAlsoThroughSuperstructureMode)Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefault;
                        }
                        if (abutmentCutScrewChannelAlsoThroughSuperstructureMode > AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Undef)
                        {
                            double constructionParam = tooth.GetConstructionParam(ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameter, false);
                            // A NaN minimum diameter means the tooth is skipped without a cut or a
                            // report.
                            if (!double.IsNaN(constructionParam))
                            {
                                double num;
                                // The second diameter is passed as NaN unless the feature-possible
                                // setting is on.
                                if (Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameterFeaturePossible)
                                {
                                    num = tooth.GetConstructionParam(ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameterFeaturePossible, false);
                                }
                                else
                                {
                                    num = double.NaN;
                                }
                                string str;
                                int toothNumber;
                                // Marks that at least one cut was attempted, whether or not it
                                // succeeds.
                                flag2 = true;
                                string str2 = "AbutmentCutScrewChannelAlsoThroughSuperstructure(Tooth=";
                                toothNumber = tooth.ToothNumber;
                                ErrorReporting.AddSessionEvent(str2 + toothNumber.ToString() + ", CP=" + abutmentCutScrewChannelAlsoThroughSuperstructureMode.ToString() + ")");
                                RetVal retVal = AbutmentBottomProcessor.CutOutScrewChannelForPartAboveAbutment(tooth, mergedPart, constructionParam, num, wd);
                                if (wd != null && wd.CancellationPending)
                                {
                                    return RetVal.UserAbort;
                                }
                                // A failed cut sets a per-tooth failure key on the merged part,
                                // logs a session event and shows a notification that is
                                // consolidated until the wizard closes; the loop then goes on with
                                // the next tooth.
                                if (retVal != RetVal.Success)
                                {
                                    int? num2 = 1;
                                    str = "CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure_ForToothFailed";
                                    toothNumber = tooth.ToothNumber;
                                    mergedPart.SetMeshData_Int(str + toothNumber.ToString(), num2);
                                    string str3 = "AbutmentCutScrewChannelAlsoThroughSuperstructureFailed(Tooth=";
                                    toothNumber = tooth.ToothNumber;
                                    ErrorReporting.AddSessionEvent(str3 + toothNumber.ToString() + ", CP=" + abutmentCutScrewChannelAlsoThroughSuperstructureMode.ToString() + ", rv=" + retVal.ToString() + ")");
                                    SolverenNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("AbutmentCutScrewChannelAlsoThroughSuperstructureModeFailedNotification.Message", new object[]
                                    {
                                        tooth.ToothNumberForDisplay
                                    }), ConfigBase.Translation["AbutmentCutScrewChannelAlsoThroughSuperstructureModeFailedNotification.Title"], MessageBoxImage.Exclamation, "AbutmentCutScrewChannelAlsoThroughSuperstructureModeFailedNotification", SolverenNotification.ConsolidationMode.UpdateBeforeWizardIsClosed, null);
                                }
                                else
                                {
                                    // Success sets the per-tooth success key, logs the mode for
                                    // statistics and a session event, and shows a consolidated
                                    // notification.
                                    int? num2 = 1;
                                    str = "CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure_ForTooth";
                                    toothNumber = tooth.ToothNumber;
                                    mergedPart.SetMeshData_Int(str + toothNumber.ToString(), num2);
                                    SolverenAppInfo.StatisticsLogUsage("AbutmentCutScrewChannelAlsoThroughSuperstructureMode_" + abutmentCutScrewChannelAlsoThroughSuperstructureMode.ToString());
                                    string str4 = "AbutmentCutScrewChannelAlsoThroughSuperstructureSucceeded(Tooth=";
                                    toothNumber = tooth.ToothNumber;
                                    ErrorReporting.AddSessionEvent(str4 + toothNumber.ToString() + ", CP=" + abutmentCutScrewChannelAlsoThroughSuperstructureMode.ToString() + ")");
                                    SolverenNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("AbutmentCutScrewChannelAlsoThroughSuperstructureModeSucceededNotification.Message", new object[]
                                    {
                                        tooth.ToothNumberForDisplay
                                    }), ConfigBase.Translation["AbutmentCutScrewChannelAlsoThroughSuperstructureModeSucceededNotification.Title"], MessageBoxImage.Asterisk, "AbutmentCutScrewChannelAlsoThroughSuperstructureModeSucceededNotification", SolverenNotification.ConsolidationMode.UpdateBeforeWizardIsClosed, null);
                                }
                                if (wd != null && wd.CancellationPending)
                                {
                                    return RetVal.UserAbort;
                                }
                            }
                        }
                    }
                    // After any attempt the run counter on the part is increased and the mesh is
                    // updated once. Example: no counter yet reads as 0, so it becomes 1.
                    if (flag2)
                    {
                        int? num3 = mergedPart.GetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructureRunCount");
                        int? num2 = new int?(num3.GetValueOrDefault(0) + 1);
                        mergedPart.SetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructureRunCount", num2);
                        MeshNativeFunctions.UpdateMeshAfterCut((IMesh*)mergedPart.GetMesh(), true);
                    }
                    // Success even when single teeth failed; those failures are only visible in
                    // the per-tooth keys and notifications.
                    return RetVal.Success;
                }
                return RetVal.Skipped;
            }
            return RetVal.Skipped;
        }

        public static List<Tooth> IsCutOutScrewChannelsPossibleOrRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure(ToothPart mergedPartOrPartBeforeMerging, bool? checkConstructionParamUnlessForbidden)
        {
            List<Tooth> list = new List<Tooth>();
            if (mergedPartOrPartBeforeMerging != null && mergedPartOrPartBeforeMerging.Tooth != null && Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureAllowedAtAll)
            {
                // A screw-retained part spanning at most one tooth needs no cut.
                if (mergedPartOrPartBeforeMerging.Teeth.Count <= 1 && mergedPartOrPartBeforeMerging.IsScrewRetained)
                {
                    return list;
                }
                // Gum base models and abutment substructures are never cut.
                if (mergedPartOrPartBeforeMerging.PartType != ToothPartType.GumBaseModel && mergedPartOrPartBeforeMerging.PartType != ToothPartType.AbutmentSubstructure)
                {
                    foreach (Tooth tooth in mergedPartOrPartBeforeMerging.Teeth)
                    {
                        // Only teeth with an abutment are candidates, and only when the part is
                        // not screw-retained.
                        if (tooth[ToothPartType.Abutment] != null && !mergedPartOrPartBeforeMerging.IsScrewRetained)
                        {
                            bool b = tooth[ToothPartType.GumBaseModel] != null || tooth[ToothPartType.AbutmentSubstructure] != null;
                            // An overpress already flagged for its own screw channel cut-out is
                            // skipped.
                            if (mergedPartOrPartBeforeMerging.PartType == ToothPartType.Overpress)
                            {
                                int? mesh_Int = mergedPartOrPartBeforeMerging.GetMeshData_Int("Overpress_CutOutScrewChannel");
                                if (mesh_Int.GetValueOrDefault(0) > 0)
                                {
                                    continue;
                                }
                            }
                            else if (!b && (tooth[ToothPartType.PrepProstheticBase] == null || tooth[ToothPartType.AbutmentMatrix] == null))
                            {
                                // Other parts need either a gum base model or abutment
                                // substructure on the tooth, or both a prepared prosthetic base
                                // and an abutment matrix.
                                continue;
                            }
                            AbutmentCutScrewChannelAlsoThroughSuperstructureMode abutmentCutScrewChannelAlsoThroughSuperstructureMode = tooth.GetConstructionParamAsEnum<AbutmentCutScrewChannelAlsoThroughSuperstructureMode>(ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMode, AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Undef);
                            if (abutmentCutScrewChannelAlsoThroughSuperstructureMode == AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Undef)
                            {
                                abutmentCutScrewChannelAlsoThroughSuperstructureMode = (AbutmentCutScrewChannelAlsoThroughSuperstructureMode)Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefault;
                            }
                            // Unless angulated cases are allowed, a tooth with an angulated screw
                            // channel is forced to Off_AngulatedPart whatever its setting.
                            if (!Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureAllowForAngulatedCases)
                            {
                                AbutmentCutScrewChannelAlsoThroughSuperstructureMode abutmentCutScrewChannelAlsoThroughSuperstructureMode2;
                                if (!AbutmentBottomProcessor.HasAngulatedScrewChannel(tooth))
                                {
                                    abutmentCutScrewChannelAlsoThroughSuperstructureMode2 = abutmentCutScrewChannelAlsoThroughSuperstructureMode;
                                }
                                else
                                {
                                    abutmentCutScrewChannelAlsoThroughSuperstructureMode2 = AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Off_AngulatedPart;
                                }
                                abutmentCutScrewChannelAlsoThroughSuperstructureMode = abutmentCutScrewChannelAlsoThroughSuperstructureMode2;
                            }
                            // A null argument includes every remaining tooth. Otherwise the mode
                            // must be above Undef, and with false a mode above Off_AngulatedPart
                            // also qualifies.
                            if (!checkConstructionParamUnlessForbidden.HasValue || abutmentCutScrewChannelAlsoThroughSuperstructureMode > AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Undef || (!checkConstructionParamUnlessForbidden.Value && abutmentCutScrewChannelAlsoThroughSuperstructureMode > AbutmentCutScrewChannelAlsoThroughSuperstructureMode.Off_AngulatedPart))
                            {
                                list.Add(tooth);
                            }
                        }
                    }
                    return list;
                }
                return list;
            }
            return list;
        }

        protected override bool? IgnoreExistingPartToModifyInstance(ToothPart tp)
        {
            bool? result;
            if (tp == null)
            {
                result = default(bool?);
            }
            else
            {
                // Saddle parts are ignored as modification targets only when the setting asks for
                // it and the monoblock is not affected; all other cases return null.
                if (tp.PartType == ToothPartType.ProstheticToothSaddlePart || tp.PartType == ToothPartType.ProstheticToothSaddlePartMilled)
                {
                    if (Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIgnoreAsModifiedIfNot && !this.IsProstheticMonoblockAffectedInToothByThisProcesor(tp))
                    {
                        result = new bool?(true);
                    }
                    else
                    {
                        result = default(bool?);
                    }
                }
                else
                {
                    result = default(bool?);
                }
            }
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        protected virtual bool WillPartBeInMergedBridgeNow(Tooth t, ToothPart topPart)
        {
            // Gum base models and abutment substructures are never part of a merged bridge here.
            if (topPart.PartType != ToothPartType.GumBaseModel && topPart.PartType != ToothPartType.AbutmentSubstructure)
            {
                // Prosthetic teeth join bridges only when total-prosthesis bridge connectors are
                // allowed.
                if (topPart.PartType == ToothPartType.ProstheticTooth && !Config.ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // On a virtual-gingiva pontic tooth, pontic parts and prosthetic tooth bottoms are
                // merged into the bridge.
                if (t[ToothPartType.PrepareVirtualGingivaForBridgesAsModelBase] != null && t.ReconstructionType == ReconstructionType.Bridge_VirtualGingivaPontic)
                {
                    if (ToothPartTypeCollection.Pontics.Contains(topPart.PartType) || topPart.PartType == ToothPartType.ProstheticToothBottom)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                bool? flag;
                // A missing dictionary or tooth entry reads as null, which GetValueOrDefault below
                // treats as false.
                if (this.InThimbleCrownMergePassOfTeeth == null || !this.InThimbleCrownMergePassOfTeeth.TryGetValue(t, out flag))
                {
                    flag = default(bool?);
                }
                bool? flag2 = flag;
                if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                {
                    if (t[ToothPartType.PrepProstheticBase] == null || topPart.PartType == ToothPartType.UntrimmedThimbleCrownShape || flag2.GetValueOrDefault(false))
                    {
                        // A PrepareGingiva spanning more than one tooth, with no prosthetic base,
                        // makes the gingiva itself the link that merges the bridge.
                        if (t[ToothPartType.PrepareGingiva] != null && t[ToothPartType.PrepareGingiva].Teeth.Count > 1 && t[ToothPartType.ProstheticBase] == null)
                        {
                            bool mergeAllowed = true;
                            if (t.ReconstructionType == ReconstructionType.PartialFramework)
                            {
                                bool? partialFrameworkVirtualGingivaMergeWithBridges = Config.ApplicationSettings.PartialFrameworkVirtualGingivaMergeWithBridges;
                                // For partial frameworks the nullable merge-with-bridges setting
                                // decides. When it is null, the default is the opposite of the
                                // adapt-tooth-pocket workflow setting. Example: null and workflow
                                // on give b = 0, so merging is not allowed here.
                                byte b = ((!Config.ApplicationSettings.PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges) ? (byte)1 : (byte)0);
                                mergeAllowed = partialFrameworkVirtualGingivaMergeWithBridges.GetValueOrDefault(b != 0);
                            }
                            if (mergeAllowed)
                            {
                                GC.KeepAlive(this);
                                return true;
                            }
                        }
                    }
                }
                foreach (ToothPart toothPart in t.GetAllPartsByType(ToothPartType.Connector))
                {
                    // In the thimble pass, only connectors that end at the part count; otherwise a
                    // pontic preposthorobject part also counts with any connector.
                    if ((t[ToothPartType.PrepProstheticBase] == null || topPart.PartType == ToothPartType.UntrimmedThimbleCrownShape) && toothPart.PartType == ToothPartType.RegistrationEdge)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                    ConnectorPart connectorPart2 = toothPart as ConnectorPart;
                    if (connectorPart2 != null)
                    {
                        if (flag2.GetValueOrDefault(false))
                        {
                            if (connectorPart2.Part1 == topPart || connectorPart2.Part2 == topPart)
                            {
                                GC.KeepAlive(this);
                                return true;
                            }
                        }
                        else if (connectorPart2.Part1 == topPart || connectorPart2.Part2 == topPart || topPart.PartType == ToothPartType.ProstheticBridgePonticPreposthorobject)
                        {
                            GC.KeepAlive(this);
                            return true;
                        }
                        // A merged pontic, tooth bottom, bridge or wax-up also counts when its
                        // recorded source parts include either end of a connector.
                        if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && (topPart.PartType == ToothPartType.ProstheticBridgePonticPreposthorobject || topPart.PartType == ToothPartType.ProstheticToothBottom || ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(topPart.PartType)) && topPart.MergedPartSourceToothParts != null && topPart.MergedPartSourceToothParts.Count > 0)
                        {
                            if (topPart.MergedPartSourceToothParts.Contains(connectorPart2.Part1))
                            {
                                GC.KeepAlive(this);
                                return true;
                            }
                            if (topPart.MergedPartSourceToothParts.Contains(connectorPart2.Part2))
                            {
                                GC.KeepAlive(this);
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            GC.KeepAlive(this);
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        protected virtual bool WillToothModelBeInMergedInVirtualGingivaNow(Tooth t, ToothPart topPart)
        {
            if (topPart.PartType != ToothPartType.GumBaseModel && topPart.PartType != ToothPartType.AbutmentSubstructure)
            {
                // Prosthetic teeth, anatomic-first wax-ups and parts spanning several teeth are
                // never merged into the virtual gingiva.
                if (topPart.PartType == ToothPartType.ProstheticTooth)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                if (ToothPartTypeCollection.WaxupsAnatomicFirst.Contains(topPart.PartType))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                if (topPart.Teeth.Count > 1)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                bool? flag;
                if (this.InThimbleCrownMergePassOfTeeth == null || !this.InThimbleCrownMergePassOfTeeth.TryGetValue(t, out flag))
                {
                    flag = default(bool?);
                }
                bool? flag2 = flag;
                // The per-tooth mode is consulted only when no thimble pass flag is set for the
                // tooth, and not in substructure-only mode.
                if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && !flag2.HasValue)
                {
                    VirtualGingivaMergeWithToothMode constructionParamAsEnum = t.GetConstructionParamAsEnum<VirtualGingivaMergeWithToothMode>(ConstructionParam.VirtualGingivaMergeWithToothMode, VirtualGingivaMergeWithToothMode.Undef);
                    if (constructionParamAsEnum != VirtualGingivaMergeWithToothMode.Undef)
                    {
                        // The overdenture-only mode refuses unless the jaw's overdenture workflow
                        // flag is true; a tooth without a jaw falls through to the checks below.
                        if (constructionParamAsEnum == VirtualGingivaMergeWithToothMode.OnlyInFullDentureOverdenture)
                        {
                            if (t.Jaw != null)
                            {
                                bool? overdentureWorkflowTriggeredByUser = t.Jaw.OverdentureWorkflowTriggeredByUser;
                                if (!overdentureWorkflowTriggeredByUser.GetValueOrDefault(false))
                                {
                                    GC.KeepAlive(this);
                                    return false;
                                }
                            }
                        }
                        else if (constructionParamAsEnum < VirtualGingivaMergeWithToothMode.Undef)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        else
                        {
                            // Any other mode above Undef merges immediately, skipping the
                            // partial-framework and part-type checks.
                            return true;
                        }
                    }
                }
                if (t.ReconstructionType == ReconstructionType.PartialFramework)
                {
                    // Partial frameworks are refused when the wizard mode is at or past the
                    // shell-and-reinforce matrix mode and the avoid setting is on, or when merging
                    // with bridges resolves to false, using the same null default as in
                    // WillPartBeInMergedBridgeNow.
                    if (Config.ApplicationSettings.PartialFrameworkGingivaAdaptToothPocketWizardModesAvoidMergeIntoVirtualGingiva && t.GetConstructionParamAsEnum<PartialFrameworkGingivaAdaptToothPocketWizardMode>(ConstructionParam.PartialFrameworkGingivaAdaptToothPocketWizardMode, PartialFrameworkGingivaAdaptToothPocketWizardMode.Off_ReductionMode) >= PartialFrameworkGingivaAdaptToothPocketWizardMode.ToothPocketGingiva_ShellAndReinforceMatrixMode)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    bool? partialFrameworkVirtualGingivaMergeWithBridges = Config.ApplicationSettings.PartialFrameworkVirtualGingivaMergeWithBridges;
                    byte b = ((!Config.ApplicationSettings.PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges) ? (byte)1 : (byte)0);
                    if (!partialFrameworkVirtualGingivaMergeWithBridges.GetValueOrDefault(b != 0))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                // Only thimble shapes, pontic preposthorobjects, prosthetic tooth bottoms and
                // parts that are both anatomic and reduced can go into the gingiva.
                if (topPart.PartType != ToothPartType.UntrimmedThimbleCrownShape && topPart.PartType != ToothPartType.ProstheticBridgePonticPreposthorobject && topPart.PartType != ToothPartType.ProstheticToothBottom && !(ToothPartTypeCollection.AnatomicParts.Contains(topPart.PartType) && ToothPartTypeCollection.ReducedParts.Contains(topPart.PartType)))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                // With a gingiva present, merging is refused only when the tooth already has a
                // prosthetic base.
                if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && (t[ToothPartType.PrepProstheticBase] == null || topPart.PartType == ToothPartType.UntrimmedThimbleCrownShape || flag2.GetValueOrDefault(false)) && (t[ToothPartType.PrepareGingiva] != null || t[ToothPartType.PrepareFullyGingiva] != null))
                {
                    if (t[ToothPartType.ProstheticBase] != null)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    return true;
                }
                return false;
            }
            GC.KeepAlive(this);
            return false;
        }

        protected ToothPart RunOnWaxUp(ToothPart waxUp, [MarshalAs(UnmanagedType.U1)] bool MergeMeshesForMilling)
        {
            // Empty wax-ups, wax-ups that are already merged parts and wax-ups still waiting for a
            // freeform minimum-thickness update are rejected by exception; the last case also
            // records a translated error on the tooth.
            if (waxUp == null || waxUp.TriangleCount == 0)
            {
                throw new ToothProcessorException("Waxup empty");
            }
            if (ToothPartTypeCollection.MergedParts.Contains(waxUp.PartType))
            {
                throw new ToothProcessorException("MergedPartsExist");
            }
            int? freeformPending = waxUp.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate");
            if (freeformPending.GetValueOrDefault(0) != 0)
            {
                this.AddUnfinishedFreeformError(waxUp);
                throw new ToothProcessorException("FreeformProcessorRequiresMinThicknessUpdate");
            }
            // Existing merged parts are removed from every tooth of the wax-up before creation, so
            // after a failed or cancelled creation those teeth hold no merged part from this call.
            foreach (Tooth tooth in waxUp.Teeth)
            {
                tooth.RemoveParts(ToothPartTypeCollection.MergedParts);
            }
            try
            {
                // The flag passed is the inverse of MergeMeshesForMilling.
                ToothPart mergedPart = createWaxUpMerge(waxUp, !MergeMeshesForMilling, ProcessorException, this.m_WatchDog);
                AsyncOperationWatchDog watchDog = this.m_WatchDog;
                if (watchDog != null && watchDog.CancellationPending)
                {
                    throw new UserBreakException();
                }
                // A null result from creation returns null without registering anything.
                if (mergedPart == null)
                {
                    GC.KeepAlive(this);
                    return null;
                }
                // The merged part is attached to each tooth of the wax-up that does not hold it
                // yet.
                foreach (Tooth tooth2 in waxUp.Teeth)
                {
                    if (!mergedPart.IsInTooth(tooth2))
                    {
                        tooth2.AddPart(mergedPart);
                    }
                }
                // The lock allows several wax-ups to be merged in parallel into the shared results
                // list; duplicates are skipped.
                lock (currentResults)
                {
                    if (!currentResults.Contains(mergedPart))
                    {
                        currentResults.Add(mergedPart);
                    }
                }
                mergedPart.SetProcessorsUsed(this.GetType());
                mergedPart.SetColorAndOpacityByType();
                mergedPart.IsAddedToViewer = true;
                // Axis of insertion and dental midline sub-objects are written last; the midline
                // uses the directions computed earlier.
                write_SubObject_AxisInsertionForBridge(mergedPart);
                this.write_SubObject_EstimatedDirectionOfDentalMidline(mergedPart);
                GC.KeepAlive(this);
                return mergedPart;
            }
            catch (UserBreakException)
            {
                throw;
            }
            catch (ToothProcessorException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other exception is turned into a user break when cancellation is pending, so
                // an abort during native work is reported as a cancel and not as an error.
                AsyncOperationWatchDog watchDog2 = this.m_WatchDog;
                if (watchDog2 != null && watchDog2.CancellationPending)
                {
                    throw new UserBreakException();
                }
                throw;
            }
        }

        protected static void write_SubObject_ToothModelInformation(ToothPart part)
        {
            // Uses the part as both target and source and -1 as the sub-object id.
            write_SubObject_ToothModelInformation(part, part, -1);
        }

        public void write_SubObject_EstimatedDirectionOfDentalMidline(ToothPart part)
        {
            if (part != null)
            {
                Vec3? direction;
                // A null IsUpper counts as lower jaw. The direction stays null unless the estimate
                // was computed for that jaw.
                if (part.IsUpper.GetValueOrDefault(false))
                {
                    direction = this.EstimatedDirectionOfDentalMidlineUpperJaw;
                }
                else
                {
                    direction = this.EstimatedDirectionOfDentalMidlineLowerJaw;
                }
                write_SubObject_EstimatedDirectionOfDentalMidline(part, direction);
                GC.KeepAlive(this);
            }
        }

        protected static unsafe void StoreMergePartsProcessorInformationIntoMetaData(ViewerObject vo, int subObjectIDOrMinusOne)
        {
            if (vo != null)
            {
                MergePartsProcessor.StoreMergePartsProcessorInformationIntoMetaData((IMesh*)vo.GetMesh(), subObjectIDOrMinusOne);
            }
        }

        protected static unsafe void StoreMergePartsProcessorInformationIntoMetaData(IMesh* pMesh)
        {
            // The pointer and the viewer-object forms pass -1 as the sub-object id.
            MergePartsProcessor.StoreMergePartsProcessorInformationIntoMetaData(pMesh, -1);
        }

        protected static void StoreMergePartsProcessorInformationIntoMetaData(ViewerObject vo)
        {
            MergePartsProcessor.StoreMergePartsProcessorInformationIntoMetaData(vo, -1);
        }

        protected static void StoreMergePartsProductionBlankThatMightHaveExistedBeforeMergingInformationIntoNewlyMergedPartBasedOnMergedSourceParts(ToothPart tpMerged)
        {
            if (tpMerged != null && !tpMerged.IsDisposedViewerObject && tpMerged.TriangleCount != 0 && tpMerged.Tooth != null)
            {
                // Only non-empty, undisposed merged parts with a tooth, excluding types saved
                // without merging, receive the production blank information of their source parts.
                if (ToothPartTypeCollection.MergedParts.Contains(tpMerged.PartType) && !ToothPartTypeCollection.PartsThatAreSavedWithoutMerging.Contains(tpMerged.PartType))
                {
                    ProductionBlankProcessor.MergePartsOnExistingBlanksTransferMergedSourcePartInfoFromUnmergedSourceToMergedParts(tpMerged);
                }
            }
        }

        protected static unsafe RetVal StoreMergedAttachmentInformationIntoMetaData(ViewerObject targetPart, ViewerObject sourcePart)
        {
            if (sourcePart != null && targetPart != null)
            {
                IMesh* sourceMesh = (IMesh*)sourcePart.GetMesh();
                // The native result code is cast straight to RetVal; a null target or source gives
                // InvalidParameter.
                return (RetVal)MeshNativeFunctions.CopyAttachmentMetaData((IMesh*)targetPart.GetMesh(), sourceMesh, false, false);
            }
            return RetVal.InvalidParameter;
        }

        protected static void ClearSubObjectData(ToothPart tp)
        {
            if (tp != null)
            {
                List<string> meshDataKeys = tp.GetMeshDataKeys();
                if (meshDataKeys != null)
                {
                    foreach (string key in meshDataKeys)
                    {
                        // Every mesh data entry whose key starts with SubObject_ is cleared; other
                        // keys stay.
                        if (key.StartsWith("SubObject_"))
                        {
                            tp.ClearMeshData(key);
                        }
                    }
                }
            }
        }

        protected void CalculateEstimatedDirectionOfDentalMidlineIfRequired()
        {
            Jaw jaw = this.GetJaw();
            // Both directions are reset first, so an earlier run's estimate never survives when
            // this run makes none.
            this.EstimatedDirectionOfDentalMidlineUpperJaw = default(Vec3?);
            this.EstimatedDirectionOfDentalMidlineLowerJaw = default(Vec3?);
            // Full-denture case: the setting is on and the jaw has more than one prosthetic tooth
            // and at least one clique framework tooth.
            bool fullDentureCase = Config.ApplicationSettings.ConstructionInfoWriteEstimatedDirectionsForFullDenture && jaw != null && jaw.AllPartsOfType(ToothPartType.ProstheticTooth).Count > 1 && jaw.AllTeethOfType(ReconstructionType.PartialDenture_FrameworkPin_Clique).Count > 0;
            if (Config.ApplicationSettings.ConstructionInfoWriteEstimatedDirectionOfDentalMidline || Config.ApplicationSettings.RotateRestorationsToDentalMidline != 0 || fullDentureCase)
            {
                if (jaw != null)
                {
                    for (int jawIndex = 0; jawIndex < 2; jawIndex++)
                    {
                        // Index 0 handles the lower jaw and index 1 the upper jaw.
                        List<Tooth> teeth = jawIndex == 0 ? jaw.LowerTeeth : jaw.UpperTeeth;
                        if (teeth == null || teeth.Count == 0)
                        {
                            continue;
                        }
                        // A jaw without applicable teeth is skipped even when it has teeth.
                        if (jawIndex == 0 ? base.ApplicableTeethLower.Count == 0 : base.ApplicableTeethUpper.Count == 0)
                        {
                            continue;
                        }
                        try
                        {
                            using (MesialAxisEstimator estimator = new MesialAxisEstimator())
                            {
                                estimator.init(jaw, teeth);
                                // The estimate is stored only when the estimator initialised and
                                // does not flag its result as possibly wrong.
                                if (estimator.IsInitialized && !estimator.EstimateMightBeWrong)
                                {
                                    Vec3 center = Vec3.Zero;
                                    Vec3 direction = Vec3.Zero;
                                    if (estimator.getDentalArchMidlineCenterAndDirectionToFrontTeeth(out center, out direction))
                                    {
                                        if (jawIndex == 0)
                                        {
                                            this.EstimatedDirectionOfDentalMidlineLowerJaw = direction;
                                        }
                                        else
                                        {
                                            this.EstimatedDirectionOfDentalMidlineUpperJaw = direction;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure for one jaw is reported and the loop goes on with the
                            // other jaw.
                            ErrorReporting.HandleException(new Exception("MergePartsMesialAxisEstimator crash", ex), true);
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        public Vec3? EstimatedDirectionOfDentalMidlineUpperJaw
        {
            get
            {
                return this.m_EstimatedDirectionOfDentalMidlineUpperJaw;
            }
            protected set
            {
                this.m_EstimatedDirectionOfDentalMidlineUpperJaw = value;
            }
        }

        public Vec3? EstimatedDirectionOfDentalMidlineLowerJaw
        {
            get
            {
                return this.m_EstimatedDirectionOfDentalMidlineLowerJaw;
            }
            protected set
            {
                this.m_EstimatedDirectionOfDentalMidlineLowerJaw = value;
            }
        }

        private void AddUnfinishedFreeformError(ToothPart top)
        {
            ProcessorException.AddError(ConfigBase.Translation["OldUnfinishedDesignsOnStartWarning"] + " " + Environment.NewLine + ConfigBase.Translation["FreeformProcessorRequiresMinThicknessUpdateError"] + " " + top.Name, top.Tooth);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool HasUnmergedDentureBridgeInCustomBridgeBottomMode(List<Tooth> teeth)
        {
            Type type = typeof(MergePartsProcessor);
            // Only the exact MergePartsProcessor type is checked; subclasses always get false.
            if (this.GetType() == type && teeth != null && teeth.Count > 0)
            {
                // The denture case is taken from the first tooth's jaw, or from the
                // duplicate-denture workflow of the teeth.
                bool dentureCase = teeth[0].Jaw.IsFullDentureOrSingleArchDentureCase || ProstheticToothSet.UseDuplicateDentureToothWorkflow(teeth).GetValueOrDefault(false);
                if (dentureCase && AdaptProstheticBaseProcessor.IsCustomBridgeBottomModeOn(teeth) && AdaptProstheticBaseProcessor.HasUnmergedBridgeSLM(teeth))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both paths clear the references and then call the base Dispose; the managed path
            // goes through DisposeManagedResources, and the finally blocks make sure the base
            // Dispose runs even if clearing throws.
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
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
                    this.ClearReferences();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
