using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using welnodor.Maintenance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using BridgeWithLength = DentalProcessors.ConnectorProcessor.BridgeWithLength;
using BridgeSampleError = DentalProcessors.ConnectorProcessor.BridgeSampleError;

namespace DentalProcessors
{
    public unsafe partial class MergePartsProcessor : IProcessor, IProcessorWithWatchDog
    {
        public bool? DoNotMergeAgainWhenProcessorIsReattached;
        /// <summary>
        /// When true, IsApplicableTooth rejects every tooth that has neither a telescope secondary
        /// part above the abutment nor a freeform thimble crown main strutting, and
        /// AddPossiblyApplicableConnectedTeeth skips the thimble, bridge and virtual gingiva
        /// expansion. Null is read as false at every use in this class.
        /// </summary>
        public bool? MergeSubstructuresLikeAbutmentsOnlyCase;
        /// <summary>
        /// Read with a default of true in AddPossiblyApplicableConnectedTeeth and in the first test
        /// of RequireProcessPonticModelToMergedToothAlways, but with a default of false in that
        /// method's second test, so null allows the first path and not the second. It is set to
        /// true once a virtual gingiva intersection pulls a neighbouring tooth into the applicable
        /// set.
        /// </summary>
        public bool? AllowPonticsWithVirtualGingivaBase;
        public bool? ThimbleCrownGingivaAdaptToCrownsQuestionAnswer;
        public bool? FreeformMergeWasTriggeredOnceAsDefaultStep;
        /// <summary>
        /// When true, IsApplicableTooth lets clasped denture teeth through without an adapted
        /// prosthetic base, and GetApplicableTeeth no longer empties its list for unmerged denture
        /// bridges in custom bridge bottom mode.
        /// </summary>
        public bool? PreliminaryBridgeMergingOnlyMode;
        /// <summary>
        /// Merged parts created by RunOnWaxUp; additions lock on the list itself and skip
        /// duplicates. ClearReferences sets it to null, so it is unusable after disposal.
        /// </summary>
        public List<ToothPart> currentResults;
        public bool? AutoBackAfterReattach;
        /// <summary>
        /// Set to null in the constructor and in ClearReferences.
        /// </summary>
        public List<KeyValuePair<WeakReferenceT<ToothPart>, Type>> m_SupraStructureAllowedForTheseParts;
        public List<KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>> m_bridgeconstraintproblems;
        /// <summary>
        /// Becomes true after the first UndoActionStoreBackup that finds a jaw. It stops later
        /// backups from overwriting the four captured workflow flags, and UndoAction restores those
        /// flags only while it is true.
        /// </summary>
        protected bool? m_UndoActionStoreBackupStoredLastFlags;
        /// <summary>
        /// Captured at most once, on the first backup where the jaw has a value;
        /// ResetModelBuildingRequiredBeforeStart writes it back to the jaw and then clears it.
        /// </summary>
        protected bool? m_ModelBuildingRequiredBeforeStart;
        protected bool? m_ThimbleCrownWorkflowTriggeredByUserBeforeStart;
        protected bool? m_OverdentureWorkflowTriggeredByUserBeforeStart;
        protected bool? m_VirtualPreparationWorkflowTriggeredByUser;
        protected bool? m_OrthoWorkflowTriggeredByUser;
        protected bool m_IOSaveErrorOccured;
        protected bool m_WasCanceled;
        /// <summary>
        /// Readonly and created in the constructor, so the reference itself never changes, only its
        /// contents.
        /// </summary>
        protected readonly Dictionary<int, int> currentAttachmentConnections;
        protected bool m_MergeMeshesForMilling;
        protected AsyncOperationWatchDog m_WatchDog;
        /// <summary>
        /// Volatile so that a Cancel on one thread is seen by a thread polling IsRunning. Cancel
        /// only ever clears it.
        /// </summary>
        protected volatile bool m_IsRunning;
        protected static int m_LastRunId;
        /// <summary>
        /// Maps a part to a spline helper and a viewer object;
        /// ClearTemporaryCachesForThisProcessorControlRun disposes both elements of every entry and
        /// then empties the map.
        /// </summary>
        protected Dictionary<ToothPart, KeyValuePair<SplineCurveDrawingInterface, ViewerObject>> _MergeBiteSplintPrepareBiteSplintToothTrimmingCache;
        /// <summary>
        /// Set by CalculateEstimatedDirectionOfDentalMidlineIfRequired; stays null when estimation
        /// is not requested or fails for that jaw.
        /// </summary>
        protected Vec3? m_EstimatedDirectionOfDentalMidlineUpperJaw;
        protected Vec3? m_EstimatedDirectionOfDentalMidlineLowerJaw;
        /// <summary>
        /// Per-tooth tri-state for a thimble crown merge pass. A missing dictionary or a missing
        /// key is read as null. WillToothModelBeInMergedInVirtualGingivaNow skips the construction
        /// parameter check for any tooth with a value, even false.
        /// </summary>
        protected Dictionary<Tooth, bool?> InThimbleCrownMergePassOfTeeth;
        protected bool? InThimbleCrownMergePassOfTeethOver;

