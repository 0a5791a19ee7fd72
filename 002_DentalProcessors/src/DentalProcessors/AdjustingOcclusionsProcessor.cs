/*
 * Adapts designed restorations to keep set distances from opposing teeth, both static and during
 * jaw movement, and from neighbouring teeth. The processor decides which teeth and parts qualify,
 * and on which jaw the adapted restorations lie. It stores per-part distance overrides and
 * per-tooth cusp thresholds in dictionaries, and the Apply methods later write the overrides into
 * the construction parameters of every tooth a part spans. Before an adaptation,
 * PreparareAdaptationBackup stores backups. Afterwards, FinishAdaptationBackup refreshes
 * minimum-thickness markers, stores backups again and raises mesh-changed events, with
 * m_LastActionWasApproximal tracking whether the kind of adaptation switched between runs.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConstruction;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DentalProcessors
{
    public partial class AdjustingOcclusionsProcessor : IProcessor, IAdjustingOcclusionsProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// Last action chosen through setActionType; the constructor starts it at None and nothing
        /// in this code reads it apart from getActionType.
        /// </summary>
        private ActionTypes action;
        /// <summary>
        /// Three-state setting: null means the caller has not chosen yet, which is different from
        /// an explicit true or false.
        /// </summary>
        private bool? m_adaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors = null;
        public UndoRedoControlInformation m_UndoRedoControlInformation; // only for undo and redo management
        /// <summary>
        /// Held weakly so this processor does not keep the freeform processor alive; read it
        /// through AttachedFreeformProcessorToRestrictPartToModify, which yields null once the
        /// target has been collected.
        /// </summary>
        public WeakReference<IProcessor> _AttachedFreeformProcessorToRestrictPartToModify = null;


        private List<Tooth> m_noScandataAdaptationForTheseTeeth = null;
        public ToothPartTypeCollection ModifiedPartTypesOfFreeformProcessor = null;

        /// <summary>
        /// Part types that may be adapted approximally, fixed in the constructor from the settings
        /// of that moment; IsPossibleApproximalAdaptablePartType checks this set first.
        /// </summary>
        private ToothPartTypeCollection m_PossibleApproximalAdaptablePartTypesBase;
        /// <summary>
        /// The base set plus Other, built regardless of settings or construction parameters.
        /// </summary>
        private ToothPartTypeCollection m_PossibleApproximalAdaptablePartTypesAllPossibleIgnoringSettingsAndConstructionParams;

        // distances to antagonist
        private readonly Dictionary<int, double> overrideDistanceToAntagonistsForReducedParts = new Dictionary<int, double>();
        /// <summary>
        /// These override dictionaries are keyed by the part's ViewerObjectID, not by tooth number,
        /// so one entry covers every tooth of a multi-unit part; an entry stays until the matching
        /// Override method is called with a null value.
        /// </summary>
        private readonly Dictionary<int, double> overrideDistanceToAntagonistsForAnatomicParts = new Dictionary<int, double>();
        private readonly Dictionary<int, double> overrideDistanceToAntagonistsDynamic = new Dictionary<int, double>();
        private readonly Dictionary<int, double> overrideDistanceToNeighbor = new Dictionary<int, double>();

        /// <summary>
        /// The static and dynamic jaw choices are kept apart, but every assignment in this code
        /// writes both together; they stay false until InitAdaptRestorationsOnUpper or
        /// setAdaptRestorationsOnUpper runs.
        /// </summary>
        private bool adaptRestorationsOnUpperStatic;
        private bool adaptRestorationsOnUpperDynamic;
        /// <summary>
        /// Written only when AdjustingToOcclusionsIsExecutableForTeeth runs with state updates
        /// allowed, and reset to false whenever an antagonist part exists.
        /// </summary>
        private bool thereAreRestorationsOnBothJaws = false;
        private bool m_respectMinThicknessDuringCut = false;
        private bool m_dontCutBelowBottomBoundary = false;
        private AsyncOperationWatchDog m_watchDog = null;

        /// <summary>
        /// Raw native pointer that the garbage collector does not track; both Dispose paths go
        /// through DisposeNative.
        /// </summary>
        private unsafe NeighborToothSegmentation* tmpnts;
        private Dictionary<int, Tooth[]> tmpActualTeethToProcess;
        private Dictionary<Tooth, ToothPart[]> blockedOutNeighbors;
        private Dictionary<Tooth, ViewerObject> extrudedMinThicknessOfNeighs;

        public AdjustingOcclusionsProcessor()
          : base()
        {
            // Base-class flags: this processor works on one part per tooth, and jaw movement is
            // allowed so dynamic occlusion can be adapted.
            this.ModifiesOnlyOnePart = true;
            this.action = ActionTypes.None;
            this.m_UndoRedoControlInformation = new UndoRedoControlInformation();

            this.JawMovementAllowed = true;

            // Defaults: no feature labels excluded and no restriction to merged parts, so the
            // normal input and forbidden-part lists are used.
            this.m_excludedFeatureLabels = 0;
            this.m_restrictToMergedPartsOnly = false;

            this.m_doMillingCompensationForByteSplintInTransientArea = true;

            // Builds the approximal-adaptable set. Crown-like, inlay, onlay, virtual-preparation
            // and to-be-adapted types always qualify.
            ToothPartTypeCollection approximalTypes = new ToothPartTypeCollection(ToothPartType.Crown, ToothPartType.Inlay, ToothPartType.Onlay, ToothPartType.VirtualPreparation, ToothPartType.ToBeAdapted, ToothPartType.ImplantCrown);
            approximalTypes.AddRange(ToothPartTypeCollection.VirtualPreparationAdaptedToothModelParts);

            // Reduced types such as abutments and rounded wax qualify only when this setting is
            // on. The setting is read once here, so a later change needs a new processor instance.
            if (Config.ApplicationSettings.AdaptApproximalAlwaysAllowReduced)
            {
                approximalTypes.AddRange(new ToothPartTypeCollection(ToothPartType.Abutment, ToothPartType.RoundedWax, ToothPartType.ImplantWax, ToothPartType.ImplantAbutment));
            }

            // Prosthetic-tooth and wax prosthetic types are added whatever the setting.
            approximalTypes.AddRange(new ToothPartTypeCollection(ToothPartType.ProstheticTooth, ToothPartType.RoundedWaxPM, ToothPartType.RoundedWax_former_ProstheticTooth));

            this.m_PossibleApproximalAdaptablePartTypesBase = approximalTypes;
            this.m_PossibleApproximalAdaptablePartTypesAllPossibleIgnoringSettingsAndConstructionParams = new ToothPartTypeCollection(this.m_PossibleApproximalAdaptablePartTypesBase, ToothPartType.Other);
        }

        private void DisposeManaged()
        {
            // The managed path also releases native memory, so disposing explicitly and finalizing
            // both end up in DisposeNative.
            this.DisposeNative();
        }

        /// <summary>
        /// sets the distances between a ToothPart p and a the antagonist to the given values for table v.
        /// If v is null, the distance value will be taken from the construction parameter.
        /// </summary>
        public virtual void OverrideDistanceToAntagonistForReducedParts(ToothPart p, double? v)
        {
            // A null part is ignored. A non-null value stores or replaces the override, and a null
            // value removes it, so GetDesiredDistanceToAntagonistStatic falls back to construction
            // parameters.
            if (!(p == null))
            {
                {
                    if (!(v == null))
                        this.overrideDistanceToAntagonistsForReducedParts[p.ViewerObjectID] = ((double)v);
                    else
                        this.overrideDistanceToAntagonistsForReducedParts.Remove(p.ViewerObjectID);
                }

            }

        }

        /// <summary>
        /// sets the distances between a ToothPart p and a the antagonist to the given values for table v.
        /// If v is null, the distance value will be taken from the construction parameter.
        /// </summary>
        public virtual void OverrideDistanceToAntagonistForAnatomicParts(ToothPart p, double? v)
        {
            // Same store-or-remove rule as the reduced-part override. This table is consulted for
            // anatomic parts and, after the reduced table, for implants.
            if (!(p == null))
            {
                {
                    if (!(v == null))
                        this.overrideDistanceToAntagonistsForAnatomicParts[p.ViewerObjectID] = ((double)v);
                    else
                        this.overrideDistanceToAntagonistsForAnatomicParts.Remove(p.ViewerObjectID);
                }

            }

        }

        /// <summary>
        /// sets the distances between a ToothPart p and a the antagonist to the given values for table v.
        /// If v is null, the distance value will be taken from the construction parameter.
        /// </summary>
        public virtual void OverrideDistanceToAntagonistDynamic(ToothPart p, double? v)
        {
            // Same store-or-remove rule; this table feeds only the dynamic-occlusion distance in
            // ApplyOverrideDistanceToAntagonist.
            if (!(p == null))
            {
                {
                    if (!(v == null))
                        this.overrideDistanceToAntagonistsDynamic[p.ViewerObjectID] = ((double)v);
                    else
                        this.overrideDistanceToAntagonistsDynamic.Remove(p.ViewerObjectID);
                }

            }
        }

        /// <summary>
        /// Writes stored overrides into the construction parameters of every tooth each part spans.
        /// Parts without a matching override keep their current parameter values.
        /// </summary>
        public void ApplyOverrideDistanceToAntagonist(bool dynamic)
        {
            // Filled by GetDesiredDistanceToAntagonistDynamic through its ref argument, and
            // checked only just after that call.
            bool dynamicFlag = false;

            foreach (ToothPart p in this.GetAllPartsToModify(false))
            {
                double v;

                // Dynamic branch: a dynamic override wins. Without one, the anatomic override is
                // used as the dynamic distance, unless the dynamic query sets dynamicFlag, in
                // which case the part is skipped. A part with neither override is skipped.
                if (dynamic)
                {
                    if (!this.overrideDistanceToAntagonistsDynamic.TryGetValue(p.ViewerObjectID, out v))
                    {
                        if (!this.overrideDistanceToAntagonistsForAnatomicParts.TryGetValue(p.ViewerObjectID, out v))
                        {
                            continue;
                        }
                        else
                        {
                            this.GetDesiredDistanceToAntagonistDynamic(p, ref dynamicFlag);

                            if (dynamicFlag)
                                continue;
                        }
                    }

                    // v holds whichever override reached this point, either the dynamic one or the
                    // anatomic fallback.
                    this.SetCommonParameterForTeeth(
                      p.Teeth,
                      ConstructionParam.AdjustingOcclusions_RetainDistanceForDynamicOcclusions,
                      v
                    );
                }
                else
                {
                    // Implant reconstructions are handled apart from reduced parts, even when
                    // their part type is in ReducedParts.
                    bool isImplant = p.Tooth.ReconstructionType == ReconstructionType.DentalImplant || p.Tooth.ReconstructionType == ReconstructionType.Implant;

                    // A reduced, non-implant part takes only the reduced override, written to the
                    // reduced-parts retain distance.
                    if ((ToothPartTypeCollection.ReducedParts.Contains(p.PartType)) && !isImplant)
                    {
                        if (this.overrideDistanceToAntagonistsForReducedParts.TryGetValue(p.ViewerObjectID, out v))
                        {
                            this.SetCommonParameterForTeeth(
                              p.Teeth,
                              ConstructionParam.AdjustingOcclusions_RetainDistanceForReducedParts,
                              v
                            );
                        }
                    }
                    else
                    {
                        // An anatomic, non-implant part takes only the anatomic override, written
                        // to the general retain distance; continue skips the implant handling
                        // below.
                        if (!isImplant)

                        {
                            if (this.overrideDistanceToAntagonistsForAnatomicParts.TryGetValue(p.ViewerObjectID, out v))
                            {
                                this.SetCommonParameterForTeeth(
                                  p.Teeth,
                                  ConstructionParam.AdjustingOcclusions_RetainDistance,
                                  v
                                );
                            }

                            continue;
                        }

                        // Only implants get here. They always use the reduced override and
                        // retain-distance-for-reduced parameter, and any anatomic override is
                        // ignored.
                        if (this.overrideDistanceToAntagonistsForReducedParts.TryGetValue(p.ViewerObjectID, out v))
                        {
                            this.SetCommonParameterForTeeth(
                              p.Teeth,
                              ConstructionParam.AdjustingOcclusions_RetainDistanceForReducedParts,
                              v
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same store-or-remove rule as the antagonist overrides, read by
        /// ApplyOverrideDistanceToNeighbor and GetDesiredDistanceToNeighbor.
        /// </summary>
        public virtual void OverrideDistanceToNeighbor(ToothPart p, double? v)
        {
            if (!(p == null))
            {
                {
                    if (!(v == null))
                        this.overrideDistanceToNeighbor[p.ViewerObjectID] = ((double)v);
                    else
                        this.overrideDistanceToNeighbor.Remove(p.ViewerObjectID);
                }
            }
        }

        /// <summary>
        /// Writes each stored neighbour-distance override into RetainDistanceToNeighbor on every
        /// tooth the part spans; parts without an override are left alone.
        /// </summary>
        public void ApplyOverrideDistanceToNeighbor()
        {
            foreach (ToothPart p in GetAllPartsToModify(false))
            {
                double v;

                if (overrideDistanceToNeighbor.TryGetValue(p.ViewerObjectID, out v))
                {
                    this.SetCommonParameterForTeeth(
                      p.Teeth,
                      ConstructionParam.AdjustingOcclusions_RetainDistanceToNeighbor,
                      v
                    );
                }
            }
        }

        /// <summary>
        /// Returns an override if one applies, or else the mean per-tooth distance taken from
        /// construction parameters. A null part or tooth gives 0. A part with no teeth gives 0f/0f,
        /// which is NaN.
        /// </summary>
        public virtual float GetDesiredDistanceToAntagonistStatic(ToothPart p)
        {
            if ((!(p == null)) && (!(p.Tooth == null)))
            {
                bool isImplant = p.Tooth.ReconstructionType == ReconstructionType.DentalImplant || p.Tooth.ReconstructionType == ReconstructionType.Implant;
                // A reduced part type on an implant counts as implant, not reduced, so it takes
                // the implant rules below.
                bool isReduced = ToothPartTypeCollection.ReducedParts.Contains(p.PartType) && !isImplant;

                // Reduced parts and implants look in the reduced-override table first. Implants,
                // which are not isReduced, then also look in the anatomic table if the reduced
                // table has no entry.
                if (isReduced || isImplant)
                {
                    if (this.overrideDistanceToAntagonistsForReducedParts.ContainsKey(p.ViewerObjectID))
                        return (float)this.overrideDistanceToAntagonistsForReducedParts[p.ViewerObjectID];
                }

                if (!isReduced)
                {
                    if (this.overrideDistanceToAntagonistsForAnatomicParts.ContainsKey(p.ViewerObjectID))
                        return (float)this.overrideDistanceToAntagonistsForAnatomicParts[p.ViewerObjectID];
                }

                float sum = 0f;

                foreach (Tooth t in p.Teeth)
                {
                    float distance;

                    // Anatomic non-implant parts use the plain retain distance per tooth.
                    if (!isReduced && !isImplant)
                    {
                        distance = ((float)t.GetConstructionParam(ConstructionParam.AdjustingOcclusions_RetainDistance, false));
                    }
                    else
                    {
                        float baseDistance;

                        // Reduced parts start from the reduction distance; implants start from the
                        // plain retain distance.
                        if (isReduced)
                            baseDistance = ((float)t.GetConstructionParam(ConstructionParam.ReductionDistance, false));
                        else
                            baseDistance = ((float)t.GetConstructionParam(ConstructionParam.AdjustingOcclusions_RetainDistance, false));

                        distance = baseDistance;

                        float reducedDistance = ((float)t.GetConstructionParam(ConstructionParam.AdjustingOcclusions_RetainDistanceForReducedParts, false));

                        // For a reduced part with both values set, the larger one wins: a
                        // reduction of 0.5 and a reduced retain distance of 0.3 give 0.5. An
                        // implant with a non-NaN reduced retain distance uses that value. If it is
                        // NaN, the base distance stays.
                        if (isReduced && !double.IsNaN(reducedDistance) && !double.IsNaN(baseDistance))
                            distance = Math.Max(baseDistance, reducedDistance);
                        else if (!double.IsNaN(reducedDistance))
                            distance = reducedDistance;
                    }

                    sum = sum + distance;
                }

                // Averages over teeth: a part on two teeth with per-tooth distances 0.2 and 0.4
                // returns 0.3.
                return sum / (float)p.Teeth.Count;
            }

            return 0f;
        }

        /// <summary>
        /// Dynamic requests go to GetDesiredDistanceToAntagonistDynamic with a local flag that is
        /// thrown away; static requests use the override and parameter rules above.
        /// </summary>
        public virtual float GetDesiredDistanceToAntagonist(ToothPart p, bool dynamic)
        {
            bool dynamicFlag = false;

            if (dynamic)
            {
                return this.GetDesiredDistanceToAntagonistDynamic(p, ref dynamicFlag);
            }
            else
            {
                return this.GetDesiredDistanceToAntagonistStatic(p);
            }
        }

        /// <summary>
        /// An override wins. Otherwise the result is the mean of RetainDistanceToNeighbor over the
        /// part's teeth: 0.1 and 0.3 give 0.2. A null part or tooth returns 0.
        /// </summary>
        public virtual float GetDesiredDistanceToNeighbor(ToothPart p)
        {
            if ((!(p == null)) && (!(p.Tooth == null)))
            {
                if (this.overrideDistanceToNeighbor.ContainsKey(p.ViewerObjectID))
                {
                    return (float)this.overrideDistanceToNeighbor[p.ViewerObjectID];
                }

                float sum = 0f;
                foreach (Tooth t in p.Teeth)
                {
                    sum = ((float)t.GetConstructionParam(ConstructionParam.AdjustingOcclusions_RetainDistanceToNeighbor, false)) + sum;
                }

                return sum / (float)p.Teeth.Count;
            }

            return 0f;
        }

        /// <summary>
        /// Modified types are the input types without antagonists, so in merged-only mode they are
        /// the merged parts.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return this.GetInputParts().Minus(ToothPartType.Antagonist);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // These are the parameters that the Apply methods and the adaptation may write.
            return new ConstructionParamCollection(ConstructionParam.AdjustingOcclusions_RetainDistance, ConstructionParam.AdjustingOcclusions_RetainDistanceForDynamicOcclusions, ConstructionParam.ReductionDistance, ConstructionParam.AdjustingOcclusions_RetainDistanceToNeighbor, ConstructionParam.AdjustingOcclusions_RetainDistanceForReducedParts);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Merged-only mode replaces the whole list, including the ortho additions below.
            if (this.RestrictToMergedPartsOnly)
                return ToothPartTypeCollection.MergedParts;

            ToothPartTypeCollection inputParts = new ToothPartTypeCollection(ToothPartType.ImplantBridge, ToothPartType.RoundedWax, ToothPartType.ImplantWax, ToothPartType.Abutment, ToothPartType.ImplantAbutment, ToothPartType.Crown, ToothPartType.Onlay, ToothPartType.Inlay, ToothPartType.VirtualPreparation, ToothPartType.ToBeAdapted, ToothPartType.ImplantCrown, ToothPartType.ProstheticTooth, ToothPartType.RoundedWaxPM, ToothPartType.RoundedWax_former_ProstheticTooth, ToothPartType.Other);
            inputParts.AddRange(ToothPartTypeCollection.VirtualPreparationAdaptedToothModelParts);

            // Ortho types are accepted only if a setting allows occlusal or approximal ortho
            // adaptation, and only those types the attached freeform processor reports as modified
            // are added.
            if (Config.ApplicationSettings.OrthoFreeformAllowOcclusalAdaptation || Config.ApplicationSettings.OrthoFreeformAllowApproximalAdaptation)
            {
                ToothPartTypeCollection freeformTypes = ModifiedPartTypesOfFreeformProcessor;

                if (freeformTypes != null)
                {
                    if ((freeformTypes.Contains(ToothPartType.AcceptedBase)) || (ModifiedPartTypesOfFreeformProcessor.Contains(ToothPartType.AlignerBlockOut)))
                    {
                        if (ModifiedPartTypesOfFreeformProcessor.Contains(ToothPartType.AlignerBlockOut))
                            inputParts.Add(ToothPartType.AlignerBlockOut);

                        if (ModifiedPartTypesOfFreeformProcessor.Contains(ToothPartType.AcceptedBase))
                            inputParts.Add(ToothPartType.AcceptedBase);
                    }
                }
            }

            return inputParts;
        }

        /// <summary>
        /// True only when a cut at the emergence can be defined. The tooth must be a crown or
        /// ceramic veneer, excluding bite splints, Maryland bridges without retention, temporary
        /// crowns and combinations. Its part to modify must span exactly one tooth, the tooth needs
        /// a gingiva or unsegmented part, and at least one usable axis must exist.
        /// </summary>
        public virtual bool CanCutOnEmergence(Tooth t)
        {
            if (t == null)
                return false;

            // Any reconstruction outside the crown collection, other than a ceramic veneer, is
            // rejected at once.
            if ((!(ReconstructionTypeCollection.Crowns.Contains(t.ReconstructionType))) && (ReconstructionType.CeramicVeneer != t.ReconstructionType))
            {
                return false;
            }

            if ((t.ReconstructionType != ReconstructionType.BiteSplint) && (t.ReconstructionType != ReconstructionType.Maryland_Bridge_Without_Retention) && (t.ReconstructionType != ReconstructionType.Temporary_Crown_aka_Bache) && (t.ReconstructionType != ReconstructionType.Combination))
            {
                ToothPart partToModify = this.GetPartToModify(t);
                ToothPartTypeCollection gingivaTypes = new ToothPartTypeCollection(ToothPartType.Gingiva).Join(ToothPartTypeCollection.Unsegmented);
                ToothPart gingivaPart = t.GetPartByType(gingivaTypes);

                if ((partToModify != null) && (gingivaPart != null) && (partToModify.Teeth != null) && (partToModify.Teeth.Count == 1))
                {
                    // Rejected only when both axes are unusable, meaning NaN, infinite or zero; a
                    // valid insertion axis or a valid occlusal axis is enough.
                    if (((t.AxisInsertion.isNaN_Or_Infinity || (t.AxisInsertion.isZeroVector))) && ((partToModify.AxisOcclusal.isNaN_Or_Infinity || (partToModify.AxisOcclusal.isZeroVector))))
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Two-argument form that passes false as the third argument of the full overload.
        /// </summary>
        public List<ToothPart> AdaptApproximal(bool shapePreserving, bool pullToNeighbor)
        {
            return this.AdaptApproximal(shapePreserving, pullToNeighbor, false);
        }

        /// <summary>
        /// Module1.sny acts as a three-state gate. The first call sets it to 1, runs the check, and
        /// sets 2 on success. While it is 1, calls return false without checking again. This getter
        /// itself never sets sny back after a failed check.
        /// </summary>
        public static bool DynamicOcclusionsSupported
        {
            get
            {
                if (Module1.sny == 0) // 0 means uninitialized; 1 means initializing; 2 means initialized
                {
                    Module1.sny = 1; // initializing

                    if (!Module1.DongleActivatorCheckSyncT(1, 0))
                    {
                        Module1.auog();
                        return false;
                    }

                    Module1.sny = 2; // initialized
                }
                else if (Module1.sny == 1)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Plain setter; it does not start anything, it only records the value for getActionType.
        /// </summary>
        public void setActionType(ActionTypes type)
        {
            this.action = type;
        }

        public ActionTypes getActionType()
        {
            return this.action;
        }

        /// <summary>
        /// Stored depth, passed through untouched by this pair of methods.
        /// </summary>
        private double pullApproximalDepthForCut;

        public virtual void setPullApproximalDepthForCut(double value)
        {
            this.pullApproximalDepthForCut = value;
        }
        public double getPullApproximalDepthForCut()
        {
            return this.pullApproximalDepthForCut;
        }

        /// <summary>
        /// True if any applicable tooth has a reduced part that may be adapted approximally, and a
        /// mesial or distal neighbour outside that part has both an anatomic part and a reduced
        /// part. Only then does the choice between reduced and anatomic neighbour matter.
        /// </summary>
        public virtual bool AdaptApproximalIfReducedShapeIsAdaptedAndNeighborAlsoHasAReducedShapeThenOnlyAdaptToReducedNeighbor_IsRelevant()
        {
            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart part = GetPartToModify(t);

                if (part != null)
                {
                    if (this.IsPossibleApproximalAdaptablePartType(part, null))
                    {
                        if (ToothPartTypeCollection.ReducedParts.Contains(part.PartType))
                        {
                            for (int v = 0; v <= 1; ++v)
                            {
                                Tooth neighbor;

                                if (v == 0)
                                    neighbor = t.MesialNeighbor;
                                else
                                    neighbor = t.DistalNeighbor;

                                // Neighbours already inside the same multi-unit part are skipped,
                                // since they are not separate neighbours to adapt to.
                                if ((neighbor != null) && (!part.Teeth.Contains(neighbor)) && (neighbor.GetPartByType(ToothPartTypeCollection.AnatomicParts) != null) && (neighbor.GetPartByType(ToothPartTypeCollection.ReducedParts) != null))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        public virtual bool? AdaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors
        {
            get
            {
                return this.m_adaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors;
            }
            set
            {
                this.m_adaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors = value;
            }
        }

        /// <summary>
        /// Per-tooth cusp thresholds, one dictionary per cusp number from 1 to 5, keyed by tooth
        /// number and filled together by setParameters.
        /// </summary>
        private readonly Dictionary<int, double> cusp1_threshold = new Dictionary<int, double>();
        private readonly Dictionary<int, double> cusp2_threshold = new Dictionary<int, double>();
        private readonly Dictionary<int, double> cusp3_threshold = new Dictionary<int, double>();
        private readonly Dictionary<int, double> cusp4_threshold = new Dictionary<int, double>();
        private readonly Dictionary<int, double> cusp5_threshold = new Dictionary<int, double>();
        private readonly Dictionary<int, int> cusp_withrequiredocclusion = new Dictionary<int, int>();



        private readonly List<int> ReconstructionOnAntagonistUsedForAdaptation = new List<int>();

        /// <summary>
        /// clear all tresholds from memory
        /// </summary>
        public void clearThresholdsAndRequiredCusps()
        {
            // All six dictionaries are cleared together so they stay keyed by the same tooth
            // numbers; setParameters relies on this before it loads again.
            this.cusp1_threshold.Clear();
            this.cusp2_threshold.Clear();
            this.cusp3_threshold.Clear();
            this.cusp4_threshold.Clear();
            this.cusp5_threshold.Clear();
            this.cusp_withrequiredocclusion.Clear();
        }

        /// <summary>
        /// adds the given parameters for a certain tooth into memory
        /// </summary>
        /// <param name="param"></param>
        public void setParameters(AdjustingOcclusionsParam param)
        {
            // Dictionary.Add throws on a tooth number that is already stored, so call
            // clearThresholdsAndRequiredCusps before loading a new set. A null param is ignored.
            if (param != null)
            {
                this.cusp1_threshold.Add(param.toothnumber, param.threshold_cusp1);
                this.cusp2_threshold.Add(param.toothnumber, param.threshold_cusp2);
                this.cusp3_threshold.Add(param.toothnumber, param.threshold_cusp3);
                this.cusp4_threshold.Add(param.toothnumber, param.threshold_cusp4);
                this.cusp5_threshold.Add(param.toothnumber, param.threshold_cusp5);
                this.cusp_withrequiredocclusion.Add(param.toothnumber, param.cusp_requires_occlusion);
            }
        }

        /// <summary>
        /// returns the threshold for a certain tooth number and cuspnumber
        /// </summary>
        /// <param name="toothnumber"></param>
        /// <param name="cuspnumber"></param>
        /// <returns></returns>
        public double getCuspThreshold(int toothnumber, int cuspnumber)
        {
            // Cusp numbers outside 1 to 5, and teeth with no stored thresholds, both return 0, so
            // a missing entry looks the same as a stored threshold of 0.
            switch (cuspnumber)
            {
                case 1:
                    if (this.cusp1_threshold.ContainsKey(toothnumber))
                        return this.cusp1_threshold[toothnumber];

                    return 0;
                case 2:
                    if (this.cusp2_threshold.ContainsKey(toothnumber))
                        return this.cusp2_threshold[toothnumber];

                    return 0;
                case 3:
                    if (this.cusp3_threshold.ContainsKey(toothnumber))
                        return this.cusp3_threshold[toothnumber];

                    return 0;
                case 4:
                    if (this.cusp4_threshold.ContainsKey(toothnumber))
                        return this.cusp4_threshold[toothnumber];

                    return 0;
                case 5:
                    if (this.cusp5_threshold.ContainsKey(toothnumber))
                        return this.cusp5_threshold[toothnumber];

                    return 0;
            }

            return 0;
        }

        /// <summary>
        /// returns the cusps requiring occlusion for the given tooth number, or -1 if none are stored
        /// </summary>
        /// <param name="toothnumber"></param>
        /// <returns></returns>
        public int getCuspWithRequiredOcclusion(int toothnumber)
        {
            // The stored value is returned as it is; -1 marks a tooth with no stored parameters.
            if (this.cusp_withrequiredocclusion.ContainsKey(toothnumber))
                return this.cusp_withrequiredocclusion[toothnumber];

            return -1;
        }

        /// <summary>
        /// Starts from the base selection and narrows it. The priority is lowered to 0 when every
        /// part is reduced or already processed, or when every tooth is an unfinished prosthetic
        /// tooth.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            List<ToothList> bridges = ToothSorter.FindBridges(tryTeeth, false);

            // A whole bridge is dropped when any of its teeth has a bottom-seat or submerged part
            // made by CrownBottomProcessor and no margin. Break then moves on to the next bridge.
            if (!this.RestrictToMergedPartsOnly)
            {
                foreach (ToothList bridge in bridges)
                {
                    foreach (Tooth tb in bridge)
                    {
                        if (((tb[ToothPartType.BottomSeat] != null) && (tb[ToothPartType.BottomSeat].GetProcessorsUsed(typeof(CrownBottomProcessor)))) && (tb[ToothPartType.Margin] == null))
                        {
                            foreach (Tooth t in bridge)
                            {
                                if (teeth.Contains(t))
                                {
                                    teeth.Remove(t);
                                }
                            }

                            break;
                        }

                        if (((tb[ToothPartType.Submerged] != null) && (tb[ToothPartType.Submerged].GetProcessorsUsed(typeof(CrownBottomProcessor)))) && (tb[ToothPartType.Margin] == null))
                        {
                            foreach (Tooth t in bridge)
                            {
                                if (teeth.Contains(t))
                                {
                                    teeth.Remove(t);
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // With no candidates the narrowed list is returned without the executability checks
            // below.
            if ((tryTeeth == null) || (tryTeeth.Count == 0))
            {
                return teeth;
            }

            bool canAdjustOcclusions = this.AdjustingToOcclusionsIsExecutableForTeeth(teeth);
            int canAdjustNeighbors = (this.AdjustingToNeighborsIsExecutableForTeeth(teeth).Count > 0) ? 1 : 0;

            // If neither occlusal nor neighbour adaptation can run, the result is an empty list,
            // whatever the base selection was.
            if ((canAdjustOcclusions == false) && (canAdjustNeighbors == 0))
            {
                return new List<Tooth>();
            }

            bool allReducedOrProcessed = true;

            foreach (Tooth t in teeth)
            {
                ToothPart tp = this.GetPartForInput(t);
                // One tooth with a non-reduced part that this processor has not yet processed is
                // enough to keep the normal priority.
                if (!(ToothPartTypeCollection.ReducedParts.Contains(tp.PartType)) && !(tp.GetProcessorsUsed(this.GetType())))
                {
                    allReducedOrProcessed = false;
                    break;
                }
            }

            if (allReducedOrProcessed)
            {
                priority = 0;
                return teeth;
            }

            List<Tooth> allArtificialTeeth = new List<Tooth>();

            foreach (Tooth t in teeth)
            {
                if (t.ReconstructionType == ReconstructionType.UnfinishedRestorationOrEditByUser)
                {
                    ToothPart partToModify = this.GetPartToModify(t);

                    if ((partToModify != null) && (partToModify.PartType == ToothPartType.ProstheticTooth))
                    {
                        allArtificialTeeth.Add(t);
                    }
                }
            }
            // Priority drops to 0 only if every remaining tooth is an unfinished restoration whose
            // part to modify is a prosthetic tooth.
            if (allArtificialTeeth.Count == teeth.Count)
            {
                priority = 0;
            }

            return teeth;
        }

        /// <summary>
        /// determines for the applicable teeth on which jaw the restorations are adapted
        /// </summary>
        public void InitAdaptRestorationsOnUpper()
        {
            // The only shown call that lets the check write state: it sets both adapt-on-upper
            // flags and thereAreRestorationsOnBothJaws. Call it before reading
            // isAdaptRestorationsOnUpper.
            this.AdjustingToOcclusionsIsExecutableForTeeth(this.ApplicableTeeth, true);
        }

        public override ToothPart GetPartToModify(Tooth t)
        {
            if (t == null)
                return null;

            // When a freeform processor is attached, only its teeth and its part to modify count,
            // and only if this processor's modified types contain that part's type; otherwise the
            // tooth has no part to modify here.
            if (this.AttachedFreeformProcessorToRestrictPartToModify != null)
            {
                if (!this.AttachedFreeformProcessorToRestrictPartToModify.ApplicableTeeth.Contains(t))
                {
                    return null;
                }

                ToothPart freeformPartToModify = this.AttachedFreeformProcessorToRestrictPartToModify.GetPartToModify(t);

                if (freeformPartToModify != null)
                {
                    if (this.GetModifiedParts().Contains(freeformPartToModify.PartType))
                    {
                        return freeformPartToModify;
                    }
                }

                return null;
            }

            return base.GetPartToModify(t);
        }

        public IProcessor AttachedFreeformProcessorToRestrictPartToModify
        {
            set
            {
                // Wrapped weakly each time. Assigning null creates an empty reference, so the
                // getter returns null and GetPartToModify goes back to the base behaviour.
                this._AttachedFreeformProcessorToRestrictPartToModify = new WeakReference<IProcessor>(value);
            }
            get
            {
                if (this._AttachedFreeformProcessorToRestrictPartToModify != null)
                {
                    IProcessor res = null;
                    this._AttachedFreeformProcessorToRestrictPartToModify.TryGetTarget(out res);
                    return res;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the teeth that have something to adapt to approximally. A tooth qualifies if its
        /// own tooth carries a natural, endo or pontic part (prosthetic teeth excepted), or if its
        /// mesial or distal neighbour has a part of the accepted types.
        /// </summary>
        public virtual List<Tooth> AdjustingToNeighborsIsExecutableForTeeth(List<Tooth> tryTeeth)
        {
            List<Tooth> executableTeeth = new List<Tooth>();

            if ((tryTeeth != null) && (tryTeeth.Count != 0))
            {
                // Merged-only mode never offers neighbour adaptation.
                if (this.RestrictToMergedPartsOnly)
                    return executableTeeth;

                Jaw jaw = tryTeeth[0].Jaw;

                ToothPartTypeCollection aprptypes = new ToothPartTypeCollection(ToothPartType.Natural, ToothPartType.NaturalEndo, ToothPartType.Pontic);

                foreach (Tooth tooth in tryTeeth)
                {
                    ToothPart tp = this.GetPartToModify(tooth);

                    if (tp != null)
                    {
                        if (this.IsPossibleApproximalAdaptablePartType(tp, null))
                        {
                            ToothPartTypeCollection col = ToothPartTypeCollection.Reconstructions;

                            // Ortho parts adapt only to neighbours with ortho parts, not to
                            // reconstructions.
                            if ((tp.PartType == ToothPartType.AlignerBlockOut) || (tp.PartType == ToothPartType.AcceptedBase) || (tp.PartType == ToothPartType.AcceptedAlignment))
                            {
                                col = new ToothPartTypeCollection(ToothPartType.AlignerBlockOut, ToothPartType.AcceptedBase, ToothPartType.AcceptedAlignment);
                            }

                            // Non-prosthetic parts also accept natural, endo and pontic
                            // neighbours, and they qualify at once when their own tooth carries
                            // such a part.
                            if (tp.PartType != ToothPartType.ProstheticTooth)
                            {
                                if (tooth.GetPartByType(aprptypes) != null)
                                {
                                    executableTeeth.Add(tooth);
                                    continue;
                                }

                                col.AddRange(aprptypes);
                            }

                            for (int v = 0; v <= 1; ++v)
                            {
                                Tooth neighbor;

                                if (v == 0)
                                    neighbor = tooth.MesialNeighbor;
                                else
                                    neighbor = tooth.DistalNeighbor;

                                // The first qualifying neighbour adds the tooth once; break stops
                                // a second add for the other side.
                                if ((neighbor != null) && (neighbor.GetPartByType(col) != null))
                                {
                                    executableTeeth.Add(tooth);
                                    break;
                                }
                            }
                        }
                    }
                }

                return executableTeeth;
            }

            return executableTeeth;
        }

        public static bool IsProstheticToothFreeformable(ToothPart pm, bool? approx_or_occlusal)
        {
            return FreeformProcessor.IsProstheticToothFreeformable(pm, approx_or_occlusal);
        }

        /// <summary>
        /// Decides whether a part may be adapted approximally. Bite splints never qualify. Members
        /// of the base set always qualify. Prosthetic teeth (Other) must be freeformable and must
        /// pass the blank-holder and construction-parameter rules. Ortho parts need the approximal
        /// ortho setting. Everything else is rejected.
        /// </summary>
        public virtual bool IsPossibleApproximalAdaptablePartType(ToothPart tp, bool? @ShapePreservingMode)
        {
            if (tp == null)
                return false;

            // In shape-preserving mode a setting can exclude prosthetic teeth before any other
            // rule is checked.
            if (ShapePreservingMode == true && tp.PartType == ToothPartType.Other && Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformDisableShapePreserving)
            {
                return false;
            }

            if (tp.Tooth != null)
            {
                if (ReconstructionTypeCollection.BiteSplints.Contains(tp.Tooth.ReconstructionType))
                {
                    return false;
                }
            }

            if (this.m_PossibleApproximalAdaptablePartTypesBase.Contains(tp.PartType))
                return true;

            if (tp.PartType == ToothPartType.Other)
            {
                // prosthetic tooth
                bool? approx_or_occlusal = true;
                if (!AdjustingOcclusionsProcessor.IsProstheticToothFreeformable(tp, approx_or_occlusal))
                {
                    return false;
                }

                // A missing alignment matrix becomes a zero matrix, so it fails the not-zero tests
                // below.
                Matrix4 alignmentMatrix = tp.GetMeshData_Matrix4("ProstheticToothBlankHolderAlignmentMatrix") ?? Matrix4.Zero;

                // With this setting on, a valid alignment matrix blocks approximal adaptation.
                // When the identifier check is also required, the matrix blocks only if the part
                // has a non-blank blank-holder identifier.
                if (Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformDisableApproximalAdaptationConstructionParamIgnoreForTeethWithoutBlankHolderAlignmentMatrix && (!alignmentMatrix.isZero && !alignmentMatrix.isNaN_Or_Infinity))
                {
                    // matrix shall be respected
                    if (Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformBlankHolderAlignmentMatrixChecksRequireBlankHolderIdentifier == false || string.IsNullOrWhiteSpace(tp.GetMeshData_String("ProstheticToothBlankHolderIdentifier")) == false /* tooth must have a blank holder identifier, too! */)
                    {
                        return false;
                    }
                }

                // The per-tooth disabling parameter counts unless a setting ignores it altogether.
                // Scalable teeth may be exempt, and with the matrix-based setting on, the
                // parameter blocks only teeth that have a valid matrix (and an identifier if
                // required).
                if (!Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParam)
                {
                    if (tp.Tooth != null && tp.Tooth.GetConstructionParam(ConstructionParam.TotalProsthesisProstheticToothFreeformDisableApproximalAdaptation, false) > 0)
                    {
                        if (!Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParamIgnoreForScalableTeeth || !DentalData.ProstheticToothSet.IsProstheticToothScalingAllowed(tp))
                        {
                            // cp disables aprox. freeforming
                            if (!Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParamIgnoreForTeethWithoutBlankHolderAlignmentMatrix || (!alignmentMatrix.isNaN_Or_Infinity && !alignmentMatrix.isZero && (Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformBlankHolderAlignmentMatrixChecksRequireBlankHolderIdentifier == false || string.IsNullOrWhiteSpace(tp.GetMeshData_String("ProstheticToothBlankHolderIdentifier")) == false)))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            else if (tp.PartType == ToothPartType.AcceptedBase || (tp.PartType == ToothPartType.AcceptedAlignment && (Config.ApplicationSettings.OrthoMode || Config.ApplicationSettings.ExoOrthoMode)) || tp.PartType == ToothPartType.AlignerBlockOut)
            {
                if (!Config.ApplicationSettings.OrthoFreeformAllowApproximalAdaptation)
                    return false;

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// true if adjusting to occlusions is executable for the applicable teeth
        /// </summary>
        public virtual bool adjustingToOcclusionsIsExecutable
        {
            get
            {
                {
                    // Read-only check: passes false so no jaw flags are changed.
                    return this.AdjustingToOcclusionsIsExecutableForTeeth(this.ApplicableTeeth, false);
                }
            }
        }

        /// <summary>
        /// true if adjusting to neighbors is executable for at least one applicable tooth
        /// </summary>
        public virtual bool adjustingToNeighborsIsExecutable
        {
            get
            {
                {
                    bool a = this.AdjustingToNeighborsIsExecutableForTeeth(this.ApplicableTeeth).Count > 0;
                    return a;
                }
            }
        }

        /// <summary>
        /// Decides whether occlusal adaptation can run for these teeth. When
        /// allowSetAdaptRestorationsOnUpper is true, it also decides which jaw the adapted
        /// restorations are on. An antagonist part makes it executable at once. Without one, both
        /// jaws must carry parts.
        /// </summary>
        private bool AdjustingToOcclusionsIsExecutableForTeeth(List<Tooth> tryTeeth, bool allowSetAdaptRestorationsOnUpper)
        {
            if ((tryTeeth == null) || (tryTeeth.Count == 0))
            {
                return false;
            }

            // Every tooth is assumed to share the first tooth's jaw object.
            Jaw jaw = tryTeeth[0].Jaw;
            bool restorationsOnLower = false;
            bool restorationsOnUpper = false;

            ReconstructionTypeCollection withoutRestoration = new ReconstructionTypeCollection(ReconstructionTypeCollection.TeethWithoutReconstruction);
            withoutRestoration.Add(ReconstructionType.None);

            foreach (Tooth t in tryTeeth)
            {
                // Teeth without a restoration, including type None, are skipped and count for
                // neither jaw.
                if (!ReconstructionTypeCollection.All.Minus(withoutRestoration).Contains(t.ReconstructionType))
                {
                    continue;
                }

                ToothPart tp = this.GetPartToModify(t);

                if (tp != null)
                {
                    if (tp.PartType == ToothPartType.Other)
                    {
                        // Prosthetic teeth that may not be freeformed occlusally are skipped, not
                        // rejected.
                        if (!AdjustingOcclusionsProcessor.IsProstheticToothFreeformable(tp, false))
                        {
                            continue;
                        }
                    }

                    // One ortho part is enough to make the whole set non-executable when occlusal
                    // ortho adaptation is not allowed.
                    if (ToothPartTypeCollection.OrthoParts.Contains(tp.PartType) && !Config.ApplicationSettings.OrthoFreeformAllowOcclusalAdaptation)
                    {
                        return false;
                    }
                }

                // A tooth counts for a jaw only if it has a part to modify; an IsUpper of null or
                // false counts as lower.
                if (t.IsUpper == true)
                {
                    if (tp != null)
                        restorationsOnUpper = true;
                }
                else
                {
                    if (tp != null)
                        restorationsOnLower = true;
                }
            }

            if (!restorationsOnLower && !restorationsOnUpper)
            {
                return false;
            }

            if (allowSetAdaptRestorationsOnUpper)
            {
                this.thereAreRestorationsOnBothJaws = restorationsOnLower && restorationsOnUpper;
            }

            bool executable = false;

            // With an antagonist, restorations are taken to lie on the jaw opposite the first
            // antagonist's tooth. An antagonist on an upper tooth gives false, and one with
            // IsUpper null gives true. The both-jaws flag is then cleared.
            if (jaw.AllPartsOfType(ToothPartType.Antagonist).Count > 0)
            {
                executable = true;

                if (allowSetAdaptRestorationsOnUpper)
                {
                    this.setAdaptRestorationsOnUpper(!jaw.AllPartsOfType(ToothPartType.Antagonist)[0].Tooth.IsUpper.GetValueOrDefault(), false);
                    this.setAdaptRestorationsOnUpper(!jaw.AllPartsOfType(ToothPartType.Antagonist)[0].Tooth.IsUpper.GetValueOrDefault(), true);
                    this.thereAreRestorationsOnBothJaws = false;
                }
            }
            else
            {
                // Without an antagonist, upper is the default. A lower tooth that has parts and a
                // real reconstruction switches both flags to lower.
                if (allowSetAdaptRestorationsOnUpper)
                {
                    this.setAdaptRestorationsOnUpper(true, false);
                    this.setAdaptRestorationsOnUpper(true, true);
                }

                bool upperHasParts = false;

                if (jaw.UpperTeeth.Count > 0)
                {
                    foreach (Tooth t in jaw.UpperTeeth)
                    {
                        // Any tooth for which the part query returns a non-null result counts as
                        // having parts.
                        if (t.GetPartsOfTypes(ToothPartTypeCollection.All) != null)
                        {
                            upperHasParts = true;
                            break;
                        }
                    }
                }

                bool lowerHasParts = false;

                if (jaw.LowerTeeth.Count > 0)
                {
                    foreach (Tooth t in jaw.LowerTeeth)
                    {
                        if (t.GetPartsOfTypes(ToothPartTypeCollection.All) != null)
                        {
                            lowerHasParts = true;

                            if (allowSetAdaptRestorationsOnUpper && t.ReconstructionType != ReconstructionType.None)
                            {
                                if (!ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType))
                                {
                                    this.setAdaptRestorationsOnUpper(false, false);
                                    this.setAdaptRestorationsOnUpper(false, true);
                                }
                            }
                        }
                    }

                    // Without an antagonist, occlusal adaptation needs parts on both jaws, since
                    // each jaw serves as the other's opposing surface.
                    if (lowerHasParts && upperHasParts)
                    {
                        executable = true;
                    }
                }

                // If restorations are on only one jaw, that jaw wins over the defaults set above.
                // For example, restorations only on upper teeth give true even when lower teeth
                // carry reconstructions.
                if (!this.thereAreRestorationsOnBothJaws && allowSetAdaptRestorationsOnUpper)
                {
                    this.setAdaptRestorationsOnUpper(restorationsOnUpper, false);
                    this.setAdaptRestorationsOnUpper(restorationsOnUpper, true);
                }
            }

            return executable;
        }

        /// <summary>
        /// Public read-only form that never changes the jaw flags.
        /// </summary>
        public bool AdjustingToOcclusionsIsExecutableForTeeth(List<Tooth> teeth)
        {
            return AdjustingToOcclusionsIsExecutableForTeeth(teeth, false);
        }

        public virtual bool isAdaptRestorationsOnUpper(bool forDynamicOcclusions)
        {
            if (forDynamicOcclusions)
            {
                return this.adaptRestorationsOnUpperDynamic;
            }
            else
            {
                return this.adaptRestorationsOnUpperStatic;
            }
        }

        /// <summary>
        /// Only the flag for the requested occlusion kind is written; callers in this code always
        /// set both kinds in turn.
        /// </summary>
        public virtual void setAdaptRestorationsOnUpper(bool value, bool forDynamicOcclusions)
        {
            if (forDynamicOcclusions)
            {
                this.adaptRestorationsOnUpperDynamic = value;
            }
            else
            {
                this.adaptRestorationsOnUpperStatic = value;
            }
        }

        public virtual bool isThereAreRestorationsOnBothJaws()
        {
            return this.thereAreRestorationsOnBothJaws;
        }

        /// <summary>
        /// Merged-only mode forbids nothing. Otherwise merged parts are forbidden, except waxups.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (RestrictToMergedPartsOnly)
            {
                return ToothPartTypeCollection.None;
            }

            ToothPartTypeCollection forbiddenParts = ToothPartTypeCollection.MergedParts;
            forbiddenParts.Remove(ToothPartType.Waxup);

            return forbiddenParts;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Merged-only mode returns null, not an empty collection. Otherwise bars and
            // combinations are forbidden only when the setting says so.
            if (this.RestrictToMergedPartsOnly)
            {
                return null;
            }

            ReconstructionTypeCollection forbiddenTypes = new ReconstructionTypeCollection();

            if (Config.ApplicationSettings.AdjustingOcclusionsDoNotAllowBar)
            {
                forbiddenTypes.Join(new ReconstructionTypeCollection(ReconstructionType.Combination, ReconstructionType.Bar));
            }

            return forbiddenTypes;
        }

        private bool? m_LastActionWasApproximal = null;

        /// <summary>
        /// Null until FinishAdaptationBackup has run once. After that it tells whether the last
        /// finished adaptation was approximal.
        /// </summary>
        public bool? LastActionWasApproximal
        {
            get
            {
                return this.m_LastActionWasApproximal;
            }
        }

        /// <summary>
        /// Set by PreparareAdaptationBackup once any switch refresh is done, and cleared by
        /// FinishAdaptationBackup when it sees a switch.
        /// </summary>
        private bool m_LastActionWasApproximalRefreshDone = false;

        private int m_excludedFeatureLabels;

        public virtual int ExcludedFeatureLabels
        {
            get
            {
                return this.m_excludedFeatureLabels;
            }
            set
            {
                this.m_excludedFeatureLabels = value;
            }
        }

        public List<Tooth> NoScandataAdaptationForTheseTeeth { get => m_noScandataAdaptationForTheseTeeth; set => m_noScandataAdaptationForTheseTeeth = value; }

        private bool m_restrictToMergedPartsOnly = false;

        public bool RestrictToMergedPartsOnly
        {
            get { return this.m_restrictToMergedPartsOnly; }
            set { this.m_restrictToMergedPartsOnly = value; }
        }

        private bool m_doMillingCompensationForByteSplintInTransientArea;

        public virtual bool DoMillingCompensationForByteSplintInTransientArea
        {
            get
            {
                return this.m_doMillingCompensationForByteSplintInTransientArea;
            }
            set
            {
                this.m_doMillingCompensationForByteSplintInTransientArea = value;
            }
        }

        public bool RespectMinThicknessDuringCut { get => m_respectMinThicknessDuringCut; set => m_respectMinThicknessDuringCut = value; }
        public bool DontCutBelowBottomBoundary { get => m_dontCutBelowBottomBoundary; set => m_dontCutBelowBottomBoundary = value; }

        /// <summary>
        /// Only looks up an existing marker and never creates one, unlike
        /// calculateCenterForApproximal.
        /// </summary>
        public virtual ToothPart GetMinThicknessMarkerIfExists(Tooth t)
        {
            if (t == null)
            {
                return null;
            }

            return (t[ToothPartType.MinThicknessMarker]);
        }

        /// <summary>
        /// Three-state answer. True when the part's mesh data flag is positive. False when this
        /// processor has run on the part without setting the flag. Null when the part is null or
        /// was never processed.
        /// </summary>
        public static bool? WasAdjustingOcclusionExecutedByUser(ToothPart tp)
        {
            if (tp != null)
            {
                int? executedByUserFlag = tp.GetMeshData_Int("AdjustingOcclusionsExecutedByUser");

                if ((executedByUserFlag ?? 0) > 0)
                    return true;

                if (tp.GetProcessorsUsedCount(typeof(AdjustingOcclusionsProcessor)) > 0)
                    return false;
            }

            return null;
        }

        /// <summary>
        /// Same three-state rule, using the dynamic-occlusion mesh data flag.
        /// </summary>
        public static bool? WasAdjustingOcclusionDynamicExecutedByUser(ToothPart tp)
        {
            if (tp != null)
            {
                int? executedByUserFlag = tp.GetMeshData_Int("AdjustingOcclusionsDynamicExecutedByUser");

                if ((executedByUserFlag ?? 0) > 0)
                    return true;

                if (tp.GetProcessorsUsedCount(typeof(AdjustingOcclusionsProcessor)) > 0)
                    return false;
            }

            return null;
        }

        /// <summary>
        /// Same three-state rule, using the neighbour-adaptation mesh data flag.
        /// </summary>
        public static bool? WasAdjustingToNeighborExecutedByUser(ToothPart tp)
        {
            if (tp != null)
            {
                int? executedByUserFlag = tp.GetMeshData_Int("AdjustingNeighboringTeethExecutedByUser");

                if ((executedByUserFlag ?? 0) > 0)
                    return true;

                if (tp.GetProcessorsUsedCount(typeof(AdjustingOcclusionsProcessor)) > 0)
                    return false;
            }

            return null;
        }

        /// <summary>
        /// Picks the point used as the tooth's centre for approximal adaptation. NaN means no
        /// centre could be found: a null tooth or model, an empty mesh, a posterior anatomy-reduced
        /// tooth without a centre, or no marker or margin-like part.
        /// </summary>
        public static Vec3 calculateCenterForApproximal(Tooth t, ToothPart model)
        {
            if (t != null && model != null && model.TriangleCount != 0)
            {
                ToothPart mt;
                Vec3 center = model.GetCenter();

                // For a single-tooth part that is not a merged bridge, waxup or lingual bar, the
                // part's own centre is returned. Multi-unit implant crowns and abutments always
                // fall through to the tooth-based centre.
                if (((model.PartType != ToothPartType.ImplantCrown) && (model.PartType != ToothPartType.ImplantAbutment)) || model.Teeth.Count <= 1)
                {
                    // attempt to take the center of the whole tooth
                    if (!(model.Teeth.Count > 1 && t.Center.HasValue))
                    {
                        if (!(ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(model.PartType) || (model.PartType == ToothPartType.LingualBar) || (model.PartType == ToothPartType.LingualBarHalf) || (model.PartType == ToothPartType.LingualBarWax)))
                            return center;
                    }
                }

                // A stored tooth centre is the next choice, for example for one tooth of a
                // multi-tooth bridge.
                if (t.Center.HasValue)
                    return t.Center.Value;

                if (t.ReconstructionType == ReconstructionType.PosteriorAnatomyReduced)
                {
                    return Vec3.NaN;
                }

                // Creates the minimum-thickness marker if needed, a side effect on the tooth. Its
                // location is used first, then the margin, hole view and original margin, in that
                // order.
                MinThicknessMarkerMaker.MakeMarker(t, null);

                mt = t[ToothPartType.MinThicknessMarker];

                if (mt == null)
                {
                    mt = t[ToothPartType.Margin];

                    if (mt == null)
                    {
                        mt = t[ToothPartType.HoleView];

                        if (mt == null)
                        {
                            mt = t[ToothPartType.OriginalMargin];

                            if (mt == null)
                            {
                                return Vec3.NaN;
                            }
                        }
                    }
                }

                return mt.Location;
            }

            return Vec3.NaN;
        }

        private List<DiskCutterEditInterface> _adaptDisks = null;
        private bool _adaptDisksUpper = false;

        /// <summary>
        /// True whenever a disk list has been set, even an empty one; passing null to SetAdaptDisks
        /// turns it off.
        /// </summary>
        public virtual bool AdaptToDisks
        {
            get
            {
                return this._adaptDisks != null;
            }
        }

        public virtual void SetAdaptDisks(List<DiskCutterEditInterface> disks, bool upperJaw)
        {
            this._adaptDisks = disks;
            this._adaptDisksUpper = upperJaw;
        }

        /// <summary>
        /// True if any part except the minimum-thickness marker carries the user-executed flag for
        /// the requested occlusion kind. Parts that are unprocessed or processed without the flag
        /// do not count.
        /// </summary>
        public static bool AdaptedOcclusionForTooth(Tooth t, bool dynamicOcclusions)
        {
            if (t == null)
                return false;

            foreach (ToothPart tp in t.Parts)
            {
                if (tp.PartType != ToothPartType.MinThicknessMarker)
                {
                    bool? adj = null;

                    if (dynamicOcclusions)
                    {
                        adj = WasAdjustingOcclusionDynamicExecutedByUser(tp);
                    }
                    else
                    {
                        adj = WasAdjustingOcclusionExecutedByUser(tp);
                    }

                    if (adj == true)
                        return true;
                }
            }

            return false;
        }

        public virtual AsyncOperationWatchDog WatchDog { get => m_watchDog; set => m_watchDog = value; }

        /// <summary>
        /// Per-restoration state for the shape-collider steps. ShapeColliderWasViolatedBefore
        /// starts null, so "not recorded" stays distinct from false.
        /// </summary>
        protected class RestorationPartInfo
        {
            public Tooth FirstTooth = null;
            public ToothPart RestorationPart = null;
            public ToothPart ShapeCollider = null;
            public bool? ShapeColliderWasViolatedBefore = null;
            public ViewerObjectChangeNumbers ViewerObjectChangeNumbersBeforeStart = null;
        }

        /// <summary>
        /// Passes false as the second argument of the full Execute overload.
        /// </summary>
        void Execute(bool dynamicOcclusions)
        {
            Execute(dynamicOcclusions, false);
        }

        /// <summary>
        /// Runs after an adaptation. For parts without a backup it updates minimum-thickness
        /// markers, and it returns at once if every part already has one. Otherwise it refreshes
        /// parts if the approximal/occlusal kind switched, stores backups, records the kind, raises
        /// mesh-changed events, and forces one viewer draw.
        /// </summary>
        protected virtual void FinishAdaptationBackup(bool wasApproximal)
        {
            List<ToothPart> ve = new List<ToothPart>();
            List<Tooth> applicableTeeth = new List<Tooth>();
            bool anyPartWithoutBackup = false;

            foreach (Tooth t in ApplicableTeeth)
            {
                ToothPart tp = this.GetPartToModify(t);

                if (tp != null)
                {
                    // A negative backup ID means the part has no stored backup yet; only such
                    // parts have their markers updated.
                    if (tp.Backup_FindBackupID() < 0)
                    {
                        anyPartWithoutBackup = true;

                        // Prosthetic teeth are still counted as lacking a backup, but they get no
                        // marker work.
                        if (tp.PartType != ToothPartType.ProstheticTooth)
                        {
                            // In old-style mode each part's thickness is enforced right away, one
                            // at a time. A user break propagates unchanged, and any other failure
                            // is rethrown with the tooth number added.
                            if (Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessOldStyle && tp.PartType != ToothPartType.MinThicknessMarker)
                            {
                                try
                                {
                                    ToothPart mp = MinThicknessMarkerMaker.GetMarker(t, null, null);

                                    if (mp != null)
                                    {
                                        if (Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                                        {
                                            mp.Viewer.EnforceDrawNow();
                                        }

                                        MinThicknessMarkerMaker.AssureThickness(tp, mp, null, null);

                                        if (Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                                        {
                                            mp.Viewer.EnforceDrawNow();
                                        }
                                    }
                                }
                                catch (UserBreakException ube)
                                {
                                    throw (ube);
                                }
                                catch (Exception e)
                                {
                                    string a = tp.ToothNumberString;
                                    throw new Exception("AdjustingOcclusionsOrApproximal-AssureThickness failed for part: " + a, e);
                                }
                            }
                            else
                            {
                                // In the normal mode parts are gathered without duplicates, so the
                                // marker work below can run on all teeth together in several
                                // threads.
                                if (!ve.Contains(tp) && tp.PartType != ToothPartType.MinThicknessMarker)
                                {
                                    ve.Add(tp);
                                }

                                applicableTeeth.Add(t);
                            }
                        }
                    }
                }
            }

            // When every part already has a backup, nothing else here runs: no refresh, no backup
            // store, no events.
            if (!anyPartWithoutBackup)
            {
                return;
            }

            if (ve.Count > 0)
            {
                if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                {
                    ve[0].Viewer.EnforceDrawNow();
                }

                // Markers for all gathered teeth are prepared first, so the thickness step or
                // visibility step below finds them.
                MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(applicableTeeth, this.ProcessorException, this.WatchDog);

                if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                {
                    ve[0].Viewer.EnforceDrawNow();
                }

                // Either thickness is enforced now for all gathered parts, or the markers are only
                // made visible and each part is flagged so that a minimum-thickness update is
                // still needed.
                if (Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThickness)
                {
                    MinThicknessMarkerMaker.AssureThicknessForThesePartsUsingGetMarkerForEachToothWithMultiThreading(ve, this.WatchDog, true);

                    if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                    {
                        ve[0].Viewer.EnforceDrawNow();
                    }
                }
                else
                {
                    foreach (ToothPart p in ve)
                    {
                        foreach (Tooth zzl in p.Teeth)
                        {
                            ToothPart mtpf = MinThicknessMarkerMaker.GetMarker(zzl, null, this.WatchDog);

                            if (mtpf != null)
                            {
                                mtpf.Visible = true;
                                p.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", 1);
                            }
                        }
                    }

                    if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                    {
                        ve[0].Viewer.EnforceDrawNow();
                    }
                }
            }

            bool enforceDrawViewer = false;
            Scene relatedViewerToBeEnforced = null;

            foreach (Tooth t in this.ApplicableTeeth)
            {
                ToothPart tp = this.GetPartToModify(t);

                if (tp != null)
                {
                    // Checked before the backups are stored below. Only parts that had no backup
                    // then get their render effect reapplied and trigger the forced draw.
                    if (tp.Backup_FindBackupID() < 0)
                    {
                        tp.ReapplyRenderEffectOnNextDraw();

                        enforceDrawViewer = true;
                        relatedViewerToBeEnforced = tp.Scene;
                    }
                }
            }

            // Runs only if the kind of adaptation switched since the last finish. Parts with
            // backups are refreshed, and the refresh-done flag is cleared so the next prepare can
            // refresh again.
            if (this.m_LastActionWasApproximal != null && this.m_LastActionWasApproximal != wasApproximal)
            {
                foreach (Tooth t in this.ApplicableTeeth)
                {
                    ToothPart tp = this.GetPartToModify(t);

                    if (tp != null)
                    {
                        if (tp.Backup_FindBackupID() >= 0)
                        {
                            tp.Refresh(true, false, false, false, false);
                        }
                    }
                }

                this.m_LastActionWasApproximalRefreshDone = false;
            }

            // Backups are stored before the kind is recorded and before the events are raised.
            ToothPart.Backup_StoreData_And_Synchronize(this.GetAllPartsToModify(true));

            this.m_LastActionWasApproximal = wasApproximal;

            foreach (Tooth t in this.ApplicableTeeth)
            {
                ToothPart tp = this.GetPartToModify(t);

                if (tp != null)
                {
                    EnqueueToothPartMeshModifiedEvent(tp, new OnToothPartChangedEventArgs());
                }
            }

            if (enforceDrawViewer)
            {
                // The forced draw uses the scene of the last part found without a backup and shows
                // a busy cursor while it runs.
                using (new HourGlassHolder())
                {
                    relatedViewerToBeEnforced.EnforceDrawNow();
                }
            }
        }

        /// <summary>
        /// Called before an adaptation. If the kind switched and no refresh has been done yet,
        /// parts with backups are refreshed, the refresh is marked done, and backups are stored.
        /// Example: last finish was occlusal, now approximal; prepare refreshes and sets done, then
        /// finish sees the switch, refreshes again, clears done and records approximal.
        /// </summary>
        protected virtual void PreparareAdaptationBackup(bool wasApproximal)
        {
            foreach (Tooth t in this.ApplicableTeeth)
            {
                ToothPart tp = this.GetPartToModify(t);

                if (tp != null)
                {
                    if (this.m_LastActionWasApproximal != null && this.m_LastActionWasApproximal != wasApproximal && !m_LastActionWasApproximalRefreshDone)
                    {
                        if (tp.Backup_FindBackupID() >= 0)
                        {
                            tp.Refresh(true, false, false, false, false);
                        }
                    }
                }
            }

            if (this.m_LastActionWasApproximal != null && this.m_LastActionWasApproximal != wasApproximal)
                this.m_LastActionWasApproximalRefreshDone = true;

            ToothPart.Backup_StoreData_And_Synchronize(this.GetAllPartsToModify(true));
        }

        /// <summary>
        /// Adapts the part to the approximal markers with a null distance argument and both flags
        /// false.
        /// </summary>
        private void AdaptToothPartToApproximalMinThicknessMarkersSimpleWithoutAnyDistance(ToothPart tp)
        {
            this.AdaptToothPartToApproximalMinThicknessMarkers(tp, null, false, false);
        }

        /// <summary>
        /// The three wrappers fix the two flags of the shared shape-collider routine: (true, true),
        /// (true, false) and (false, false). Only this one passes true as the second flag.
        /// </summary>
        private static RetVal ShapeCollider_RunSimulateValidShapeColliderForRestorationPartInfo(RestorationPartInfo ri)
        {
            return ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(ri, true, true);
        }

        private static RetVal ShapeCollider_RunApplyShapeColliderForRestorationPartInfoEverywhere(RestorationPartInfo ri)
        {
            return ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(ri, true, false);
        }

        private static RetVal ShapeCollider_RunApplyShapeColliderForRestorationPartInfoLocally(RestorationPartInfo ri)
        {
            return ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(ri, false, false);
        }

        /// <summary>
        /// Both paths release native memory. The explicit path goes through DisposeManaged, which
        /// itself calls DisposeNative. Finally makes sure the base class is disposed even if the
        /// release throws.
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