        public MergePartsProcessor()
        {
            DoNotMergeAgainWhenProcessorIsReattached = null;
            MergeSubstructuresLikeAbutmentsOnlyCase = null;
            AllowPonticsWithVirtualGingivaBase = null;
            ThimbleCrownGingivaAdaptToCrownsQuestionAnswer = null;
            FreeformMergeWasTriggeredOnceAsDefaultStep = null;
            PreliminaryBridgeMergingOnlyMode = null;
            m_UndoActionStoreBackupStoredLastFlags = null;
            m_ModelBuildingRequiredBeforeStart = null;
            m_ThimbleCrownWorkflowTriggeredByUserBeforeStart = null;
            m_OverdentureWorkflowTriggeredByUserBeforeStart = null;
            m_VirtualPreparationWorkflowTriggeredByUser = null;
            m_OrthoWorkflowTriggeredByUser = null;
            m_IOSaveErrorOccured = false;
            m_WasCanceled = false;
            m_MergeMeshesForMilling = true;
            currentResults = new List<ToothPart>();
            currentAttachmentConnections = new Dictionary<int, int>();
            m_SupraStructureAllowedForTheseParts = null;
            m_bridgeconstraintproblems = null;
            // constructed only becomes true after every setting below succeeded; if any of them
            // throws, the finally block disposes the base before the exception leaves the
            // constructor.
            bool constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.MergePartsProcessorControl";
                SetJawNeedSaveSceneFlagAfterAccept = true;
                MultithreadAction = false;
                // Jaw movement is allowed unless the application setting locks it for the whole
                // merge step.
                JawMovementAllowed = !DentalData.Config.ApplicationSettings.MergePartsJawMovementLockAllTime;
                m_IsRunning = false;
                m_WatchDog = new AsyncOperationWatchDog();

                AsyncSettings.ShowBusyControlWhileRunning = false;
                AsyncSettings.EnableCancel = true;
                AsyncSettings.RenderCopiesForModifiedParts = false;
                AsyncSettings.EnableJawMovement = false;

                ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;
                // GC.KeepAlive(this), here and throughout the class, keeps the instance reachable
                // up to that point, so it cannot be finalized while the method is still running.
                GC.KeepAlive(this);
                constructed = true;
            }
            finally
            {
                // Runs only on the failure path, so a half-built instance does not keep base
                // resources alive.
                if (!constructed)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Closing the wizard never accepts this step on its own.
        /// </summary>
        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        /// <summary>
        /// The modified set is all merged part types together with the types saved without merging,
        /// minus the surgical guide merged types, which this step leaves alone.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            try
            {
                return ToothPartTypeCollection.MergedParts.Join(ToothPartTypeCollection.PartsThatAreSavedWithoutMerging).Minus(ToothPartTypeCollection.SurgicalGuideMergedParts);
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// These are the construction parameters this step reads while merging and cutting screw
        /// channels, so the framework treats them as ones it changes.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(ConstructionParam.ContraformCutType_TopOnModel, ConstructionParam.ContraformCutType_TopOnMerged, ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMode_ForTooth, ConstructionParam.ScrewChannelDiameter, ConstructionParam.ScrewChannelMinDiameter, ConstructionParam.MesialAxisOnModel);
        }

        /// <summary>
        /// Returns preparations only while undercut visualization is enabled for this step;
        /// otherwise it returns an empty collection, so GetModifiedPartsIndirectly adds nothing.
        /// </summary>
        public virtual ToothPartTypeCollection GetUndercutVisualizationParts()
        {
            try
            {
                return DentalData.Config.ApplicationSettings.VisualizeUndercutsInMergeStep ? ToothPartTypeCollection.Preparations : new ToothPartTypeCollection();
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Model and articulator parts change as a side effect of merging; the undercut
        /// visualization types are appended to them.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            try
            {
                var partTypes = new ToothPartTypeCollection(ToothPartType.ModelNoAttachment, ToothPartType.Articulator, ToothPartType.ModelWithAttachment);
                partTypes.AddRange(GetUndercutVisualizationParts());
                return partTypes;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            try
            {
                return ToothPartTypeCollection.MergePartsProcessorInput;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            try
            {
                return ToothPartTypeCollection.None;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns true when an existing merged part must be kept instead of being rebuilt. Parts
        /// saved without merging are always kept. A custom bridge bottom, or a bridge on a partial
        /// denture when the adapt-tooth-pocket workflow is forced, is kept when the tooth has a
        /// preparation, one of the three prosthetic base adaption processors touched the part, and
        /// adaption or change is recorded. A pontic bottom is kept when either bridge generation
        /// succeeded. A null part or a part without a tooth gives false.
        /// </summary>
        public virtual bool AlwaysKeepThisExistingMergedPart(ToothPart tp)
        {
            if (tp?.Tooth != null)
            {
                // True only when the partial framework adapt-tooth-pocket workflow for bridges is
                // on, the part is a merged bridge or waxup, and its tooth is a partial denture.
                bool forceMergeWorkflow = DentalData.Config.ApplicationSettings.PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges && ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(tp.PartType) && tp.Tooth.ReconstructionType == ReconstructionType.PartialDenture;

                if (ToothPartTypeCollection.PartsThatAreSavedWithoutMerging.Contains(tp.PartType))
                    return true;

                // The nested checks must all pass, in order: the type test, an existing
                // preparation, then a prosthetic base adaption processor, then proof of adaption.
                if (tp.PartType == ToothPartType.CustomBridgeBottomOnNoPartialFramework || forceMergeWorkflow)
                    if (tp.Tooth[ToothPartType.Preparation] != null)
                        if (tp.GetProcessorsUsed(typeof(AdaptProstheticBaseProcessor)) || tp.GetProcessorsUsed(typeof(AdaptProstheticBaseForMergedTeethProcessor)) || tp.GetProcessorsUsed(typeof(AdaptProstheticBaseForPartialFrameworkProcessor)))
                            if (tp.GetMeshData_Int("ProstheticToothIsAdapted").GetValueOrDefault(0) > 0 || ProstheticToothPlacementProcessor.WasProstheticToothPossiblyChangedByProcessors(tp, true).GetValueOrDefault(false) || forceMergeWorkflow && tp.GetMeshData_Int("AdaptToProstheticBaseBridgeAsInputAppliedOnceToBaseMeshLastChangedTIMEVALUEBridge").GetValueOrDefault(-100) != -100)
                                return true;

                // A pontic bottom is kept if either stored success counter is positive, whichever
                // adaption route produced it.
                if (tp.PartType == ToothPartType.ToothModelBridgePonticsBottom)
                    if (tp.GetMeshData_Int("AdaptProstheticBaseProcessorGenerateMergedBridgesByConnectingSurfacesSucceded").GetValueOrDefault(0) > 0 ||
                        tp.GetMeshData_Int("AdaptProstheticBaseProcessorRunProstheticBridgeBottomGenerationSucceded").GetValueOrDefault(0) > 0)
                        return true;
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Widens ApplicableTeeth with teeth that must be merged together with the current ones. It
        /// seeds the bridges from FindBridgesToMerge, adds teeth from thimble substructure chains
        /// and from bridges, recomputing the bridges after each addition, then joins bridges
        /// sharing a base part, adds teeth whose virtual gingiva bottom intersects a shared base,
        /// and finally adds every tooth of every bridge. Nothing happens when ApplicableTeeth is
        /// null or empty.
        /// </summary>
        public void AddPossiblyApplicableConnectedTeeth()
        {
            try
            {
                if ((this.ApplicableTeeth != null) && (this.ApplicableTeeth.Count != 0))
                {
                    List<ToothList> teethInBridges = FindBridgesToMerge(this.ApplicableTeeth, false);
                    // The thimble and bridge expansion is skipped entirely in the abutments-only
                    // mode.
                    if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                    {
                        try
                        {
                            // Each returned group is a chain of thimble shapes, connectors and
                            // preparations; any tooth of any part in a group joins the applicable
                            // set.
                            List<List<ToothPart>> thimbleSubstructureBridgesToMerge = FindThimbleSubstructureBridgesToMerge(this.ApplicableTeeth);
                            if (thimbleSubstructureBridgesToMerge != null)
                            {
                                bool addedThimbleBridgeTeeth = false;
                                foreach (List<ToothPart> thimbleBridge in thimbleSubstructureBridgesToMerge)
                                {
                                    foreach (ToothPart thimblePart in thimbleBridge)
                                    {
                                        foreach (Tooth tooth in thimblePart.Teeth)
                                        {
                                            if (!this.ApplicableTeeth.Contains(tooth))
                                            {
                                                Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth because of a thimble substructure bridge connection:" + tooth.ToothNumber);
                                                this.AddPossiblyApplicableTooth(tooth);
                                                addedThimbleBridgeTeeth = true;
                                            }
                                        }
                                    }
                                }
                                if (addedThimbleBridgeTeeth)
                                {
                                    // The bridges are recomputed because the added teeth are part
                                    // of the input, so bridges reaching from them are included in
                                    // the next step.
                                    teethInBridges = FindBridgesToMerge(this.ApplicableTeeth, false);
                                }
                            }
                            // The same guard as above is repeated here, inside the preamble's try
                            // block.
                            if (((teethInBridges != null) && (teethInBridges.Count > 0)) && !this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                            {
                                bool addedBridgeTeeth = false;
                                foreach (List<Tooth> bridgeTeeth in teethInBridges)
                                {
                                    foreach (Tooth tooth2 in bridgeTeeth)
                                    {
                                        if (!this.ApplicableTeeth.Contains(tooth2))
                                        {
                                            Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth because of a bridge connection:" + tooth2.ToothNumber);
                                            this.AddPossiblyApplicableTooth(tooth2);
                                            addedBridgeTeeth = true;
                                        }
                                    }
                                }
                                if (addedBridgeTeeth)
                                {
                                    teethInBridges = FindBridgesToMerge(this.ApplicableTeeth, false);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failure in this preamble is reported and swallowed; the method
                            // goes on with whatever teethInBridges held at that moment.
                            ErrorReporting.HandleException(new Exception("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth Preamble", exception), true);
                        }
                    }
                    if ((teethInBridges != null) && (teethInBridges.Count > 0))
                    {
                        // Abutments-only mode does not join bridges through their gingiva bases,
                        // so each bridge stays separate for the loop below.
                        if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                        {
                            // Bridges sharing a preparation are joined before the loop, so that
                            // each shared base is checked only once through testedBaseParts.
                            ConnectBridgesToMergeByVirtualGingivaBase(this.ApplicableTeeth, teethInBridges);
                        }
                        // Collects base parts already tested so that a preparation shared by
                        // several teeth is processed once per call.
                        List<ToothPart> testedBaseParts = new List<ToothPart>();
                        foreach (List<Tooth> bridgeTeeth in teethInBridges)
                        {
                            ToothPart part;
                            foreach (Tooth tooth3 in bridgeTeeth)
                            {
                                // The virtual gingiva test runs only outside abutments-only mode
                                // and while pontics on a virtual gingiva base are allowed; null
                                // counts as allowed here.
                                if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && this.AllowPonticsWithVirtualGingivaBase.GetValueOrDefault(true))
                                {
                                    // A neighbour counts when it has one of these two waxup bottom
                                    // types with triangles.
                                    ToothPartTypeCollection types = new ToothPartTypeCollection(ToothPartType.VirtualWaxupBottom, ToothPartType.WaxupBottom);
                                    // The base part is the preparation if there is one, otherwise
                                    // the tooth model bottom; a tooth with neither, or with an
                                    // empty base, is skipped for this test only and is still added
                                    // below.
                                    part = tooth3.GetPartByType(ToothPartType.Preparation);
                                    if (part == null)
                                    {
                                        part = tooth3[ToothPartType.ToothModelBottom];
                                        if (part == null)
                                        {
                                            continue;
                                        }
                                    }
                                    if (part.TriangleCount == 0)
                                    {
                                        continue;
                                    }
                                    // testedBaseParts keeps a preparation shared by several teeth from being
                                    // tested twice. Teeth that already have a prosthetic gingiva
                                    // side or a prosthetic bridge pontic are not tested.
                                    if ((part != null) && !testedBaseParts.Contains(part) && (tooth3.GetPartByType(new ToothPartTypeCollection(ToothPartType.ProstheticToothGingivaSide, ToothPartType.ProstheticToothBridgePontic)) == null))
                                    {
                                        // The jaw transformation is applied to the base and to
                                        // each candidate before the intersection test, so the test
                                        // works on the transformed meshes.
                                        part.ApplyTransformationToMeshUsingJawMatrix();
                                        testedBaseParts.Add(part);
                                        // Only teeth that share this base part and are not yet
                                        // applicable are candidates.
                                        foreach (Tooth tooth4 in part.Teeth)
                                        {
                                            if (!this.ApplicableTeeth.Contains(tooth4))
                                            {
                                                ToothPart part2 = tooth4.GetPartByType(types);
                                                if ((part2 != null) && (part2.TriangleCount > 0))
                                                {
                                                    part2.ApplyTransformationToMeshUsingJawMatrix();
                                                    if (MeshGenerationToolsWrapper.GingivaIntersectionExistsBetweenToothParts(part.GetMesh(), part2.GetMesh()) && !this.ApplicableTeeth.Contains(tooth4))
                                                    {
                                                        // An intersection switches virtual gingiva pontics
                                                        // on for the rest of this processor's use, which
                                                        // also changes the defaults read in
                                                        // RequireProcessPonticModelToMergedToothAlways.
                                                        this.AllowPonticsWithVirtualGingivaBase = true;
                                                        Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth because of virtual gingiva :" + tooth4.ToothNumber);
                                                        this.AddPossiblyApplicableTooth(tooth4);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Every tooth of every bridge ends up applicable, whatever the
                                // virtual gingiva test found.
                                if (!this.ApplicableTeeth.Contains(tooth3))
                                {
                                    Trace.WriteLine("MergePartsProcessor::AddPossiblyApplicableConnectedTeeth :" + tooth3);
                                    this.AddPossiblyApplicableTooth(tooth3);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns the part a tooth contributes to a thimble crown merge: its thimble crown
        /// substructure when that is non-empty, otherwise a prereduced virtual waxup bottom or SLM
        /// bottom on a tooth with a preparation, and only when the setting forces merged thimble
        /// substructures or the design mode is positive. Otherwise it returns null.
        /// </summary>
        public static ToothPart GetThimbleCrownShapeToMerge(Tooth t)
        {
            ToothPart toMerge = t[ToothPartType.ThimbleCrownSubstructure];
            if ((toMerge != null) && (toMerge.TriangleCount == 0))
            {
                toMerge = null;
            }
            // A design mode of 0 on the tooth falls back to the application default; for example a
            // tooth parameter of 0 with a default of 2 gives mode 2, which enables the fallback
            // below.
            int thimbleCrownDesignMode = t.GetConstructionParamAsInteger(ConstructionParam.ThimbleCrownDesignMode, 0);
            if (thimbleCrownDesignMode == 0)
            {
                thimbleCrownDesignMode = DentalData.Config.ApplicationSettings.ThimbleCrownDesignModeDefault;
            }
            if ((toMerge == null) && (DentalData.Config.ApplicationSettings.ThimbleCrownMergePartsAlwaysCreateMergedThimbleSubstructure || (thimbleCrownDesignMode > 0)))
            {
                // A virtual waxup bottom is preferred over an SLM bottom.
                ToothPart tp = t[ToothPartType.VirtualWaxupBottom] ?? t[ToothPartType.SLMBottom];
                if ((tp != null) && LoadToothmodelProcessor.IsPrereducedThimbleCrown(tp).Value && (t.GetPartByType(ToothPartType.Preparation) != null))
                {
                    toMerge = tp;
                }
            }
            return toMerge;
        }

        /// <summary>
        /// Groups thimble shapes into chains that must be merged together. Each thimble shape of
        /// the given teeth seeds its own group; groups then grow through connectors, preparations
        /// or mockup teeth and the shapes on their teeth, and two groups are joined as soon as one
        /// would add a part the other already holds. Growth repeats until a full pass adds nothing,
        /// and each group is then sorted along the jaw. Null or empty input, or input without
        /// thimble shapes, yields an empty list.
        /// </summary>
        public static List<List<ToothPart>> FindThimbleSubstructureBridgesToMerge(List<Tooth> StartingFromTheseTeeth)
        {
            List<List<ToothPart>> groups = new List<List<ToothPart>>();
            if ((StartingFromTheseTeeth != null) && (StartingFromTheseTeeth.Count != 0))
            {
                foreach (Tooth tooth in StartingFromTheseTeeth)
                {
                    ToothPart thimbleShape = GetThimbleCrownShapeToMerge(tooth);
                    if (thimbleShape != null)
                    {
                        List<ToothPart> newGroup = new List<ToothPart> {
                            thimbleShape
                        };
                        groups.Add(newGroup);
                    }
                }
                // Without any seed there is nothing to grow, so the fixed-point loop is not
                // entered.
                if (groups.Count == (0))
                {
                    return groups;
                }
                bool changed;
                // Each pass may add parts that open new links, so passes repeat until no group
                // changes.
                do
                {
                    changed = false;
                    for (int i = 0; i < groups.Count; i++)
                    {
                        List<ToothPart> group = groups[i];
                        List<ToothPart> partsToAdd = new List<ToothPart>();
                        // New parts are first collected in partsToAdd and only added to group after
                        // this foreach, so group is never changed while it is being enumerated.
                        foreach (ToothPart part in group)
                        {
                            // Parts that are not preparations or mockup teeth are crown-side
                            // parts; the other branch handles the base side.
                            if ((part.PartType != ToothPartType.Preparation) && (part.PartType != ToothPartType.MockupTooth))
                            {
                                // A connector whose one end is in the group pulls in its other
                                // end; a connector with both or neither end in the group adds
                                // nothing.
                                if (part.PartType == ToothPartType.Connector)
                                {
                                    ConnectorPart connector = part as ConnectorPart;
                                    if (connector != null)
                                    {
                                        if (group.Contains(connector.Part1) && !group.Contains(connector.Part2))
                                        {
                                            partsToAdd.Add(connector.Part2);
                                        }
                                        else if (group.Contains(connector.Part2) && !group.Contains(connector.Part1))
                                        {
                                            partsToAdd.Add(connector.Part1);
                                        }
                                    }
                                }
                                else if (part.Teeth.Count == 1)
                                {
                                    // A single-tooth crown part adds the connectors of its tooth
                                    // that end at this part, plus the tooth's mockup tooth, or
                                    // failing that its preparation.
                                    Tooth tooth2 = part.Tooth;
                                    foreach (ViewerObject connectorObject in tooth2.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Connector)))
                                    {
                                        ConnectorPart connector = connectorObject as ConnectorPart;
                                        if (((connector != null) && !group.Contains(connector)) && ((connector.Part1 == part) || (connector.Part2 == part)))
                                        {
                                            partsToAdd.Add(connector);
                                        }
                                    }
                                    ToothPart prep = tooth2[ToothPartType.MockupTooth] ?? tooth2[ToothPartType.Preparation];
                                    if (prep != null && !group.Contains(prep))
                                    {
                                        partsToAdd.Add(prep);
                                    }
                                }
                            }
                            else
                            {
                                // For each tooth standing on a preparation or mockup, its thimble
                                // shape is added, or failing that the first existing bottom in the
                                // order virtual waxup, SLM, waxup, bridge tiles.
                                foreach (Tooth tooth3 in part.Teeth)
                                {
                                    ToothPart h = GetThimbleCrownShapeToMerge(tooth3);
                                    if (h != null)
                                    {
                                        if (!group.Contains(h))
                                        {
                                            partsToAdd.Add(h);
                                        }
                                    }
                                    else
                                    {
                                        // The fallback bottom lets a non-thimble tooth on a shared
                                        // preparation join the chain.
                                        ToothPart hh = tooth3[ToothPartType.VirtualWaxupBottom] ?? tooth3[ToothPartType.SLMBottom] ?? tooth3[ToothPartType.WaxupBottom] ?? tooth3[ToothPartType.BridgeTilesBottom];
                                        if (hh != null && !group.Contains(hh))
                                        {
                                            partsToAdd.Add(hh);
                                        }
                                    }
                                }
                            }
                        }
                        // Parts found in this pass are applied only now; a part already in the
                        // group is skipped.
                        if (partsToAdd.Count > 0)
                        {
                            foreach (ToothPart partToAdd in partsToAdd)
                            {
                                if (!group.Contains(partToAdd))
                                {
                                    // If the part already belongs to another group, that whole
                                    // group is absorbed into this one and removed. For example,
                                    // with groups [A, P] and [B, Q], if group 0 wants Q, group 0
                                    // becomes [A, P, B, Q] and group 1 disappears.
                                    bool joinedOtherGroup = false;
                                    for (int j = 0; j < groups.Count; j++)
                                    {
                                        if (j != i)
                                        {
                                            List<ToothPart> otherGroup = groups[j];
                                            if (otherGroup.Contains(partToAdd))
                                            {
                                                joinedOtherGroup = true;
                                                foreach (ToothPart otherGroupPart in otherGroup)
                                                {
                                                    if (!group.Contains(otherGroupPart))
                                                    {
                                                        group.Add(otherGroupPart);
                                                    }
                                                }
                                                groups.RemoveAt(j);
                                                // Removing a group in front of i shifts group down
                                                // by one. Decrementing i keeps it pointing at group.
                                                if (j < i)
                                                {
                                                    i--;
                                                }
                                            }
                                        }
                                    }
                                    // Either absorbing a group or adding a single part marks the
                                    // pass as changed, so another pass runs.
                                    if (joinedOtherGroup)
                                    {
                                        changed = true;
                                    }
                                    else
                                    {
                                        group.Add(partToAdd);
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                }
                while (changed);
                // Sorting happens only after the groups are final.
                for (int k = 0; k < groups.Count; k++)
                {
                    ToothSorter.SortTeethAlongJaw(groups[k]);
                }
                return groups;
            }
            return groups;
        }

        /// <summary>
        /// Returns null when the tooth has a connector, false for a single pontic (a pontic model
        /// with a bridge tiles bottom), and true when the virtual gingiva conditions hold for a
        /// tooth on a preparation or mockup. Otherwise, when virtual gingiva pontics are not
        /// allowed or there is no preparation, the single pontic settings decide; in every
        /// remaining case it returns true.
        /// </summary>
        public virtual bool? RequireProcessPonticModelToMergedToothAlways(Tooth t)
        {
            if (t[ToothPartType.Connector] != null)
            {
                GC.KeepAlive(this);
                return new bool?();
            }
            else if (t[ToothPartType.PonticModel] != null && t[ToothPartType.BridgeTilesBottom] != null)
            {
                GC.KeepAlive(this);
                return false;
            }
            else
            {
                // All six conditions must hold: the setting, not abutments-only, virtual gingiva
                // pontics allowed (null counts as allowed), a preparation or mockup, a waxup or
                // virtual waxup bottom, and a natural tooth without a pontic model.
                if (DentalData.Config.ApplicationSettings.MergePartsAllowMergingSinglePonticsWhenVirtualGingivaExists)
                    if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                        if (this.AllowPonticsWithVirtualGingivaBase.GetValueOrDefault(true))
                            if (t[ToothPartType.Preparation] != null || t[ToothPartType.MockupTooth] != null)
                                if (t[ToothPartType.WaxupBottom] != null || t[ToothPartType.VirtualWaxupBottom] != null)
                                    if (((t.ImplantType == ImplantType.NoImplant) && (t[ToothPartType.PonticModel] == null)))
                                    {
                                        GC.KeepAlive(this);
                                        return true;
                                    }

                // Here null counts as not allowed, unlike the test above, so a null flag enters
                // this block.
                if (!this.AllowPonticsWithVirtualGingivaBase.GetValueOrDefault(false) || (t[ToothPartType.Preparation] == null))
                {
                    bool isDirectCutCase = false;
                    // A direct cut case is AllAroundGingiva, or a mockup tooth with
                    // OnlyAroundPreparations; OnlyAroundPreparations is also the default when the
                    // tooth has no parameter.
                    AdaptToGingivaHardDirectCutMode prostheticBridgeMode = t.GetConstructionParamAsEnum<AdaptToGingivaHardDirectCutMode>(ConstructionParam.BridgeGingivaAdaptContourAppliance_ForTooth, AdaptToGingivaHardDirectCutMode.OnlyAroundPreparations);
                    if ((prostheticBridgeMode == AdaptToGingivaHardDirectCutMode.AllAroundGingiva) || ((t.ReconstructionType == ReconstructionType.MockupTooth) && (prostheticBridgeMode == AdaptToGingivaHardDirectCutMode.OnlyAroundPreparations)))
                        isDirectCutCase = true;

                    // When single pontics are not generally allowed and the direct cut exception
                    // does not apply, the result depends only on the partial framework setting and
                    // on whether any tooth of the jaw is a partial denture. For example, with
                    // single pontics off, the direct cut setting on and a direct cut case, the
                    // second test fails and the method falls through to true.
                    if (!DentalData.Config.ApplicationSettings.MergePartsAllowMergingSinglePontics)
                        if (!DentalData.Config.ApplicationSettings.MergePartsAllowMergingSinglePonticsInAdaptToGingivaHardDirectCutMode || !isDirectCutCase)
                            if (DentalData.Config.ApplicationSettings.MergePartsAllowMergingSinglePonticsWhenPartialFrameworkExists && t.Jaw != null)
                            {
                                // The scan stops at the first partial denture tooth.
                                bool hasPartialDenture = false;
                                foreach (Tooth tooth in t.Jaw.Teeth)
                                {
                                    hasPartialDenture = (tooth.ReconstructionType == ReconstructionType.PartialDenture) || hasPartialDenture;
                                    if (hasPartialDenture)
                                        break;
                                }
                                if (hasPartialDenture)
                                {
                                    GC.KeepAlive(this);
                                    return true;
                                }
                                GC.KeepAlive(this);
                                return false;
                            }
                            else
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                }

                // Reached when single pontics are allowed, when the direct cut exception applies,
                // or when the block above was not entered.
                return true;
            }
        }

        /// <summary>
        /// Returns false to exclude the tooth. Returns null to accept it, with toothPriority set to
        /// HighPriority or 0. It never returns true. hasThimbleCrownSubstructure marks a thimble
        /// crown substructure. isSinglePontic marks a single pontic, meaning both a pontic model
        /// and a bridge tiles bottom.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Stored as 0 or 1 and only used at the end to lower the priority of thimble teeth
            // without a preparation.
            int hasThimbleCrownSubstructure = (t[ToothPartType.ThimbleCrownSubstructure] != null) ? 1 : 0;
            bool isSinglePontic = (t[ToothPartType.PonticModel] != null) && (t[ToothPartType.BridgeTilesBottom] != null);
            // Teeth without a reconstruction are never merged.
            if (ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType))
            {
                GC.KeepAlive(this);
                return false;
            }
            else
            {
                // Small restorations and denture teeth without prosthetic gingiva parts or
                // connectors are merged only when RequireProcessPonticModelToMergedToothAlways
                // says true; its null and false both exclude the tooth. Single pontics skip this
                // test.
                if (!isSinglePontic && ((t.ReconstructionType == ReconstructionType.Inlay) || (t.ReconstructionType == ReconstructionType.Onlay) || (t.ReconstructionType == ReconstructionType.SinglePartialCrown) || (t.ReconstructionType == ReconstructionType.ComplexApproximalCaries) || (t.ReconstructionType == ReconstructionType.DentureTooth) || (t.ReconstructionType == ReconstructionType.PartialDenture)) && (((t[ToothPartType.ProstheticToothGingivaSide] == null) && (t[ToothPartType.ProstheticToothBridgePontic] == null)) && (t[ToothPartType.Connector] == null)))
                {
                    bool? retVal = RequireProcessPonticModelToMergedToothAlways(t);
                    if (!retVal.GetValueOrDefault(false))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }
                // In abutments-only mode a tooth must carry one of the two substructure types to
                // take part.
                if (this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && ((t[ToothPartType.TelescopeeSecondaryPartAboveAbutment] == null) && (t[ToothPartType.FreeformThimbleCrownMainStrutting] == null)))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // Bridges are computed over all candidate teeth so a tooth can see its neighbours.
                var bridgeList = DentalData.ToothSorter.FindBridges(tryTeeth, false);
                // A tooth without abutment that is not a single pontic is excluded when any tooth
                // of its bridge has a top part without a waxup, where the top part is a telescope
                // secondary part made by CrownBottomProcessor or a waxup top.
                if (!(t.ImplantTypeHasAbutment || isSinglePontic))
                {
                    foreach (List<Tooth> bridge in bridgeList)
                    {
                        if (bridge.Contains(t))
                        {
                            foreach (var neighborTooth in bridge)
                            {
                                if (((neighborTooth[ToothPartType.TelescopeeSecondaryPartAboveAbutment] != null && neighborTooth[ToothPartType.TelescopeeSecondaryPartAboveAbutment].GetProcessorsUsed(typeof(CrownBottomProcessor))) ||
                                    neighborTooth[ToothPartType.WaxupTop] != null) &&
                                    (neighborTooth[ToothPartType.Waxup] == null))
                                {
                                    GC.KeepAlive(this);
                                    return false;
                                }
                            }
                        }
                    }
                }

                // A ceramic cap needs its veneer. The priority is high when this processor type
                // has not yet touched the veneer and 0 when it has; the tooth is then accepted at
                // once, skipping all later checks.
                if (t.ReconstructionType == ReconstructionType.CeramicCap)
                {
                    ToothPart part = t[ToothPartType.Veneer];
                    if (part == null)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    // base.GetType() still returns the runtime type, so a derived processor checks
                    // for itself.
                    if (!part.GetProcessorsUsed(base.GetType()))
                        toothPriority = HighPriority;
                    else
                        toothPriority = 0;
                    GC.KeepAlive(this);
                    return new bool?();
                }

                // Suprastructures and bar design teeth need a bar design on the abutment.
                if ((t.ReconstructionType == ReconstructionType.ImplantSuprastructure) || BarDesignHelper.IsBarDesignInWizard(t))
                {
                    if (t[ToothPartType.BarDesignOnAbutment] == null)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }

                // Custom abutment teeth need a telescope secondary part above the abutment.
                if (t.ReconstructionType == ReconstructionType.ImplantCustomAbutment || t.ImplantTypeHasCustomAbutment)
                {
                    if (t[ToothPartType.TelescopeeSecondaryPartAboveAbutment] == null)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                }

                // Implants other than these four types need an abutment part to be merged.
                if (((t.ImplantType != ImplantType.NoImplant) && (t.ImplantType != ImplantType.AbutmentAndCrown) && (t.ImplantType != ImplantType.TelescopeeSecondaryPartAboveAbutment)) && (t.ImplantType != ImplantType.TelescopeePartAboveAbutment) && (t[ToothPartType.Abutment] == null))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // A clasped denture tooth needs an adapted prosthetic base unless only preliminary
                // bridge merging is being done.
                if ((t.ReconstructionType == ReconstructionType.ClaspedDenture) && ((t[ToothPartType.AdaptedProstheticBase] == null) && !this.PreliminaryBridgeMergingOnlyMode.GetValueOrDefault(false)))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // A complete denture tooth needs both the bite template top part and a prosthetic
                // bridge top.
                if ((t.ReconstructionType == ReconstructionType.CompleteDentures) && ((((t[GetProstheticBiteTemplateTopPartTypeForMerging()] == null) || (t[ToothPartType.ProstheticToothBridgeTop] == null)))))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // A merged part made by this processor counts as already merged when its pending
                // save counter is at least 2, saving is not disabled for it, and the construction
                // info writer reports it was probably merged once.
                bool isTopPartAlreadyMerged = false;
                foreach (ToothPart topPart in t.GetAllPartsByType(ToothPartTypeCollection.MergedParts))
                {
                    if (topPart.GetProcessorsUsed(typeof(MergePartsProcessor)))
                    {
                        int? count = topPart.GetMeshData_Int("SaveModifiedPartsToOutputFilePending");
                        if (count.GetValueOrDefault(0) >= 2)
                        {
                            if (!topPart.SaveFileForProductionDisabledForThisPart)
                            {
                                if (ConstructionInfoFileWriter.WasThisPartProbablyMergedOnce(topPart).GetValueOrDefault(false))
                                {
                                    isTopPartAlreadyMerged = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Parts saved without merging count too. Those this processor touched must pass
                // the same three tests; untouched ones count unless one of the exceptions below
                // applies.
                foreach (ToothPart topPart2 in t.GetAllPartsByType(ToothPartTypeCollection.PartsThatAreSavedWithoutMerging))
                {
                    if (topPart2.GetProcessorsUsedCount(typeof(MergePartsProcessor)) > 0)
                    {
                        int? count = topPart2.GetMeshData_Int("SaveModifiedPartsToOutputFilePending");
                        if ((!(count.GetValueOrDefault(0) >= 2)) || topPart2.SaveFileForProductionDisabledForThisPart || !ConstructionInfoFileWriter.WasThisPartProbablyMergedOnce(topPart2).GetValueOrDefault(false))
                            continue;
                    }
                    // An attachment top part does not count when the tooth also has an attachment,
                    // a custom bridge bottom or a merged bridge or waxup, nor when saving it is
                    // disabled.
                    if (topPart2.PartType == ToothPartType.AttachmentTopPart)
                    {
                        if (t[ToothPartType.Attachment] != null)
                            continue;
                        if (t[ToothPartType.CustomBridgeBottomOnNoPartialFramework] != null)
                            continue;
                        if (t.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances) != null)
                            continue;
                    }
                    if (topPart2.PartType == ToothPartType.AttachmentTopPart)
                        if (topPart2.SaveFileForProductionDisabledForThisPart)
                            continue;

                    // An adapted prosthetic base does not count when a monoblock top part exists
                    // on the tooth.
                    if (topPart2.PartType == ToothPartType.AdaptedProstheticBase && t[ToothPartType.AttachmentTopPartProstheticMonoblock] != null)
                        continue;

                    isTopPartAlreadyMerged = true;
                    break;
                }
                // A tooth that already has merged output gets high priority; the else branch ranks
                // teeth without it.
                if (isTopPartAlreadyMerged)
                {
                    toothPriority = HighPriority;
                }
                else
                {
                    // A virtual waxup that is not a single pontic gets priority 0.
                    if (t.ReconstructionType == ReconstructionType.VirtualWaxup && !isSinglePontic)
                    {
                        toothPriority = 0;
                    }
                    else if ((t.ReconstructionType == ReconstructionType.ImplantModelBarAttachment) || (t.ReconstructionType == ReconstructionType.ImplantModelBarAttachmentSupport))
                    {
                        // A bar attachment tooth needs both an implant model bar and a model
                        // bottom, otherwise it is excluded. It gets high priority when no
                        // abutment-side attachment part exists yet, and 0 otherwise.
                        if ((t.GetAllPartsByType(ToothPartType.ImplantModelBar).Count > 0) && (t.GetAllPartsByType(ToothPartType.ToothModelBottom).Count > 0))
                        {
                            if (t.GetAllPartsByType(ToothPartType.PartialDentureAttachmentPartAbutmentPartSide).Count == 0)
                            {
                                toothPriority = HighPriority;
                            }
                            else
                            {
                                toothPriority = 0;
                            }
                        }
                        else
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                    }
                    else if ((t.ReconstructionType == ReconstructionType.ClaspedDenture) && (t[ToothPartType.Connector] == null))
                    {
                        // Without an adapted base or attachment top part, toothPriority is left as
                        // the caller passed it.
                        if ((t[ToothPartType.AdaptedProstheticBase] != null) || (t[ToothPartType.AttachmentTopPart] != null))
                        {
                            toothPriority = 0;
                        }
                    }
                    else
                    {
                        // The merged types used here leave out the two monoblock part types.
                        var final_Parts = ToothPartTypeCollection.MergedParts.Minus(new ToothPartTypeCollection(ToothPartType.AttachmentBottomPartProstheticMonoblock, ToothPartType.AttachmentTopPartProstheticMonoblock));

                        var neededParts = t.GetAllPartsByType(final_Parts);
                        if (neededParts.Count > 0)
                        {
                            // Single pontic mode needs no attachment and no merged bridge or waxup
                            // on the tooth.
                            bool singlePonticMode = isSinglePontic && (t[ToothPartType.Attachment] == null) && (t.GetAllPartsByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances).Count == 0);

                            // A tooth without an implant part above the abutment that is not a
                            // single pontic gets priority 0.
                            if ((t[ToothPartType.ImplantModelPartAboveAbutment] == null) && !isSinglePontic)
                            {
                                toothPriority = 0;
                            }
                            else
                            {
                                // High priority when the tooth has a waxup, no merged parts other
                                // than the implant part above the abutment, and some adapted part
                                // that is neither merged nor a telescope secondary part.
                                if (((t[ToothPartType.Waxup] != null) && (t.GetAllPartsByType(ToothPartTypeCollection.MergedParts.Minus(ToothPartType.ImplantModelPartAboveAbutment)).Count == 0)) && (t.GetAllPartsByType(ToothPartTypeCollection.Adapted.Minus(ToothPartTypeCollection.MergedParts.Join(ToothPartType.TelescopeeSecondaryPartAboveAbutment))).Count > 0))
                                {
                                    toothPriority = HighPriority;
                                }
                                else
                                {
                                    if (singlePonticMode)
                                    {
                                        toothPriority = HighPriority;
                                    }
                                    else
                                    {
                                        toothPriority = 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A tooth without any of these merged types gets high priority.
                            toothPriority = HighPriority;
                        }
                    }
                }
                // A thimble crown substructure without a preparation always ends at priority 0
                // outside abutments-only mode, overriding any priority set above.
                if (!MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && hasThimbleCrownSubstructure != 0 && (t[ToothPartType.Preparation] == null))
                {
                    toothPriority = 0;
                }
                GC.KeepAlive(this);
                // Null means the tooth is accepted; this method never returns true.
                return new bool?();
            }
        }

        /// <summary>
        /// Starts from the base list and can empty it, or lower priority to 0, for three cases:
        /// preoperative or ortho planning modes, mockup teeth whose virtual waxup bottoms are still
        /// pending, and full dentures with unmerged custom bridge bottom bridges. A null or empty
        /// base list is returned as it is.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var list = base.GetApplicableTeeth(tryTeeth, ref priority);
            if ((list != null) && (list.Count != 0))
            {
                // Applies only to this exact class, since base.GetType() is the runtime type. With
                // the disable setting at 1 the list is emptied only while the wizard computes
                // applicable teeth; at 2 or more it is emptied always.
                if ((base.GetType() == typeof(MergePartsProcessor)) && DentalData.Config.ApplicationSettings.SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningMode && (DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || DentalData.Config.ApplicationSettings.ExoOrthoMode || tryTeeth[0].Jaw.SmileDesignOnlyModeRequested) && (DentalData.Config.ApplicationSettings.SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningModeDisableMergeParts > 0) && (CalculateApplicableTeethForWizard.GetValueOrDefault(false) || (DentalData.Config.ApplicationSettings.SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningModeDisableMergeParts >= 2)))
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                // Postponing only applies when the base gave a positive priority, for this class
                // or MergePartsToWaxupProcessor exactly, with the setting on and at least one
                // candidate.
                if (priority > 0 && (
                    ((base.GetType() == typeof(MergePartsProcessor)) || (base.GetType() == typeof(MergePartsToWaxupProcessor))) &&
                    DentalData.Config.ApplicationSettings.MockupToothPostPoneFreeformAndMergeInWizardUntilVirtualWaxupBottomsHaveBeenLoaded && tryTeeth.Count > 0))
                {
                    if (CalculateApplicableTeethForWizard.GetValueOrDefault(false))
                    {
                        // Set when any mockup tooth without merged parts, anatomic waxups or a
                        // skip marker has a bridge tiles bottom, SLM or waxup bottom to modify and
                        // no freeform part adapted for merged parts.
                        bool hasVirtualWaxupModeWithoutMergedPartsAndNotCompletedSkipped = false;
                        foreach (var teethForPostponeAnd in tryTeeth)
                        {
                            if (teethForPostponeAnd.ReconstructionType == ReconstructionType.MockupTooth)
                                if (teethForPostponeAnd.GetPartByType(ToothPartTypeCollection.MergedParts) == null && teethForPostponeAnd.GetPartByType(ToothPartTypeCollection.WaxupsAnatomicFirst) == null && teethForPostponeAnd[ToothPartType.MockupToothWasSkipped] == null)
                                {
                                    ToothPart partToModify = GetPartToModify(teethForPostponeAnd);
                                    if (partToModify != null)
                                    {
                                        if (partToModify.PartType == ToothPartType.BridgeTilesBottom || partToModify.PartType == ToothPartType.SLM || partToModify.PartType == ToothPartType.WaxupBottom)
                                        {
                                            hasVirtualWaxupModeWithoutMergedPartsAndNotCompletedSkipped = (teethForPostponeAnd[ToothPartType.FreeformAdaptedForUseWithMergedParts] == null) || hasVirtualWaxupModeWithoutMergedPartsAndNotCompletedSkipped;
                                        }
                                    }
                                }
                        }
                        if (hasVirtualWaxupModeWithoutMergedPartsAndNotCompletedSkipped && DentalProcessorDLL.MockupToothAllowed)
                        {
                            // A null answer counts as not pending.
                            bool virtualWaxupsInSetStillPending = LoadToothmodelProcessor.NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(tryTeeth) == true;

                            if (virtualWaxupsInSetStillPending)
                            {
                                // The list is still returned; only its priority drops to 0, so
                                // other steps come first in the wizard.
                                priority = 0;
                            }
                        }
                    }
                }
                // Upper and lower applicable teeth are checked separately; either jaw with an
                // unmerged denture bridge empties the whole list.
                if (DentalData.Config.ApplicationSettings.TotalProsthesisDisableMergePartsProcessorOnJawWithUnmergedCustomBridgeBottomBridges && !PreliminaryBridgeMergingOnlyMode.GetValueOrDefault(false) && (HasUnmergedDentureBridgeInCustomBridgeBottomMode(ToothList.GetUpperTeeth(list)) || HasUnmergedDentureBridgeInCustomBridgeBottomMode(ToothList.GetLowerTeeth(list))))
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                return list;
            }

            GC.KeepAlive(this);
            return list;
        }

        /// <summary>
        /// Managed disposal only drops the lists held by this instance.
        /// </summary>
        private void DisposeManaged()
        {
            ClearReferences();
        }

        /// <summary>
        /// Nulling these lists makes later use of currentResults fail, so no method should run
        /// after disposal.
        /// </summary>
        private void ClearReferences()
        {
            this.currentResults = null;
            this.m_SupraStructureAllowedForTheseParts = null;
            this.m_bridgeconstraintproblems = null;
        }

        public bool IsRunning
        {
            get
            {
                return this.m_IsRunning;
            }
        }

        /// <summary>
        /// Cancel only clears the running flag; WasCanceled is not changed here.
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

        /// <summary>
        /// Captures the jaw's model-building flag on the first backup where the jaw has a value,
        /// and the four user workflow flags on the first backup with a jaw. Later calls keep these
        /// first values, so undo restores the state from before the first run. The base backup runs
        /// even without a jaw.
        /// </summary>
        public override void UndoActionStoreBackup(bool overWriteExisting)
        {
            Jaw jaw = GetJaw();
            if (jaw != null)
            {
                // A null value on the jaw is not captured, so a later backup can still capture a
                // real one.
                if (!m_ModelBuildingRequiredBeforeStart.HasValue)
                    if (jaw.ModelBuildingRequired.HasValue)
                        m_ModelBuildingRequiredBeforeStart = jaw.ModelBuildingRequired;

                if (!m_UndoActionStoreBackupStoredLastFlags.GetValueOrDefault(false))
                {
                    m_ThimbleCrownWorkflowTriggeredByUserBeforeStart = jaw.ThimbleCrownWorkflowTriggeredByUser;
                    m_OverdentureWorkflowTriggeredByUserBeforeStart = jaw.OverdentureWorkflowTriggeredByUser;
                    m_VirtualPreparationWorkflowTriggeredByUser = jaw.VirtualPreparationWorkflowTriggeredByUser;
                    m_OrthoWorkflowTriggeredByUser = jaw.OrthoWorkflowTriggeredByUser;
                }

                // Set even when the flags were captured earlier, so it stays true across repeated
                // backups.
                m_UndoActionStoreBackupStoredLastFlags = true;
            }

            base.UndoActionStoreBackup(overWriteExisting);
        }

        /// <summary>
        /// Restores the four workflow flags only if a backup captured them, then always resets the
        /// model-building flag, then runs the base undo.
        /// </summary>
        public override void UndoAction()
        {
            Jaw jaw = GetJaw();
            if (jaw != null)
                if (m_UndoActionStoreBackupStoredLastFlags.GetValueOrDefault(false))
                {
                    jaw.ThimbleCrownWorkflowTriggeredByUser = m_ThimbleCrownWorkflowTriggeredByUserBeforeStart;
                    jaw.OverdentureWorkflowTriggeredByUser = m_OverdentureWorkflowTriggeredByUserBeforeStart;
                    jaw.VirtualPreparationWorkflowTriggeredByUser = m_VirtualPreparationWorkflowTriggeredByUser;
                    jaw.OrthoWorkflowTriggeredByUser = m_OrthoWorkflowTriggeredByUser;
                }
            // If no model-building value was captured, this writes null to the jaw.
            ResetModelBuildingRequiredBeforeStart();
            base.UndoAction();
        }

        /// <summary>
        /// Writes the captured model-building flag back to the jaw and forgets it, so the next
        /// backup can capture a fresh value.
        /// </summary>
        public virtual void ResetModelBuildingRequiredBeforeStart()
        {
            Jaw jaw = GetJaw();
            if (jaw != null)
                jaw.ModelBuildingRequired = m_ModelBuildingRequiredBeforeStart;
            m_ModelBuildingRequiredBeforeStart = null;
        }

        /// <summary>
        /// Disposes both the spline helper and the viewer object of every cached entry and empties
        /// the cache under a lock on the dictionary. An empty or missing cache is left alone.
        /// </summary>
        public virtual void ClearTemporaryCachesForThisProcessorControlRun()
        {
            if ((_MergeBiteSplintPrepareBiteSplintToothTrimmingCache != null) && (_MergeBiteSplintPrepareBiteSplintToothTrimmingCache.Count > 0))
            {
                lock (_MergeBiteSplintPrepareBiteSplintToothTrimmingCache)
                {
                    foreach (KeyValuePair<SplineCurveDrawingInterface, ViewerObject> value in _MergeBiteSplintPrepareBiteSplintToothTrimmingCache.Values)
                    {
                        value.Key?.Dispose();
                        value.Value?.Dispose();
                    }
                    _MergeBiteSplintPrepareBiteSplintToothTrimmingCache.Clear();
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
            get
            {
                return this.m_MergeMeshesForMilling;
            }
            set
            {
                this.m_MergeMeshesForMilling = value;
            }
        }

        /// <summary>
        /// True only for teeth that are neither denture abutment nor denture attachment teeth and
        /// that carry a waxup, an abutment part the user cannot click, or an attachment bottom
        /// part.
        /// </summary>
        public bool GetIgnoreAbutmentsForTooth(Tooth t)
        {
            bool ignoreAbutments;
            if ((t.ReconstructionType != ReconstructionType.DentureAbutmentTooth) && (t.ReconstructionType != ReconstructionType.DentureAttachmentTooth))
            {
                if ((t[ToothPartType.Waxup] != null) || (t[ToothPartType.AbutmentPartNotClickableByUser] != null) || (t[ToothPartType.AttachmentBottomPart] != null))
                {
                    ignoreAbutments = true;
                }
                else
                {
                    ignoreAbutments = false;
                }
            }
            else
            {
                ignoreAbutments = false;
            }
            GC.KeepAlive(this);
            return ignoreAbutments;
        }

        /// <summary>
        /// Takes an object so it can be passed where an object parameter is expected; anything that
        /// is not a tooth is ignored. OK and NothingToDo are accepted, and every other result
        /// records a RunInternalOnSingleToothFailed error for the tooth.
        /// </summary>
        public void InvokeRunInternalOnSingleTooth(object o)
        {
            Tooth tooth = o as Tooth;
            if (tooth != null)
            {
                switch (this.RunInternalOnSingleTooth(tooth))
                {
                    case RetVal.OK:
                    case RetVal.NotSuccessfulNothingToDo:
                        break;
                    default:
                        ProcessorException.AddError("RunInternalOnSingleToothFailed", tooth);
                        break;
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Joins bridges whose teeth share a base part, which is a preparation or otherwise a tooth
        /// model bottom. For each bridge, its teeth are scanned until a later bridge contains a
        /// tooth holding the same base part; that bridge's teeth are appended and the bridge is
        /// removed. For example, bridges [11, 12] and [21, 22] where 12 and 21 share a preparation
        /// become [11, 12, 21, 22]. CurrentBridges is changed in place.
        /// </summary>
        public void ConnectBridgesToMergeByVirtualGingivaBase(List<Tooth> ApplicableTeeth, List<ToothList> CurrentBridges)
        {
            if (CurrentBridges != null && CurrentBridges.Count > 0)
            {
                if (ApplicableTeeth != null)
                {
                    try
                    {
                        // Only bridges after the current one are searched, so each pair is
                        // compared once per pass.
                        for (int bridgeListCounter = 0; bridgeListCounter < CurrentBridges.Count; bridgeListCounter++)
                        {
                            ToothPart processSubPart;
                            List<Tooth> outerBridgeTeethList = CurrentBridges[bridgeListCounter];
                            // -1 means no bridge shares a base part with the current one.
                            int foundIntersectionInBridgeIndex = -1;

                            List<ToothPart> processSubParts = new List<ToothPart>();
                            for (int outerBridgeTeethListCounter = 0; outerBridgeTeethListCounter < outerBridgeTeethList.Count; outerBridgeTeethListCounter++)
                            {
                                processSubPart = outerBridgeTeethList[outerBridgeTeethListCounter].GetPartByType(ToothPartType.Preparation);
                                if (processSubPart == null)
                                {
                                    processSubPart = outerBridgeTeethList[outerBridgeTeethListCounter].GetPartByType(ToothPartType.ToothModelBottom);
                                }

                                // Base parts of teeth with a prosthetic gingiva side or bridge
                                // pontic are not collected, and a part is collected only once.
                                if (processSubPart != null && !processSubParts.Contains(processSubPart))
                                {
                                    var curGingivaBaseTooth = outerBridgeTeethList[outerBridgeTeethListCounter];
                                    var typesToSearch = new ToothPartTypeCollection(ToothPartType.ProstheticToothGingivaSide, ToothPartType.ProstheticToothBridgePontic);
                                    if (curGingivaBaseTooth.GetPartByType(typesToSearch) == null)
                                        processSubParts.Add(processSubPart);
                                }

                                for (int innerBridgeListCounter = bridgeListCounter + 1; innerBridgeListCounter < CurrentBridges.Count; innerBridgeListCounter++)
                                {
                                    List<Tooth> innerBridgeTeethList = CurrentBridges[innerBridgeListCounter];
                                    foreach (Tooth innerBridgeTooth in innerBridgeTeethList)
                                    {
                                        if (innerBridgeTooth.IsPart(processSubPart))
                                        {
                                            foundIntersectionInBridgeIndex = innerBridgeListCounter;
                                            break;
                                        }
                                    }
                                    if (foundIntersectionInBridgeIndex >= 0)
                                        break;
                                }
                                if (foundIntersectionInBridgeIndex >= 0)
                                    break;
                            }

                            if (foundIntersectionInBridgeIndex >= 0)
                            {
                                foreach (Tooth tooth in CurrentBridges[foundIntersectionInBridgeIndex])
                                {
                                    outerBridgeTeethList.Add(tooth);
                                }
                                CurrentBridges.RemoveAt(foundIntersectionInBridgeIndex);
                                // The index steps back so the grown bridge is scanned again; its
                                // new teeth may share base parts with further bridges.
                                bridgeListCounter--;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure is reported without ending the program; bridges joined so far
                        // stay joined.
                        ErrorReporting.HandleException(new Exception("MergeBridge crashed while consolidating data for virtual gingiva bases", exception), false);
                    }
                }
                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Checks a merged part's freehanging bridges for thickness errors. It returns an empty
        /// list for a null part, when the check does not apply, when no teeth have connector
        /// constraints, or when no errors are found; otherwise it returns one pair of checked
        /// bridges and sampled errors.
        /// </summary>
        public static List<KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>> CheckMergedMeshForBridgeConstraints(ToothPart tptocheck, Jaw jaw)
        {
            if (tptocheck == null)
            {
                return new List<KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>>();
            }

            // Parts are looked up in the part's own jaw; the jaw argument is only used for the
            // project directory of the test output.
            var jawDWaxups = tptocheck.Jaw.AllPartsOfTypes(ToothPartTypeCollection.WaxupsReducedFirst);
            var adaptableBottoms = tptocheck.Jaw.AllPartsOfTypes(new ToothPartTypeCollection(ToothPartType.Preparation, ToothPartType.MockupTooth));

            //only check bridge constraints if an actual model was generated (or we force to do so for testing purposes)
            bool forceCheckBridgeConstraints = DentalData.Config.ApplicationSettings.BridgeConstraintsAlwaysUseSamplingCheckForMergedMeshes;
            if (jawDWaxups.Count > 0 || adaptableBottoms.Count > 0 || forceCheckBridgeConstraints)
            {
                // Without teeth under connector constraints there is nothing to check.
                var cpstmp = ConnectorProcessor.FindTeethWithConnectorConstraintsConnectedTo(tptocheck.Teeth);
                if (cpstmp.Count > 0)
                {
                    // Bridge lengths are computed on the part's teeth sorted along the jaw.
                    ToothList tl = new ToothList(tptocheck.Teeth);
                    ToothSorter.SortTeethAlongJaw(tl);
                    var bridgesAndLengths = new List<BridgeWithLength>();
                    List<BridgeSampleError> allErrors = new List<BridgeSampleError>();

                    var testData = new OutputForAutoTestSystemHelper.BridgeConstraintsData();

                    bridgesAndLengths.AddRange(ConnectorProcessor.CalculateBridgeLengths(tl, false, testData));

                    List<BridgeWithLength> onlyToothToToothBridgesWithFilteredBrackets = new List<BridgeWithLength>();
                    foreach (BridgeWithLength bridgeWithLengthInformation in bridgesAndLengths)
                    {
                        //only tooth to tooth connections are checked
                        if (bridgeWithLengthInformation.bridgetype == ConnectorProcessor.BridgeType.FreehangingBridge)
                        {
                            onlyToothToToothBridgesWithFilteredBrackets.Add(bridgeWithLengthInformation);
                        }

                    }
                    List<BridgeWithLength> bridgesLongerThanMaxLength = new List<BridgeWithLength>();
                    // The thickness check also fills bridgesLongerThanMaxLength with bridges over
                    // the length limit.
                    allErrors = ConnectorProcessor.CalculateThicknessAlongArc(onlyToothToToothBridgesWithFilteredBrackets, tptocheck, bridgesLongerThanMaxLength, testData);

                    // Over-long bridges are added to the reported bridge list after the check, so
                    // they are returned with the errors.
                    if (bridgesLongerThanMaxLength.Count>0)
                    {
                        onlyToothToToothBridgesWithFilteredBrackets.AddRange(bridgesLongerThanMaxLength);
                    }

                    if (DentalData.Config.ApplicationSettings.SaveDataForChairSideBridgeConstraintsTest)
                    {
                        //save models to disk for autotest 
                        List<string> containedConnectorPartNames = new List<string>();
                        // ii numbers the connector files; a connector shared by several teeth is
                        // saved once, as its name is kept in containedConnectorPartNames.
                        int ii = 0;
                        foreach (var item in bridgesAndLengths)
	                    {
                            if (item != null)
                            {
                                var curBridge = item.bridge;
                                if (curBridge != null && curBridge.Count > 0)
                                {

                                    foreach (var bridg in item.bridge)
                                    {
                                        List< ToothPart> allCparts = new List<ToothPart>( bridg.GetAllPartsByType(ToothPartType.Connector));
                                        foreach (var cpart in allCparts)
                                        {
                                            if (cpart != null && cpart.Name != null && !containedConnectorPartNames.Contains(cpart.Name))
                                            {
                                                containedConnectorPartNames.Add(cpart.Name);
                                                OutputForAutoTestSystemHelper.SaveMeshOfToothPartoFile(cpart, MeshFileFormat.PlyBinary, jaw.ProjectDir, "Connector" + ii.ToString(), "eoff");
                                                ii++;
                                            }
                                        }
                                    }
                                }
                            }
                       
                        }
                        // FileMode.Create replaces an existing BridgeConstraintsData.xml in the
                        // project directory.
                        XmlSerializer c = ConfigBase.GetXmlSerializer(typeof(OutputForAutoTestSystemHelper.BridgeConstraintsData));
                        FileStream fileStream7 = Utils.FileUtil.OpenFile(jaw.ProjectDir + @"\BridgeConstraintsData.xml", System.IO.FileMode.Create);
                        c.Serialize(fileStream7, testData);
                        fileStream7.Close();
                    }

                    List<KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>> retval = new List<KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>>();
                    // Errors are returned only in this pair; without errors the method falls
                    // through to an empty list.
                    if (allErrors.Count > 0)
                    {
                        var keyValuePairEntry = new KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>(onlyToothToToothBridgesWithFilteredBrackets, allErrors);
                        retval.Add(keyValuePairEntry);
                        return retval;
                    }
                }
            }
            return new List<KeyValuePair<List<BridgeWithLength>, List<BridgeSampleError>>>();
        }

        public bool WasCanceled
        {
            get
            {
                return this.m_WasCanceled;
            }
        }

        public bool? ModelBuildingRequiredBeforeStart
        {
            get { return m_ModelBuildingRequiredBeforeStart; }
        }

        /// <summary>
        /// True as soon as one connector of an applicable tooth links two teeth.
        /// </summary>
        public bool ContainsToothToToothConnectors
        {
            get
            {
                foreach (Tooth tooth in this.ApplicableTeeth)
                {
                    foreach (ToothPart part in tooth.GetAllPartsByType(ToothPartType.Connector))
                    {
                        ConnectorPart part2 = part as ConnectorPart;

                        if (part2 != null && part2.IsToothToTooth)
                        {
                            GC.KeepAlive(this);
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public bool IOSaveErrorOccured
        {
            get { return this.m_IOSaveErrorOccured; }
            set { this.m_IOSaveErrorOccured = value; }
        }

        public virtual bool AutoNextStepAfterSuccessfulMerge
        {
            get { return false; }
        }

        /// <summary>
        /// Forwards with false and this processor as the last two arguments.
        /// </summary>
        protected void RunOnProstheticBase(ToothPart @base)
        {
            RunOnProstheticBase(@base, false, this);
        }

        /// <summary>
        /// A null object is ignored; otherwise its mesh is labelled.
        /// </summary>
        public static void SetSurfaceLabelToMeshWithoutOverwritingImportantOnes(ViewerObject tp, SurfaceType stOverwriteAlmostEverything)
        {
            if (tp != null)
            {
                SetSurfaceLabelToMeshWithoutOverwritingImportantOnes(tp.GetMesh(), stOverwriteAlmostEverything);
            }
        }

        /// <summary>
        /// Uses the base part's own teeth as the teeth to update.
        /// </summary>
        public static void ProstheticBaseUpdateCAMTriangleFlags(ToothPart tpProstheticBase)
        {
            ProstheticBaseUpdateCAMTriangleFlags(tpProstheticBase, tpProstheticBase.Teeth);
        }

        public static int ProstheticBaseUpdateSurfaceTypeLabelsFromVertexNumbersAndFeatureLabels(ToothPart tpProstheticBase)
        {
            return ProstheticBaseUpdateSurfaceTypeLabelsFromVertexNumbersAndFeatureLabels(tpProstheticBase, tpProstheticBase.Teeth);
        }

        /// <summary>
        /// A part is affected when at least one of its teeth gives true; null and false both count
        /// as not affected, and a null part gives false.
        /// </summary>
        public virtual bool IsProstheticMonoblockAffectedInToothByThisProcesor(ToothPart tp)
        {
            if (tp == null)
                return false;

            foreach (Tooth t in tp.Teeth)
            {
                bool? pm = IsProstheticMonoblockAffectedInToothByThisProcesor(t);
                if (pm.GetValueOrDefault(false))
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true with a monoblock mode when the tooth has a non-empty monoblock top part, or
        /// when the setting allows monoblocks for bases with tooth pockets disabled and the tooth
        /// has an attachment top part. Otherwise the mode comes from the tooth's parameter, and
        /// true or false is returned only when the tooth has an adapted base and an attachment top
        /// part or custom bridge bottom; in all other cases the result is null.
        /// </summary>
        public bool? IsProstheticMonoblockAffectedInToothByThisProcesor(Tooth t, ref ProstheticMonoblockMode out_prostheticMonoblockMode)
        {
            ProstheticMonoblockMode af = t.GetConstructionParamAsEnum(ConstructionParam.AttachmentTotalProsthesisModelMode, ProstheticMonoblockMode.UndefinedByConstructionParameter);
            ToothPart prostheticBase = t[ToothPartType.AdaptedProstheticBase];
            bool? PartialFrameworkWithNoAdaptedModelMode = null;
            // Stays null unless the tooth has a non-empty adapted prosthetic base.
            if (prostheticBase != null && prostheticBase.TriangleCount > 0)
            {
                PartialFrameworkWithNoAdaptedModelMode = prostheticBase.GetMeshData_Int("ProstheticBaseAdaptToothPocketsDisabled").GetValueOrDefault(0) > 0;
            }

            // Both true branches take the same mode, which depends on whether pocket adaption is
            // preferred for milling.
            if (t[ToothPartType.AttachmentTopPartProstheticMonoblock] != null && t[ToothPartType.AttachmentTopPartProstheticMonoblock].TriangleCount > 0)
            {
                out_prostheticMonoblockMode = DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabledPreferForMilling ? ProstheticMonoblockMode.UseModelWithMonoblockIfSupportedAndAdaptModelToPockets : ProstheticMonoblockMode.UseModelWithMonoblockIfSupported;
                GC.KeepAlive(this);
                return true;
            }
            else if (DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabled && PartialFrameworkWithNoAdaptedModelMode.GetValueOrDefault(false) && t[ToothPartType.AttachmentTopPart] != null)
            {
                out_prostheticMonoblockMode = DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabledPreferForMilling ? ProstheticMonoblockMode.UseModelWithMonoblockIfSupportedAndAdaptModelToPockets : ProstheticMonoblockMode.UseModelWithMonoblockIfSupported;
                GC.KeepAlive(this);
                return true;
            }
            else
            {
                // An undefined parameter becomes PreferModelWithMonoblockIfSupported when the
                // global setting is on; for example, with a base and an attachment top part this
                // then returns true.
                if (af == ProstheticMonoblockMode.UndefinedByConstructionParameter)
                    af = DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergeParts.GetValueOrDefault(false) ? ProstheticMonoblockMode.PreferModelWithMonoblockIfSupported : af;

                out_prostheticMonoblockMode = af;

                // Only the four monoblock modes count as affected; every other mode gives false.
                if ((t[ToothPartType.AdaptedProstheticBase] != null && ((t[ToothPartType.AttachmentTopPart] != null) || (t[ToothPartType.CustomBridgeBottomOnNoPartialFramework] != null))))
                    switch (af)
                    {
                        case ProstheticMonoblockMode.PreferModelWithMonoblockIfSupported:
                        case ProstheticMonoblockMode.UseModelWithMonoblockIfSupported:
                        case ProstheticMonoblockMode.PreferModelWithMonoblockIfSupportedAndAdaptModelToPockets:
                        case ProstheticMonoblockMode.UseModelWithMonoblockIfSupportedAndAdaptModelToPockets:
                            return true;
                        default:
                            return false;
                    }

                GC.KeepAlive(this);
                return new bool?();
            }
        }

        /// <summary>
        /// Convenience overload that discards the mode.
        /// </summary>
        public virtual bool? IsProstheticMonoblockAffectedInToothByThisProcesor(Tooth t)
        {
            ProstheticMonoblockMode af = ProstheticMonoblockMode.UndefinedByConstructionParameter;
            return IsProstheticMonoblockAffectedInToothByThisProcesor(t, ref af);
        }

        /// <summary>
        /// Returns null when the tooth is null or has no merged partial framework. Otherwise it
        /// returns true if either per-tooth counter in the framework's mesh data is positive: for a
        /// tooth whose ToothNumber is 36 the keys end in _36.
        /// </summary>
        public static bool? PartialFrameworkAlreadyContainsThisTooth(Tooth t)
        {
            if (t != null)
            {
                ToothPart partialFramework = t[ToothPartType.MergedPartialFramework];
                if (partialFramework != null)
                {
                    if ((partialFramework.GetMeshData_Int("PartialFrameworkContainsMergedToothNumber_" + t.ToothNumber).GetValueOrDefault(0) <= 0) && (partialFramework.GetMeshData_Int("PartialFrameworkContainsMergedTelescopeToothNumber_" + t.ToothNumber).GetValueOrDefault(0) <= 0))
                        return false;
                    else
                        return true;
                }
            }

            return new bool?();
        }

        /// <summary>
        /// Cuts screw channels through a merged part for each tooth that needs it. It returns
        /// NothingToDo for a null part, a part without a tooth, the feature switched off, or no
        /// qualifying teeth; Aborted when cancellation is pending before a tooth or after a cut;
        /// and OK otherwise, even if single cuts failed. Each tooth gets a success or failure flag
        /// in the part's mesh data, a session event and a notification.
        /// </summary>
        public static RetVal CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure(ToothPart mergedPart, ToothProcessorException ProcessorException, AsyncOperationWatchDog wd)
        {
            if (mergedPart != null)
            {
                if (mergedPart.Tooth != null)
                {
                    if (DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureAllowedAtAll)
                    {
                        // true means only teeth with a positive construction parameter are
                        // returned.
                        List<Tooth> toothList = IsCutOutScrewChannelsPossibleOrRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure(mergedPart, true);
                        int? count = mergedPart.GetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructureRunCount");
                        count.GetValueOrDefault(0);
                        if ((toothList != null) && (toothList.Count != 0))
                        {
                            bool screwChannelCutTried = false;
                            foreach (Tooth tooth in toothList)
                            {
                                // Cancellation is checked before each tooth, right after each cut
                                // and after each notification.
                                if (wd != null && wd.CancellationPending)
                                {
                                    return RetVal.Aborted;
                                }
                                AbutmentCutScrewChannelAlsoThroughSuperstructureMode level = MergePartsProcessor.GetConstructionParamAbutmentCutScrewChannelAlsoThroughSuperstructureModeForTooth(tooth);
                                // Only modes whose integer value is positive lead to a cut.
                                if ((int)level > 0)
                                {
                                    // A NaN diameter skips the tooth without a cut attempt.
                                    double channelRadiusOffset = tooth.GetConstructionParam(ConstructionParam.ScrewChannelDiameter, false);
                                    if (double.IsNaN(channelRadiusOffset) == false)
                                    {
                                        double channelMinDiameter;
                                        // The minimum diameter is NaN unless that feature is
                                        // enabled.
                                        if (DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameterFeaturePossible)
                                        {
                                            channelMinDiameter = tooth.GetConstructionParam(ConstructionParam.ScrewChannelMinDiameter, false);
                                        }
                                        else
                                        {
                                            channelMinDiameter = double.NaN;
                                        }
                                        count = mergedPart.GetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure_ForTooth" + tooth.ToothNumber);
                                        count.GetValueOrDefault(0);

                                        screwChannelCutTried = true;
                                        ErrorReporting.AddSessionEvent("AbutmentCutScrewChannelAlsoThroughSuperstructure(Tooth=" + tooth.ToothNumber + ", CP=" + level.ToString() + ")");

                                        RetVal rv = AbutmentBottomProcessor.CutOutScrewChannelForPartAboveAbutment(tooth, mergedPart, channelRadiusOffset, channelMinDiameter, wd);
                                        if (wd != null && wd.CancellationPending)
                                            return RetVal.Aborted;
                                        else
                                        {
                                            // Failure and success are recorded under different
                                            // keys, so a failed tooth does not carry the success
                                            // flag from this run.
                                            if (rv != RetVal.OK)
                                            {
                                                mergedPart.SetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure_ForToothFailed" + tooth.ToothNumber, 1);
                                                ErrorReporting.AddSessionEvent("AbutmentCutScrewChannelAlsoThroughSuperstructureFailed(Tooth=" + tooth.ToothNumber + ", CP=" + level.ToString() + ", rv=" + rv.ToString() + ")");
                                                ExoNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("AbutmentCutScrewChannelAlsoThroughSuperstructureModeFailedNotification.Message", tooth.ToothNumberForDisplay), ConfigBase.Translation["AbutmentCutScrewChannelAlsoThroughSuperstructureModeFailedNotification.Title"], MessageBoxImage.Warning, "AbutmentCutScrewChannelAlsoThroughSuperstructureModeFailedNotification", ExoNotification.ConsolidationMode.MinimizeToMostRecent);
                                            }
                                            else
                                            {
                                                mergedPart.SetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure_ForTooth" + tooth.ToothNumber, 1);
                                                ExoAppInfo.StatisticsLogUsage("AbutmentCutScrewChannelAlsoThroughSuperstructureMode_" + level.ToString());
                                                ErrorReporting.AddSessionEvent("AbutmentCutScrewChannelAlsoThroughSuperstructureSucceeded(Tooth=" + tooth.ToothNumber + ", CP=" + level.ToString() + ")");
                                                ExoNotification.ShowOrConsolidate(ConfigBase.Translation.StringFormat("AbutmentCutScrewChannelAlsoThroughSuperstructureModeSucceededNotification.Message", tooth.ToothNumberForDisplay), ConfigBase.Translation["AbutmentCutScrewChannelAlsoThroughSuperstructureModeSucceededNotification.Title"], MessageBoxImage.Information, "AbutmentCutScrewChannelAlsoThroughSuperstructureModeSucceededNotification", ExoNotification.ConsolidationMode.MinimizeToMostRecent);
                                            }
                                            if (wd != null && wd.CancellationPending)
                                                return RetVal.Aborted;
                                        }
                                    }
                                }
                            }
                            // The run counter and surface labels are updated only if at least one
                            // cut was attempted.
                            if (screwChannelCutTried)
                            {
                                count = mergedPart.GetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructureRunCount");
                                mergedPart.SetMeshData_Int("CutOutScrewChannelsIfRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructureRunCount", count.GetValueOrDefault(0) + 1);
                                MeshGenerationToolsWrapper.SetSurfaceLabelsBetweenAdaptedAndUnadaptedCoronaryModel(mergedPart.GetMesh(), true);
                            }
                            return RetVal.OK;
                        }
                        else
                        {
                            return RetVal.NotSuccessfulNothingToDo;
                        }
                    }
                    else
                    {
                        return RetVal.NotSuccessfulNothingToDo;
                    }
                }
                else
                {
                    return RetVal.NotSuccessfulNothingToDo;
                }
            }
            else
            {
                return RetVal.NotSuccessfulNothingToDo;
            }
        }

        /// <summary>
        /// Returns the teeth of the given part for which the screw channel should also be cut through the superstructure.
        /// If checkConstructionParamUnlessForbidden is true, the construction parameter must be greater than zero for each returned tooth.
        /// If false, only teeth forced off for angulated screw channels are excluded. If null, the construction parameter is not checked.
        /// </summary>
        /// <param name="mergedPartOrPartBeforeMerging"></param>
        /// <param name="checkConstructionParamUnlessForbidden"></param>
        /// <returns></returns>
        public static List<Tooth> IsCutOutScrewChannelsPossibleOrRequiredForAbutmentCutScrewChannelAlsoThroughSuperstructure(ToothPart mergedPartOrPartBeforeMerging, bool? checkConstructionParamUnlessForbidden)
        {
            List<Tooth> teethList = new List<Tooth>();
            if (mergedPartOrPartBeforeMerging != null)
            {
                if (mergedPartOrPartBeforeMerging.Tooth != null)
                {
                    if (DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureAllowedAtAll)
                    {
                        // A single-tooth part that is screw-retained needs no channel through it.
                        if (mergedPartOrPartBeforeMerging.Teeth.Count <= 1)
                            if (mergedPartOrPartBeforeMerging.IsScrewRetained)
                                return teethList;

                        // Parts of these two types give an empty list; only parts on top of them
                        // are cut.
                        if ((mergedPartOrPartBeforeMerging.PartType != ToothPartType.ImplantModelPartAboveAbutment) && (mergedPartOrPartBeforeMerging.PartType != ToothPartType.TelescopeeSecondaryPartAboveAbutment))
                        {
                            foreach (Tooth tooth in mergedPartOrPartBeforeMerging.Teeth)
                            {
                                // Only teeth with an abutment where the part is not screw-retained
                                // are candidates.
                                if ((tooth[ToothPartType.Abutment] != null) && (mergedPartOrPartBeforeMerging.IsScrewRetainedInTooth(tooth) == false))
                                {
                                    int runcutmodecheck;
                                    // 1 when the tooth has an implant part or telescope secondary
                                    // part above the abutment.
                                    if (((tooth[ToothPartType.ImplantModelPartAboveAbutment] == null) && (tooth[ToothPartType.TelescopeeSecondaryPartAboveAbutment] == null)))
                                        runcutmodecheck = 0;
                                    else
                                        runcutmodecheck = 1;

                                    // A provisional crown with the overpress flag set is skipped
                                    // for this tooth.
                                    if (mergedPartOrPartBeforeMerging.PartType == ToothPartType.ProvisionalCrown)
                                    {
                                        int? provScrewDistToDistal = mergedPartOrPartBeforeMerging.GetMeshData_Int("Overpress_CutOutScrewChannel");
                                        if (provScrewDistToDistal.GetValueOrDefault(0) > 0)
                                            continue;
                                    }
                                    else if (runcutmodecheck == 0)
                                    {
                                        // Without a part above the abutment, a tooth is kept only
                                        // in the bar design case, for waxups, or for precrowns,
                                        // pre-oxidation copings and thimble shapes when design
                                        // below thimble substructures is allowed; otherwise it
                                        // needs both a pontic model and a precrown.
                                        if (DentalData.Config.ApplicationSettings.WaxupBottomAllowOnBarDesign &&
                                            DentalData.Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed &&
                                            tooth[ToothPartType.BarDesignOnAbutment] != null &&
                                            (ToothPartTypeCollection.WaxupsAnatomicFirstIncludingMerged.Contains(mergedPartOrPartBeforeMerging.PartType) ||
                                                ((mergedPartOrPartBeforeMerging.PartType == ToothPartType.Precrown ||
                                                mergedPartOrPartBeforeMerging.PartType == ToothPartType.PrimaryCopingPreOxidation ||
                                                GetThimbleCrownShapeToMerge(tooth) == mergedPartOrPartBeforeMerging)
                                            && DentalData.Config.ApplicationSettings.WaxupBottomAllowOnBarDesignBelowThimbleSubstructure)))
                                        {
                                        }
                                        else
                                            if (tooth[ToothPartType.PonticModel] == null || tooth[ToothPartType.Precrown] == null)
                                                continue;
                                    }

                                    AbutmentCutScrewChannelAlsoThroughSuperstructureMode mode = GetConstructionParamAbutmentCutScrewChannelAlsoThroughSuperstructureModeForTooth(tooth);
                                    if ((checkConstructionParamUnlessForbidden.HasValue == false) || (mode > 0) || ((checkConstructionParamUnlessForbidden == false) && (mode > AbutmentCutScrewChannelAlsoThroughSuperstructureMode.ForceOFF_ForAngulatedScrewChannels)))
                                        teethList.Add(tooth);
                                }
                            }
                        }
                    }
                }
            }
            return teethList;
        }

        /// <summary>
        /// Returns NotSpecified for a null tooth and ForceOFF_ForAngulatedScrewChannels for
        /// angulated channels unless these are allowed. An explicit tooth parameter wins; otherwise
        /// the design-on-bar default is used for bar designs on an abutment with a waxup, or with
        /// thimble parts when that is allowed, and the general default in all other cases.
        /// </summary>
        public static AbutmentCutScrewChannelAlsoThroughSuperstructureMode GetConstructionParamAbutmentCutScrewChannelAlsoThroughSuperstructureModeForTooth(Tooth t)
        {
            if (t == null)
            {
                return AbutmentCutScrewChannelAlsoThroughSuperstructureMode.NotSpecified;
            }
            else
            {
                if ((!DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureAllowForAngulatedCases) && (AbutmentBottomProcessor.HasAngulatedScrewChannel(t)))
                {
                    return AbutmentCutScrewChannelAlsoThroughSuperstructureMode.ForceOFF_ForAngulatedScrewChannels;
                }
                AbutmentCutScrewChannelAlsoThroughSuperstructureMode mode1 = t.GetConstructionParamAsEnum(ConstructionParam.AbutmentCutScrewChannelAlsoThroughSuperstructureMode_ForTooth, AbutmentCutScrewChannelAlsoThroughSuperstructureMode.NotSpecified);
                // Both defaults are integer settings cast to the mode enum.
                if (mode1 == AbutmentCutScrewChannelAlsoThroughSuperstructureMode.NotSpecified)
                {
                    if (DentalData.Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
                    {
                        if (DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefaultForDesignOnBar != 0)
                        {
                            if (t[ToothPartType.BarDesignOnAbutment] != null && t[ToothPartType.Abutment] != null)
                            {
                                if (t.GetPartByType(ToothPartTypeCollection.WaxupsAnatomicFirstIncludingMerged) != null || (t.GetPartByType(ToothPartTypeCollection.ThimbleCrownRelatedParts) != null && DentalData.Config.ApplicationSettings.WaxupBottomAllowOnBarDesignBelowThimbleSubstructure))
                                {
                                    return (AbutmentCutScrewChannelAlsoThroughSuperstructureMode)DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefaultForDesignOnBar;
                                }
                            }
                        }
                    }
                    return (AbutmentCutScrewChannelAlsoThroughSuperstructureMode)DentalData.Config.ApplicationSettings.AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefault;
                }
                else
                {
                    return mode1;
                }
            }
        }

        /// <summary>
        /// IsApplicableTooth looks for this part type as the bite template top of complete denture
        /// teeth.
        /// </summary>
        public static ToothPartType GetProstheticBiteTemplateTopPartTypeForMerging()
        {
            return ToothPartType.ToothModelWeightedMargin;
        }

        /// <summary>
        /// Returns true, so the existing part is ignored, only for monoblock parts that this
        /// processor does not affect while the related setting is on. Every other case, including a
        /// null part, gives null.
        /// </summary>
        protected override bool? IgnoreExistingPartToModifyInstance(ToothPart tp)
        {
            if (tp == null)
            {
                return new bool?();
            }

            if (tp.PartType == ToothPartType.AttachmentBottomPartProstheticMonoblock || tp.PartType == ToothPartType.AttachmentTopPartProstheticMonoblock)
            {
                if (DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIgnoreAsModifiedIfNot)
                {
                    if (!IsProstheticMonoblockAffectedInToothByThisProcesor(tp))
                        return true;
                }
            }
            return new bool?();
        }

        /// <summary>
        /// Returns true when the top part will become part of a merged bridge in this run. Implant
        /// parts and telescope secondary parts above abutments never do. Pontics on abutment
        /// framework teeth do, and so do teeth on a preparation shared by several teeth without an
        /// adapted base. Connectors decide the rest: a bracket, a connector ending at the top part,
        /// or a merged source part at either end.
        /// </summary>
        protected virtual bool WillPartBeInMergedBridgeNow(Tooth t, ToothPart topPart)
        {
            if ((topPart.PartType != ToothPartType.ImplantModelPartAboveAbutment) && (topPart.PartType != ToothPartType.TelescopeeSecondaryPartAboveAbutment))
            {
                // Attachment top parts stay out of bridges while total prosthesis bridge
                // connectors are not allowed.
                if ((topPart.PartType == ToothPartType.AttachmentTopPart) && (DentalData.Config.ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed == false))
                {
                    GC.KeepAlive(this);
                    return false;
                }

                if ((t[ToothPartType.ToothModelBottom] != null) && (t.ReconstructionType == ReconstructionType.AbutmentFramework))
                    if (ToothPartTypeCollection.Pontics.Contains(topPart.PartType) || topPart.PartType == ToothPartType.CustomBridgeBottomOnNoPartialFramework)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }

                // A tooth without an entry reads as null, which GetValueOrDefault below treats as
                // false.
                Dictionary<Tooth, bool?> thimbleCrownMergePassOfTeeth = InThimbleCrownMergePassOfTeeth;
                bool? flag;
                if ((thimbleCrownMergePassOfTeeth != null) && thimbleCrownMergePassOfTeeth.ContainsKey(t))
                {
                    flag = InThimbleCrownMergePassOfTeeth[t];
                }
                else
                {
                    flag = new bool?();
                }
                bool? localInThimbleCrownMergePassOfTeeth = flag;
                // A preparation shared by several teeth means a bridge on a common base; partial
                // dentures join it only when the setting allows, and a null setting falls back to
                // the inverse of the adapt-tooth-pocket setting.
                if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                    if ((t[ToothPartType.PonticModel] == null) || (topPart.PartType == ToothPartType.ThimbleCrownSubstructure) || localInThimbleCrownMergePassOfTeeth.GetValueOrDefault(false))
                        if ((t[ToothPartType.Preparation] != null) && (t[ToothPartType.Preparation].Teeth.Count > 1) && (t[ToothPartType.AdaptedProstheticBase] == null))
                            if ((t.ReconstructionType != ReconstructionType.PartialDenture) || DentalData.Config.ApplicationSettings.PartialFrameworkVirtualGingivaMergeWithBridges.GetValueOrDefault(!DentalData.Config.ApplicationSettings.PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges))
                            {
                                GC.KeepAlive(this);
                                return true;
                            }

                foreach (ToothPart connector in t.GetAllPartsByType(ToothPartType.Connector))
                {
                    // A bracket counts only when the tooth has no pontic model or the top part is
                    // the thimble crown substructure.
                    if (((t[ToothPartType.PonticModel] == null) || (topPart.PartType == ToothPartType.ThimbleCrownSubstructure)) && (connector.PartType == ToothPartType.DentalBridgeBracket))
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                    ConnectorPart connectorPart = connector as ConnectorPart;
                    if (connectorPart != null)
                    {
                        // In a thimble pass only a connector ending at the top part counts;
                        // outside it an attachment top part also counts for any connector.
                        if (localInThimbleCrownMergePassOfTeeth.GetValueOrDefault(false))
                        {
                            if ((connectorPart.Part1 == topPart) || (connectorPart.Part2 == topPart))
                            {
                                GC.KeepAlive(this);
                                return true;
                            }
                        }
                        else if ((connectorPart.Part1 == topPart) || (connectorPart.Part2 == topPart) || (topPart.PartType == ToothPartType.Attachment))
                        {
                            GC.KeepAlive(this);
                            return true;
                        }

                        // Merged attachments, custom bridge bottoms and merged bridges or waxups
                        // count when a connector end is among their merged source parts.
                        if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false))
                            if ((topPart.PartType == ToothPartType.Attachment) || (topPart.PartType == ToothPartType.CustomBridgeBottomOnNoPartialFramework) || ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(topPart.PartType))
                                if ((topPart.MergedPartSourceToothParts != null) && (topPart.MergedPartSourceToothParts.Count > 0))
                                    if (topPart.MergedPartSourceToothParts.Contains(connectorPart.Part1) || topPart.MergedPartSourceToothParts.Contains(connectorPart.Part2))
                                    {
                                        GC.KeepAlive(this);
                                        return true;
                                    }
                    }
                }
                // No connector matched, so the part stays single.
                return false;
            }
            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Returns true when a single-tooth top part will merge into the virtual gingiva. Implant
        /// and telescope parts above abutments, attachment top parts, anatomic waxups and
        /// multi-tooth parts never do. Outside abutments-only mode and for teeth without a thimble
        /// pass entry, the tooth's construction parameter can decide first. Partial dentures and
        /// part types are then filtered, and finally a preparation or mockup without an adapted
        /// base gives true.
        /// </summary>
        protected virtual bool WillToothModelBeInMergedInVirtualGingivaNow(Tooth t, ToothPart topPart)
        {
            if ((topPart.PartType != ToothPartType.ImplantModelPartAboveAbutment) && (topPart.PartType != ToothPartType.TelescopeeSecondaryPartAboveAbutment))
            {
                if (topPart.PartType == ToothPartType.AttachmentTopPart)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                else
                {
                    if (ToothPartTypeCollection.WaxupsAnatomicFirst.Contains(topPart.PartType))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    else
                    {
                        // Parts spanning several teeth are left to the bridge path.
                        if (topPart.Teeth.Count > 1)
                        {
                            GC.KeepAlive(this);
                            return false;
                        }
                        Dictionary<Tooth, bool?> thimbleCrownMergePassOfTeeth = InThimbleCrownMergePassOfTeeth;
                        bool? flag;
                        if ((thimbleCrownMergePassOfTeeth != null) && thimbleCrownMergePassOfTeeth.ContainsKey(t))
                        {
                            flag = InThimbleCrownMergePassOfTeeth[t];
                        }
                        else
                        {
                            flag = new bool?();
                        }
                        bool? localInThimbleCrownMergePassOfTeeth = flag;
                        // The construction parameter is read only when the tooth has no thimble
                        // pass value at all.
                        if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && !localInThimbleCrownMergePassOfTeeth.HasValue)
                        {
                            VirtualGingivaMergeWithToothMode modeVirtualGingivaMergeToothWithToothWithGingiva = t.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaMergeWithToothMode, VirtualGingivaMergeWithToothMode.UndefinedByConstructionParameter);
                            if (modeVirtualGingivaMergeToothWithToothWithGingiva != VirtualGingivaMergeWithToothMode.UndefinedByConstructionParameter)
                            {
                                // ForceASAPWorkflow gives false only on a jaw where the
                                // overdenture workflow was not triggered; without a jaw, or with
                                // it triggered, the later checks decide.
                                if (modeVirtualGingivaMergeToothWithToothWithGingiva == VirtualGingivaMergeWithToothMode.ForceASAPWorkflow)
                                {
                                    if (t.Jaw != null && !t.Jaw.OverdentureWorkflowTriggeredByUser.GetValueOrDefault(false))
                                    {
                                        GC.KeepAlive(this);
                                        return false;
                                    }
                                }
                                else if (modeVirtualGingivaMergeToothWithToothWithGingiva < VirtualGingivaMergeWithToothMode.UndefinedByConstructionParameter)
                                {
                                    GC.KeepAlive(this);
                                    return false;
                                }
                                else if (modeVirtualGingivaMergeToothWithToothWithGingiva > VirtualGingivaMergeWithToothMode.UndefinedByConstructionParameter)
                                    return true;
                            }
                        }

                        // Partial dentures are excluded in the later tooth pocket wizard modes,
                        // and also when virtual gingiva merging with bridges is off; a null
                        // setting falls back to the inverse of the adapt-tooth-pocket setting.
                        if (t.ReconstructionType == ReconstructionType.PartialDenture)
                        {
                            if (DentalData.Config.ApplicationSettings.PartialFrameworkGingivaAdaptToothPocketWizardModesAvoidMergeIntoVirtualGingiva && t.GetConstructionParamAsEnum(ConstructionParam.PartialFrameworkGingivaAdaptToothPocketWizardAndOptimizerMode, PartialFrameworkGingivaAdaptToothPocketWizardMode.HoleForDentalImplantTopCoveryScrews) >= PartialFrameworkGingivaAdaptToothPocketWizardMode.UndercutResolvePonticAdjacent2)
                            {
                                GC.KeepAlive(this);
                                return false;
                            }

                            if (!DentalData.Config.ApplicationSettings.PartialFrameworkVirtualGingivaMergeWithBridges.GetValueOrDefault(!DentalData.Config.ApplicationSettings.PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }

                        // Other part types must be both anatomic and reduced.
                        if ((topPart.PartType != ToothPartType.ThimbleCrownSubstructure) && (topPart.PartType != ToothPartType.Attachment) && (topPart.PartType != ToothPartType.CustomBridgeBottomOnNoPartialFramework))
                        {
                            if (!(ToothPartTypeCollection.AnatomicParts.Contains(topPart.PartType) && ToothPartTypeCollection.ReducedParts.Contains(topPart.PartType)))
                            {
                                GC.KeepAlive(this);
                                return false;
                            }
                        }

                        // The same pontic and thimble test as in WillPartBeInMergedBridgeNow; an
                        // adapted prosthetic base keeps the tooth out of the virtual gingiva.
                        if (!this.MergeSubstructuresLikeAbutmentsOnlyCase.GetValueOrDefault(false) && ((t[ToothPartType.PonticModel] == null) || (topPart.PartType == ToothPartType.ThimbleCrownSubstructure) || localInThimbleCrownMergePassOfTeeth.GetValueOrDefault(false)))
                        {
                            if ((t[ToothPartType.Preparation] != null) || (t[ToothPartType.MockupTooth] != null))
                            {
                                if (t[ToothPartType.AdaptedProstheticBase] != null)
                                {
                                    GC.KeepAlive(this);
                                    return false;
                                }
                                return true;
                            }
                        }
                        return false;
                    }
                }
            }
            GC.KeepAlive(this);
            return false;
        }

        protected bool IsAttachmentTooth(Tooth tBase, Tooth t)
        {
            return IsAttachmentTooth(tBase, t, null);
        }

        /// <summary>
        /// Merges one waxup into a new merged part. It throws for an empty or null waxup, for an
        /// input that is already merged, and when a freeform design still needs a minimum thickness
        /// update. Before merging, older merged parts are removed from all of the waxup's teeth.
        /// The result is attached to every tooth that lacks it, added once to currentResults and
        /// marked with this processor type. A null result from createWaxUpMerge returns null
        /// without attaching anything.
        /// </summary>
        protected ToothPart RunOnWaxUp(ToothPart waxUp, bool MergeMeshesForMilling)
        {
            ToothPart mergePart;
            if ((waxUp != null) && (waxUp.TriangleCount != 0))
            {
                // Merging a merged part is refused with a ToothProcessorException.
                if (ToothPartTypeCollection.MergedParts.Contains(waxUp.PartType))
                {
                    throw new ToothProcessorException("MergedPartsExist");
                }
                // A non-zero flag adds a user-facing error before the exception is thrown.
                int? updateNeeded = waxUp.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate");
                if (updateNeeded.GetValueOrDefault(0) != 0)
                {
                    AddUnfinishedFreeformError(waxUp);
                    throw new ToothProcessorException("FreeformProcessorRequiresMinThicknessUpdate");
                }

                // With bar design waxup bottoms allowed, a bar design input only removes merged
                // bars; other inputs remove merged parts except implant parts above the abutment
                // and merged bars. Without that setting, all merged parts except implant parts
                // above the abutment are removed.
                if (DentalData.Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
                {
                    if (waxUp.PartType == ToothPartType.BarDesignOnAbutment)
                    {
                        foreach (Tooth tooth in waxUp.Teeth)
                        {
                            tooth.RemoveParts(ToothPartTypeCollection.MergedBars);
                        }
                    }
                    else
                    {
                        foreach (Tooth tooth in waxUp.Teeth)
                        {
                            tooth.RemoveParts(ToothPartTypeCollection.MergedParts.Minus(ToothPartType.ImplantModelPartAboveAbutment).Minus(ToothPartTypeCollection.MergedBars));
                        }
                    }
                }
                else
                {
                    foreach (Tooth tooth in waxUp.Teeth)
                    {
                        tooth.RemoveParts(ToothPartTypeCollection.MergedParts.Minus(ToothPartType.ImplantModelPartAboveAbutment));
                    }
                }
                try
                {
                    // The flag is passed negated, so MergeMeshesForMilling set to true passes
                    // false.
                    mergePart = createWaxUpMerge(waxUp, MergeMeshesForMilling == false, ProcessorException, this.m_WatchDog);
                    // Cancellation during the merge becomes UserBreakException even if a part was
                    // produced.
                    if (this.m_WatchDog != null)
                        if (this.m_WatchDog.CancellationPending)
                            throw new UserBreakException();

                    if (mergePart == null)
                    {
                        GC.KeepAlive(this);
                        return null;
                    }
                    else
                    {
                        foreach (Tooth tooth in waxUp.Teeth)
                        {
                            if (mergePart.IsInTooth(tooth) == false)
                            {
                                tooth.AddPart(mergePart);
                            }
                        }
                        // currentResults is locked because merges may be added from more than one
                        // caller.
                        lock (currentResults)
                            if (!currentResults.Contains(mergePart))
                                currentResults.Add(mergePart);
                        // Records the runtime type, so a derived processor marks the part as its
                        // own.
                        mergePart.SetProcessorsUsed(base.GetType());
                        mergePart.SetColorAndOpacityByType();
                        mergePart.IsAddedToViewer = true;
                        // Axis of insertion and dental midline sub-objects are written after the
                        // part is attached to its teeth.
                        write_SubObject_AxisInsertionForBridge(mergePart);
                        this.write_SubObject_EstimatedDirectionOfDentalMidline(mergePart);
                        GC.KeepAlive(this);
                        return mergePart;
                    }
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
                    // Other failures are rethrown, but turn into a user break when cancellation is
                    // pending.
                    if (this.m_WatchDog != null && this.m_WatchDog.CancellationPending)
                        throw new UserBreakException();
                    throw;
                }
            }
            else
            {
                throw new ToothProcessorException("Waxup empty");
            }
        }

        protected static void write_SubObject_ToothModelInformation(ToothPart part)
        {
            write_SubObject_ToothModelInformation(part, part, -1);
        }

        /// <summary>
        /// Uses the upper jaw midline when the part is upper and the lower one otherwise, including
        /// when IsUpper is null. A null part is ignored.
        /// </summary>
        public void write_SubObject_EstimatedDirectionOfDentalMidline(ToothPart part)
        {
            if (part != null)
            {
                write_SubObject_EstimatedDirectionOfDentalMidline(part, part.IsUpper.GetValueOrDefault(false) ? this.EstimatedDirectionOfDentalMidlineUpperJaw : this.EstimatedDirectionOfDentalMidlineLowerJaw);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Null viewer objects are ignored; the overloads below forward -1 as the sub-object id.
        /// </summary>
        protected static void StoreMergePartsProcessorInformationIntoMetaData(ViewerObject vo, int subObjectIDOrMinusOne)
        {
            if (vo != null)
            {
                StoreMergePartsProcessorInformationIntoMetaData(vo.GetMesh(), subObjectIDOrMinusOne);
            }
        }

        protected static void StoreMergePartsProcessorInformationIntoMetaData(IntPtr pMesh)
        {
            StoreMergePartsProcessorInformationIntoMetaData(pMesh, -1);
        }

        protected static void StoreMergePartsProcessorInformationIntoMetaData(ViewerObject vo)
        {
            StoreMergePartsProcessorInformationIntoMetaData(vo, -1);
        }

        /// <summary>
        /// Transfers production blank information only for live, non-empty merged parts with a
        /// tooth whose type is not among the parts saved without merging.
        /// </summary>
        protected static void StoreMergePartsProductionBlankThatMightHaveExistedBeforeMergingInformationIntoNewlyMergedPartBasedOnMergedSourceParts(ToothPart tpMerged)
        {
            if (tpMerged != null)
            {
                if (!tpMerged.IsDisposedViewerObject)
                {
                    if (tpMerged.TriangleCount != 0)
                    {
                        if (tpMerged.Tooth != null)
                            if (ToothPartTypeCollection.MergedParts.Contains(tpMerged.PartType))
                                if (!ToothPartTypeCollection.PartsThatAreSavedWithoutMerging.Contains(tpMerged.PartType))
                                {
                                    ProductionBlankProcessor.MergePartsOnExistingBlanksTransferMergedSourcePartInfoFromUnmergedSourceToMergedParts(tpMerged);
                                }
                    }
                }
            }
        }

        /// <summary>
        /// Copies attachment data from the source mesh into the target mesh and returns the native
        /// result as a RetVal; a null part gives InvalidArguments.
        /// </summary>
        protected static RetVal StoreMergedAttachmentInformationIntoMetaData(ViewerObject targetPart, ViewerObject sourcePart)
        {
            if ((sourcePart != null) && (targetPart != null))
            {
                IntPtr pTheMesh = (IntPtr)sourcePart.GetMesh();
                return (RetVal)MeshGenerationToolsWrapper.CopyAttachmentDataFromSourcePartIntoTargetPart(targetPart.GetMesh(), pTheMesh, false, false);
            }
            else
                return RetVal.InvalidArguments;
        }

        /// <summary>
        /// Removes every mesh data entry whose key starts with SubObject_, leaving other keys. A
        /// null part or null key list does nothing.
        /// </summary>
        protected static void ClearSubObjectData(ToothPart tp)
        {
            if (tp != null)
            {
                List<string> keys = tp.GetMeshDataKeys();
                if (keys != null)
                {
                    foreach (string key in keys)
                    {
                        if (key.StartsWith("SubObject_"))
                        {
                            tp.ClearMeshData(key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Estimates the dental midline direction per jaw when either setting asks for it or in a
        /// full denture case. Index 0 is the lower jaw and 1 the upper; a jaw is skipped when it
        /// has no teeth or no applicable teeth, when the estimator is not initialized or may be
        /// wrong, or when no midline is found.
        /// </summary>
        protected void CalculateEstimatedDirectionOfDentalMidlineIfRequired()
        {
            Jaw jaw = GetJaw();
            // Both values are reset first, so a skipped or failed jaw leaves null instead of a
            // stale direction.
            EstimatedDirectionOfDentalMidlineUpperJaw = null;
            EstimatedDirectionOfDentalMidlineLowerJaw = null;
            // A full denture case needs its setting, more than one attachment top part in the jaw,
            // and at least one clasped denture tooth.
            bool fullDentureCase = DentalData.Config.ApplicationSettings.ConstructionInfoWriteEstimatedDirectionsForFullDenture && jaw != null && jaw.AllPartsOfType(ToothPartType.AttachmentTopPart).Count > 1 && jaw.AllTeethOfType(ReconstructionType.ClaspedDenture).Count > 0;
            if (DentalData.Config.ApplicationSettings.ConstructionInfoWriteEstimatedDirectionOfDentalMidline || DentalData.Config.ApplicationSettings.RotateRestorationsToDentalMidline != 0 || fullDentureCase)
            {
                if (jaw != null)
                {
                    for (int jawIndex = 0; jawIndex < 2; jawIndex++)
                    {
                        List<Tooth> teeth = (jawIndex == 0) ? jaw.LowerTeeth : jaw.UpperTeeth;
                        if (teeth == null || teeth.Count == 0)
                            continue;
                        if (jawIndex == 0)
                        {
                            if (ApplicableTeethLower.Count == 0)
                                continue;
                        }
                        else if (ApplicableTeethUpper.Count == 0)
                        {
                            continue;
                        }
                        try
                        {
                            // The using block disposes the estimator also when continue leaves the
                            // iteration early.
                            using (MesialAxisEstimator estimator = new MesialAxisEstimator())
                            {
                                estimator.init(jaw, teeth);
                                if (!estimator.IsInitialized)
                                    continue;
                                if (estimator.EstimateMightBeWrong)
                                    continue;
                                Vec3 center = Vec3.Zero;
                                Vec3 direction = Vec3.Zero;
                                if (!estimator.getDentalArchMidlineCenterAndDirectionToFrontTeeth(out center, out direction))
                                    continue;
                                if (jawIndex == 0)
                                    EstimatedDirectionOfDentalMidlineLowerJaw = direction;
                                else
                                    EstimatedDirectionOfDentalMidlineUpperJaw = direction;
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failure is reported per jaw, so the other jaw is still estimated.
                            ErrorReporting.HandleException(new Exception("MergePartsMesialAxisEstimator crash", exception), true);
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Setters are protected so that only this class and derived ones set the estimates.
        /// </summary>
        public Vec3? EstimatedDirectionOfDentalMidlineUpperJaw
        {
            get { return m_EstimatedDirectionOfDentalMidlineUpperJaw; }
            protected set { m_EstimatedDirectionOfDentalMidlineUpperJaw = value; }
        }

        public Vec3? EstimatedDirectionOfDentalMidlineLowerJaw
        {
            get { return m_EstimatedDirectionOfDentalMidlineLowerJaw; }
            protected set { m_EstimatedDirectionOfDentalMidlineLowerJaw = value; }
        }

        /// <summary>
        /// The message joins the unfinished-designs warning, a new line, the minimum thickness
        /// error and the part name, and is attached to the part's tooth.
        /// </summary>
        private void AddUnfinishedFreeformError(ToothPart top)
        {
            ProcessorException.AddError(DentalConfig.ConfigBase.Translation["OldUnfinishedDesignsOnStartWarning"] + " " + System.Environment.NewLine + DentalConfig.ConfigBase.Translation["FreeformProcessorRequiresMinThicknessUpdateError"] + " " + top.Name, top.Tooth);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// True only for this exact class, for full or single arch dentures or duplicate denture
        /// workflows, when custom bridge bottom mode is on and an unmerged bridge SLM exists. An
        /// empty or null list gives false.
        /// </summary>
        private bool HasUnmergedDentureBridgeInCustomBridgeBottomMode(List<Tooth> teeth)
        {
            var type = typeof(MergePartsProcessor);
            if (GetType() == type && teeth != null && teeth.Count > 0)
            {
                if (teeth[0].Jaw.IsFullDentureOrSingleArchDentureCase || ProstheticToothSet.UseDuplicateDentureToothWorkflow(teeth).GetValueOrDefault(false))
                {
                    if (AdaptProstheticBaseProcessor.IsCustomBridgeBottomModeOn(teeth) && AdaptProstheticBaseProcessor.HasUnmergedBridgeSLM(teeth))
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
            }
            return false;
        }

        #region Dispose

        /// <summary>
        /// Both paths null the same lists. The disposing path goes through DisposeManaged and then
        /// base.Dispose(true); the finalizer path calls ClearReferences directly and then
        /// base.Dispose(false). The finally blocks ensure the base is disposed even if clearing
        /// throws.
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
                    this.ClearReferences();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        #endregion
    }
}
