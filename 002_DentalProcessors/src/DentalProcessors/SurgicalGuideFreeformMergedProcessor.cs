/*
 * Runs the freeform editing step for merged surgical guide parts on the current jaw: it decides
 * which teeth qualify, backs up and restores the jaw's surgical guide flags across prepare and
 * undo, and keeps the intersection state of stacked guide layers current after each freeform
 * deformation or undo/redo. PrepareAction snapshots the jaw flags once, discards any earlier
 * thickness and intersection visualizations with their temporary meshes, and then rebuilds them.
 * FinalizeAction and Dispose release the same visualization objects. Whether overlapping stacked
 * guides are cut, and which cut target applies, is resolved through a fallback chain: a value set
 * on this processor, then the jaw's freeforming choice, then its merging choice, then the
 * application default.
 */
using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using static DentalData.SurgicalGuideData;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
    public partial class SurgicalGuideFreeformMergedProcessor : SurgicalGuideFreeformProcessorBase
    {
        /// <summary>
        /// These three nullable flags hold copies of the jaw's "user proceeds" flags taken by
        /// CreateBackupInformation. They stay null until that backup runs, and
        /// RestoreBackupInformation writes them back through GetValueOrDefault, so a flag that was
        /// never captured is restored as false.
        /// </summary>
        private bool? m_hasCollissionWithInvasivPartsButUserProceeds;
        private bool? m_hasIntersectionsWithBottomAfterFreeformingButUserProceeds;
        private bool? m_hasIntersectionsWithClearanceObjectsButUserProceeds;

        /// <summary>
        /// The merged guide layer currently selected for display; assigning it rebuilds the
        /// intersection visualization whenever that visualization is enabled.
        /// </summary>
        private SurgicalGuideLayerInformation _selectedMergedGuideLayer;
        /// <summary>
        /// Temporary bottom meshes for the thickness visualization, keyed by guide layer.
        /// HasSurgicalGuideLayerThicknessInformation checks these keys;
        /// DisposeFreeformThicknessVisualizationsAndHelpers disposes the meshes and clears the
        /// dictionary.
        /// </summary>
        private readonly Dictionary<SurgicalGuideLayerInformation, ViewerObject> m_TempBottomMeshesForThicknessVisualization;
        /// <summary>
        /// Temporary rigid meshes for the intersection visualization; they are disposed and the
        /// list cleared in DisposeFreeformIntersectionVisualizationsAndHelpers.
        /// </summary>
        private readonly List<ViewerObject> m_TempRigidMeshesForIntersectionVisualization;

        /// <summary>
        /// Null whenever no thickness visualization exists; the related properties then read as
        /// false or 0 and ignore writes.
        /// </summary>
        private FreeformDistanceVisualizationTexture m_FreeformThicknessVisualization;
        private FreeformIntersectionVisualizationTexture m_FreeformIntersectionVisualization;

        /// <summary>
        /// Null means no explicit choice has been made on this processor, so the getter of
        /// CutIntersectingAreasBetweenStackedGuidesRequested falls back to the jaw data and the
        /// settings.
        /// </summary>
        private bool? _cutIntersectingAreasBetweenStackedGuidesRequested;
        /// <summary>
        /// The jaw's freeforming cut choice as captured at backup time. It may be null, and
        /// RestoreBackupInformation writes it back even when it is null.
        /// </summary>
        private bool? _cutIntersectingAreasBetweenStackedGuidesRequestedBackup;
        /// <summary>
        /// An explicitly chosen cut target; null defers to the jaw data and the settings default.
        /// </summary>
        private CutTargetTypeForStackableGuideIntersections _cutTargetForStackableGuideIntersections;

        /// <summary>
        /// Once this is true, CreateBackupInformation takes no further snapshots, so later
        /// PrepareAction calls keep the first one.
        /// </summary>
        private bool _isBackupCreated;

        /// <summary>
        /// If the body throws, base.Dispose(true) runs before the exception is rethrown, so the
        /// base part of a partly built processor is released.
        /// </summary>
        public SurgicalGuideFreeformMergedProcessor() : base()
        {
            _selectedMergedGuideLayer = null;
            m_TempBottomMeshesForThicknessVisualization = new Dictionary<SurgicalGuideLayerInformation, ViewerObject>();
            m_TempRigidMeshesForIntersectionVisualization = new List<ViewerObject>();

            _cutIntersectingAreasBetweenStackedGuidesRequested = null;
            _cutIntersectingAreasBetweenStackedGuidesRequestedBackup = null;
            _cutTargetForStackableGuideIntersections = null;

            _isBackupCreated = false;

            try
            {
                m_DebugFileName = "SurgicalGuideFreeformMergedProcessor_";
                m_FreeformThicknessVisualization = null;
                m_FreeformIntersectionVisualization = null;
            }
            catch { base.Dispose(true); throw; }
        }

        /// <summary>
        /// The getter uses the first value found: the explicit field, then the jaw's freeforming
        /// choice, then its merging choice. Failing those, it returns true only when the jaw has a
        /// stacked layer and the application default is on. For example, with no explicit value, a
        /// null freeforming choice and a merging choice of true, it returns true. Without a jaw or
        /// guide data it returns false.
        /// </summary>
        public bool CutIntersectingAreasBetweenStackedGuidesRequested
        {
            get
            {
                bool cutIntersectingAreasBetweenStackedGuidesRequested = false;
                if (_cutIntersectingAreasBetweenStackedGuidesRequested.HasValue)
                {
                    cutIntersectingAreasBetweenStackedGuidesRequested = _cutIntersectingAreasBetweenStackedGuidesRequested.Value;
                }
                else if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
                {
                    if (GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringFreeForming.HasValue)
                    {
                        cutIntersectingAreasBetweenStackedGuidesRequested = GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringFreeForming.Value;
                    }
                    else if (GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringMerging.HasValue)
                    {
                        cutIntersectingAreasBetweenStackedGuidesRequested = GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringMerging.Value;
                    }
                    else
                    {
                        cutIntersectingAreasBetweenStackedGuidesRequested = (GetJaw().SurgicalGuideData.HasAnyStackedLayer && ApplicationSettingsProviderImplantPlanning.Instance.CutIntersectingAreasBetweenStackedGuidesByDefault);
                    }
                }

                // GC.KeepAlive keeps this instance reachable up to this point; the same call
                // recurs throughout the class.
                GC.KeepAlive(this);
                return cutIntersectingAreasBetweenStackedGuidesRequested;
            }
            set
            {
                _cutIntersectingAreasBetweenStackedGuidesRequested = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns null whenever cutting is not requested, so an explicitly set target is ignored
        /// in that case. Otherwise the order is the explicit target, the jaw's freeforming target,
        /// then its merging target. Last, it takes the first entry in the jaw's list of cut targets
        /// whose TargetType, as an int, equals the settings default, and only if that default is a
        /// defined CutTargetsForStackableGuideIntersections value. If the default is 1 and the
        /// entries' types are 0 and 1, the second entry is returned. With no match, or no jaw, the
        /// result is null.
        /// </summary>
        public CutTargetTypeForStackableGuideIntersections CutTargetForStackableGuideIntersections
        {
            get
            {
                if (CutIntersectingAreasBetweenStackedGuidesRequested == false)
                    return null;

                if (_cutTargetForStackableGuideIntersections != null)
                    return _cutTargetForStackableGuideIntersections;

                if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
                {
                    if (GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringFreeforming != null)
                    {
                        return GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringFreeforming;
                    }
                    else if (GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringMerging != null)
                    {
                        return GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringMerging;
                    }
                    else
                    {
                        var defaultFromSettings = ApplicationSettingsProviderImplantPlanning.Instance.CutTargetForStackableGuideIntersectionsByDefault;
                        var arrayOfCutTargets = GetJaw().SurgicalGuideData.CutTargetTypesForStackableGuideIntersections;
                        for (int i = 0; i < arrayOfCutTargets.Length; i++)
                        {
                            var cutTarget = arrayOfCutTargets[i];
                            if ((Enum.IsDefined(typeof(CutTargetsForStackableGuideIntersections), defaultFromSettings)) && ((int)cutTarget.TargetType == defaultFromSettings))
                            {
                                GC.KeepAlive(this);
                                return cutTarget;
                            }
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
        /// This processor is offered in surgical guide standalone mode as well.
        /// </summary>
        public override bool IsAvailableInSurgicalGuideStandaloneMode => true;

        #region Thickness Visualization

        /// <summary>
        /// Reads false when no thickness texture exists. The setter only acts on an existing
        /// texture and is otherwise ignored.
        /// </summary>
        public bool EnableThicknessVisualization
        {
            get
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    bool returnValue = m_FreeformThicknessVisualization.EnableVisualization;
                    GC.KeepAlive(this);
                    return returnValue;
                }
                else
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }
            set
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    if (ThicknessVisualizationMin != m_FreeformThicknessVisualization.Min)
                        m_FreeformThicknessVisualization.Min = ThicknessVisualizationMin;
                    if (ThicknessVisualizationMax != m_FreeformThicknessVisualization.Max)
                        m_FreeformThicknessVisualization.Max = ThicknessVisualizationMax;

                    //enabling visualization with last valid min max values for this layer
                    m_FreeformThicknessVisualization.EnableVisualization = value;
                }
                GC.KeepAlive(this);
            }
        }


        /// <summary>
        /// The setter stores the value, but it calls Update only when the value differs from the
        /// texture's current Min. Writing 0.5 over 0.5 causes no redraw, while writing 0.7 over 0.5
        /// stores the value and redraws. Without a texture the getter returns 0 and writes are
        /// dropped.
        /// </summary>
        public double ThicknessVisualizationMin
        {
            get
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    double returnValue = m_FreeformThicknessVisualization.Min;
                    GC.KeepAlive(this);
                    return returnValue;
                }
                else
                {
                    GC.KeepAlive(this);
                    return 0;
                }
            }
            set
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    bool bupdateFreeformDistanceVisualizationTexture;
                    if (m_FreeformThicknessVisualization.Min != value)
                        bupdateFreeformDistanceVisualizationTexture = true;
                    else
                        bupdateFreeformDistanceVisualizationTexture = false;

                    m_FreeformThicknessVisualization.Min = value;

                    if (bupdateFreeformDistanceVisualizationTexture)
                        m_FreeformThicknessVisualization.Update();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Behaves like ThicknessVisualizationMin, applied to the texture's Max.
        /// </summary>
        public double ThicknessVisualizationMax
        {
            get
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    double returnValue = m_FreeformThicknessVisualization.Max;
                    GC.KeepAlive(this);
                    return returnValue;
                }
                else
                {
                    GC.KeepAlive(this);
                    return 0;
                }
            }
            set
            {
                if (m_FreeformThicknessVisualization != null)
                {
                    bool bupdateFreeformDistanceVisualizationTexture;
                    if (m_FreeformThicknessVisualization.Max != value)
                        bupdateFreeformDistanceVisualizationTexture = true;
                    else
                        bupdateFreeformDistanceVisualizationTexture = false;

                    m_FreeformThicknessVisualization.Max = value;

                    if (bupdateFreeformDistanceVisualizationTexture)
                        m_FreeformThicknessVisualization.Update();
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Lower bound for the thickness range: the highest SurgicalGuideMergedMinimumThickness
        /// minimum across ApplicableTeeth, so the bound is valid for every applicable tooth.
        /// </summary>
        public double ThicknessVisualizationAbsMin
        {
            get 
            {
                {
                    double returnValue = IProcessor.GetHighestParameterMinimumForTeeth(ApplicableTeeth, ConstructionParam.SurgicalGuideMergedMinimumThickness);
                    GC.KeepAlive(this);
                    return returnValue;
                }
            }
        }
        /// <summary>
        /// Upper bound for the thickness range: the lowest SurgicalGuideMergedThickness maximum
        /// across ApplicableTeeth.
        /// </summary>
        public double ThicknessVisualizationAbsMax
        {
            get
            {                
                double returnValue = IProcessor.GetLowestParameterMaximumForTeeth(ApplicableTeeth, ConstructionParam.SurgicalGuideMergedThickness);
                GC.KeepAlive(this);
                return returnValue;
            }
        }

        #endregion

        #region Intersection Visualization

        /// <summary>
        /// Reads false when no intersection texture exists. Setting true always calls
        /// PrepareIntersectionVisualizationOfStackedGuides, even when no texture exists yet to
        /// receive the flag; setting false only switches off an existing texture.
        /// </summary>
        public bool EnableIntersectionVisualization
        {
            get 
            {
                if (m_FreeformIntersectionVisualization != null)
                {
                    bool returnValue = m_FreeformIntersectionVisualization.EnableVisualization;
                    GC.KeepAlive(this);
                    return returnValue;
                }
                else
                {
                    GC.KeepAlive(this);
                    return false;
                }
            }
            set 
            {
                if (m_FreeformIntersectionVisualization != null)
                {
                    m_FreeformIntersectionVisualization.EnableVisualization = value;
                }

                if (value)
                {
                    PrepareIntersectionVisualizationOfStackedGuides();
                }
            }
        }

        /// <summary>
        /// The setter rebuilds the visualization only while EnableIntersectionVisualization reads
        /// true, which requires an existing, enabled intersection texture.
        /// </summary>
        public SurgicalGuideLayerInformation SelectedMergedGuideLayer
        {
            get 
            {
                return _selectedMergedGuideLayer;
            }
            set 
            {
                _selectedMergedGuideLayer = value;

                if (EnableIntersectionVisualization)
                {
                    PrepareIntersectionVisualizationOfStackedGuides();
                }
            }
        }

        #endregion

        #region Proccessor methods

        /// <summary>
        /// Does nothing but the keep-alive unless the jaw has both implant planning and surgical
        /// guide data. The backup is taken right after base preparation. Old visualizations and
        /// temporary meshes are discarded before the thickness and intersection visualizations are
        /// rebuilt, so the rebuild starts from an empty state. The maximum intersection distance to
        /// the pillar clearance areas is updated last.
        /// </summary>
        public override void PrepareAction()
        {
            if ((GetJaw() != null) && (GetJaw().ImplantPlanningData != null) && GetJaw().SurgicalGuideData != null)
            {
                base.PrepareAction();

                CreateBackupInformation();

                DisposeFreeformVisualizationsAndHelpers();

                PrepareThicknessVisualization();

                PrepareIntersectionVisualizationOfStackedGuides();

                UpdateMaxIntersectionDistanceBetweenMergedGuidesAndPillarClearanceAreas();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Restores the backed-up jaw flags first and then recomputes the stacked layer
        /// intersection states from the restored data, before base.UndoAction runs. Without a jaw
        /// or guide data, the base undo is skipped as well.
        /// </summary>
        public override void UndoAction()
        {
            if ((GetJaw() != null) && (GetJaw().SurgicalGuideData != null))
            {
                RestoreBackupInformation();

                UpdateIntersectionStateOfAllStackedGuideLayers();

                base.UndoAction();
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// After base finalization, every merged guide part is marked as processed by this
        /// processor type. GetApplicableTeeth later reads that mark to give those teeth priority 0.
        /// The visualizations are then released.
        /// </summary>
        public override void FinalizeAction()
        {
            if (GetJaw() != null)
            {
                base.FinalizeAction();

                foreach (var toothPart in GetJaw().AllPartsOfType(ToothPartTypeCollection.SurgicalGuideMergedParts))
                    toothPart.SetProcessorsUsed(GetType());
                
                DisposeFreeformVisualizationsAndHelpers();
            }
        }

        /// <summary>
        /// Filters only in implant planning mode, and only when the base list is non-empty and the
        /// jaw of its first tooth has implant planning data; the license, registration and
        /// force-disabled checks all use that first jaw. The license check state works as follows:
        /// 0 triggers a dongle check and sets 1, a failure leaves it at 1 with a message and an
        /// empty result, and a success sets 2. State 1 returns an empty list without a message;
        /// state 2 continues. Each tooth that has a merged guide root part is kept.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var parentList = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (ApplicationSettings.ImplantPlanningMode && (parentList.Count > 0) && (parentList[0].Jaw != null) && (parentList[0].Jaw.ImplantPlanningData != null))
            {
                if (Module1.SurgicalGuideLicenseCheckState == 0)
                {
                    Module1.SurgicalGuideLicenseCheckState = 1;
                    if (!Module1.DongleActivatorCheckSyncT(34, 0))
                    {
                        Module1.ShowMissingLicenseMessage();
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }

                    Module1.SurgicalGuideLicenseCheckState = 2;
                }
                else if (Module1.SurgicalGuideLicenseCheckState == 1)
                {
                    return new List<Tooth>();
                }

                if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                if (parentList[0].Jaw.ImplantPlanningData.HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow == false)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                
                List<Tooth> returnList = new List<Tooth>();
                    
                foreach (Tooth t in parentList)
                {
                    ToothPart tp = t[ToothPartType.SurgicalGuideMergedGuideRoot];
                    if (tp != null)
                    {
                        returnList.Add(t);
                        if (tp.GetProcessorsUsed(typeof(SurgicalGuideFreeformMergedProcessor)))
                        {
                            // Teeth whose root part was already processed by this processor lower
                            // priority to 0; this applies to any such tooth in the list, so one
                            // match is enough.
                            priority = 0; //topmost blue
                        }
                    }
                }

                GC.KeepAlive(this);
                return returnList;
            }

                
            GC.KeepAlive(this);
            return new List<Tooth>();
        }


        /// <summary>
        /// Never returns true: null leaves the decision open when the base does not reject the
        /// tooth and the jaw's guide design information accepts it; otherwise the result is false.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? returnValue;
            bool? parentRetVal = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if ((parentRetVal != false) &&
                (t.Jaw != null && t.Jaw.ImplantPlanningData != null && t.Jaw.SurgicalGuideData != null && t.Jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsApplicableTooth(t)))
            {
                returnValue = null;
            }
            else
            {
                returnValue = false;
            }

            GC.KeepAlive(this);
            return returnValue;
        }

        /// <summary>
        /// Adds ImplantAbutmentBottom to the merged guide parts, so the input set is larger than
        /// the set of modified parts.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection inputParts = ToothPartTypeCollection.SurgicalGuideMergedParts;
            inputParts.Add(ToothPartType.ImplantAbutmentBottom); //we need this to have a correct angle

            GC.KeepAlive(this);
            return inputParts;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            ToothPartTypeCollection requiredParts = ToothPartTypeCollection.SurgicalGuideFreeformMergedProcessorRequiredToothParts;

            GC.KeepAlive(this);
            return requiredParts;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection modifiedParts = ToothPartTypeCollection.SurgicalGuideMergedParts;

            GC.KeepAlive(this);
            return modifiedParts;
        }

        /// <summary>
        /// These two part types also decide which parts GetPillarClearancePartsForGuideLayer
        /// collects.
        /// </summary>
        public override ToothPartTypeCollection GetClearanceObjects()
        {
            ToothPartTypeCollection clearanceObjects = new ToothPartTypeCollection(ToothPartType.ImplantAbutmentBottom, ToothPartType.ImplantPillarClearance);

            GC.KeepAlive(this);
            return clearanceObjects;
        }

        /// <summary>
        /// The deformed viewer object is treated as a ToothPart, and the guide layer whose merged
        /// guide it is gets its intersection state recomputed. The vertex pointers and their count
        /// are not read here. Objects that belong to no layer are ignored.
        /// </summary>
        public unsafe override void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
        {
            if ((GetJaw() != null) && (GetJaw().SurgicalGuideData != null) && (viewerObject != null))
            {
                var layerOfWhichMergedGuideMightHaveBeenFreeformed = GetJaw().SurgicalGuideData.GetSurgicalGuideLayerByItsMergedGuideIfExisting((ToothPart)viewerObject);
                if (layerOfWhichMergedGuideMightHaveBeenFreeformed != null)
                {
                    UpdateIntersectionStateOfStackedGuideLayer(layerOfWhichMergedGuideMightHaveBeenFreeformed);
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Runs only while a merged guide layer is selected. With intersection visualization on, a
        /// full rebuild covers the state update; otherwise only the intersection states of the
        /// stacked layers are recomputed.
        /// </summary>
        public override void OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender, bool undo_otherwise_redo)
        {
            if ((GetJaw() != null) && (GetJaw().SurgicalGuideData != null) && (_selectedMergedGuideLayer != null))
            {
                if (EnableIntersectionVisualization)
                {
                    PrepareIntersectionVisualizationOfStackedGuides(); //removes all temps and updates visualization object vertices based on new data

                }
                else
                {
                    UpdateIntersectionStateOfAllStackedGuideLayers();
                }
            }
        }

        #endregion

        /// <summary>
        /// The collision result is read as a flat list of pairs at indices i and i+1. For a
        /// fixation layer, a pair counts only when one part is a pillar and the other is that
        /// layer's merged guide. For any other layer, the pair counts when either part is the
        /// layer's merged guide. A pair is added once for each layer it matches, so the same pair
        /// can appear more than once. An implant touching a fixation layer's merged guide is
        /// therefore not reported for that layer.
        /// </summary>
        public override List<ToothPart> CollidingToothPartsWithInvasiveParts()
        {
            List<ToothPart> returnList = new();

            var collidingParts = ImplantPlanningUtilities.CheckToothPartsForCollisionsWithOtherToothParts(
                new ToothPartTypeCollection(ToothPartType.Implant, ToothPartType.ImplantPillar),
                ToothPartTypeCollection.SurgicalGuideMergedParts,
                GetJaw());


            List<ToothPart> checkedParts = new();
            for (int i = 0; i < collidingParts.Count; i += 2)
            {
                ToothPart tp1 = collidingParts[i];
                ToothPart tp2 = collidingParts[i + 1];

                if (!checkedParts.Contains(tp1) || !checkedParts.Contains(tp2))
                {
                    foreach (var guideLayer in GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
                    {
                        if (((guideLayer.IsFixationGuideLayer && (tp1.PartType == ToothPartType.ImplantPillar && object.ReferenceEquals(guideLayer.MergedSurgicalGuide, tp2) ||
                                                               tp2.PartType == ToothPartType.ImplantPillar && object.ReferenceEquals(guideLayer.MergedSurgicalGuide, tp1))))
                            || ((!guideLayer.IsFixationGuideLayer && (object.ReferenceEquals(guideLayer.MergedSurgicalGuide, tp1) || object.ReferenceEquals(guideLayer.MergedSurgicalGuide, tp2)))))                        
                        {
                            returnList.Add(tp1);
                            returnList.Add(tp2);
                        }
                    }
                }
            }

            GC.KeepAlive(this);
            return returnList;
        }

        /// <summary>
        /// Stops at the first merged guide that intersects a clearance part. The result is false
        /// when no part intersects or when there are no parts to modify.
        /// </summary>
        public bool HasIntersectionWithClearance()
        {
            foreach (var mergedGuide in GetAllPartsToModify(false))
            {
                bool hasIntersectionWithClearance = IsIntersectionBetweenClearanceAndMergedGuide(mergedGuide);
                if (hasIntersectionWithClearance)
                {
                    GC.KeepAlive(this);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refreshes at most one visualization; an enabled thickness visualization takes precedence
        /// over the intersection one.
        /// </summary>
        public void UpdateVisualizationMode()
        {
            if (m_FreeformThicknessVisualization != null && m_FreeformThicknessVisualization.EnableVisualization)
            {
                m_FreeformThicknessVisualization.Update();
            }
            else if (m_FreeformIntersectionVisualization != null && m_FreeformIntersectionVisualization.EnableVisualization)
            {
                m_FreeformIntersectionVisualization.Update();
            }

            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns false for a null layer or when no temporary bottom meshes exist; otherwise it
        /// reports whether this layer has one.
        /// </summary>
        public bool HasSurgicalGuideLayerThicknessInformation(SurgicalGuideLayerInformation sgli)
        {
            if ((sgli != null) && (m_TempBottomMeshesForThicknessVisualization.Count > 0))
            {
                bool returnValue = m_TempBottomMeshesForThicknessVisualization.ContainsKey(sgli);
                GC.KeepAlive(this);
                return returnValue;
            }

            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Only base layers are passed on, and nothing happens when the jaw has no stacked layer.
        /// </summary>
        public void UpdateIntersectionStateOfAllStackedGuideLayers()
        {
            if ((GetJaw() != null) && (GetJaw().SurgicalGuideData != null) && GetJaw().SurgicalGuideData.HasAnyStackedLayer)
            {
                foreach (var layer in GetJaw().SurgicalGuideData.AllSurgicalGuideLayers)
                {
                    if (layer.IsBaseLayer)
                    {
                        UpdateIntersectionStateOfStackedGuideLayer(layer);
                    }
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        protected void DisposeFreeformVisualizationsAndHelpers()
        {
            DisposeFreeformThicknessVisualizationsAndHelpers();
            DisposeFreeformIntersectionVisualizationsAndHelpers();
        }

        /// <summary>
        /// Returns null, not an empty list, when there is no jaw, layer or merged guide, or when
        /// the layer has no pillar parts. A clearance part of the layer's jaw side is collected
        /// when its parent object's children include any part contained in the layer. The break
        /// stops a part from being added once per matching contained part.
        /// </summary>
        List<ToothPart> GetPillarClearancePartsForGuideLayer(SurgicalGuideLayerInformation layer)
        {
            if ((GetJaw() != null) && (layer != null) && (layer.MergedSurgicalGuide != null) && layer.HasPillarParts())
            {
                List<ToothPart> returnList = new List<ToothPart>();

                foreach (var clearancePart in GetJaw().AllPartsOfTypes(GetClearanceObjects(), layer.JawType == JawType.Mandible))
                {
                    var parent = clearancePart.ChildObjectParent;
                    foreach (var refPart in layer.GetContainedParts())
                    {
                        if (parent != null)
                        {
                            if (parent.ChildObjects.Contains(refPart))
                            {
                                returnList.Add(clearancePart);
                                break;
                            }
                        }
                    }
                }

                GC.KeepAlive(this);
                return returnList;
            }
            else
            {
                GC.KeepAlive(this);
                return null;
            }
        }

        /// <summary>
        /// The texture is switched off before it is disposed and the field set to null. Each
        /// temporary bottom mesh is then disposed and the dictionary cleared, so a second call
        /// finds nothing left and does nothing.
        /// </summary>
        private void DisposeFreeformThicknessVisualizationsAndHelpers()
        {

            if (m_FreeformThicknessVisualization != null)
            {
                m_FreeformThicknessVisualization.EnableVisualization = false;
                if (m_FreeformThicknessVisualization != null)
                    m_FreeformThicknessVisualization.Dispose();
                m_FreeformThicknessVisualization = null;
            }


            if (m_TempBottomMeshesForThicknessVisualization.Count > 0)
            {
                foreach (var entry in m_TempBottomMeshesForThicknessVisualization)
                {
                    ViewerObject tempBottomMesh = entry.Value;
                    if (tempBottomMesh != null)
                        tempBottomMesh.Dispose();
                }

                m_TempBottomMeshesForThicknessVisualization.Clear();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Mirrors the thickness cleanup for the intersection texture and its temporary rigid
        /// meshes.
        /// </summary>
        private void DisposeFreeformIntersectionVisualizationsAndHelpers()
        {
            if (m_FreeformIntersectionVisualization != null)
            {
                m_FreeformIntersectionVisualization.EnableVisualization = false;
                if (m_FreeformIntersectionVisualization != null)
                    m_FreeformIntersectionVisualization.Dispose();
                m_FreeformIntersectionVisualization = null;
            }


            if (m_TempRigidMeshesForIntersectionVisualization.Count > 0)
            {
                foreach (var tempRigidMesh in m_TempRigidMeshesForIntersectionVisualization)
                {
                    if (tempRigidMesh != null)
                        tempRigidMesh.Dispose();
                }

                m_TempRigidMeshesForIntersectionVisualization.Clear();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Takes a snapshot of the three "user proceeds" flags and the freeforming cut choice. It
        /// runs only once, because _isBackupCreated blocks any later snapshot.
        /// </summary>
        private void CreateBackupInformation()
        {
            if(GetJaw()!=null && GetJaw().SurgicalGuideData!=null && _isBackupCreated==false)
            {
                m_hasCollissionWithInvasivPartsButUserProceeds = GetJaw().SurgicalGuideData.HasCollissionWithInvasivPartsButUserProceeds;
                m_hasIntersectionsWithBottomAfterFreeformingButUserProceeds = GetJaw().SurgicalGuideData.HasIntersectionsWithBottomAfterFreeformingButUserProceeds;
                m_hasIntersectionsWithClearanceObjectsButUserProceeds = GetJaw().SurgicalGuideData.HasIntersectionsWithClearanceObjectsButUserProceeds;                

                _cutIntersectingAreasBetweenStackedGuidesRequestedBackup = GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringFreeForming; 

                _isBackupCreated = true;
            }                        
        }

        /// <summary>
        /// Has an effect only after a backup exists. It writes the snapshot back to the jaw, and a
        /// null cut choice in the backup also clears the stored freeforming cut target.
        /// </summary>
        private void RestoreBackupInformation()
        {
            if (GetJaw() != null && GetJaw().SurgicalGuideData != null && _isBackupCreated)
            {
                GetJaw().SurgicalGuideData.HasCollissionWithInvasivPartsButUserProceeds = m_hasCollissionWithInvasivPartsButUserProceeds.GetValueOrDefault();
                GetJaw().SurgicalGuideData.HasIntersectionsWithBottomAfterFreeformingButUserProceeds = m_hasIntersectionsWithBottomAfterFreeformingButUserProceeds.GetValueOrDefault();
                GetJaw().SurgicalGuideData.HasIntersectionsWithClearanceObjectsButUserProceeds = m_hasIntersectionsWithClearanceObjectsButUserProceeds.GetValueOrDefault();
                GetJaw().SurgicalGuideData.CutIntersectingAreasForStackableGuidesDuringFreeForming = _cutIntersectingAreasBetweenStackedGuidesRequestedBackup;
                
                if (_cutIntersectingAreasBetweenStackedGuidesRequestedBackup == null)
                {
                    //reset stored UserSelection if CutIntersectingAreasForStackableGuidesDuringFreeForming setting has been set to null
                    //Reason: if user wants to proceed once selecting "CutFromBase" and then undos this action, the "false" has been always overwritten regardless of undo action.
                    GetJaw().SurgicalGuideData.CutTargetForStackableGuideIntersectionsDuringFreeforming = null;
                }

                GC.KeepAlive(this);
            }
        }

        const string MeshData_MaxSignedIntersectionDistanceBetweenMergedGuidesAndClearanceAreas = "MaxSignedIntersectionDistanceBetweenMergedGuidesAndClearanceAreas";
        #region IDisposable Support

        /// <summary>
        /// Both branches release the visualizations first and call base.Dispose in a finally block,
        /// so the base cleanup still runs if releasing the visualizations throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeFreeformVisualizationsAndHelpers();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    DisposeFreeformVisualizationsAndHelpers();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        #endregion
    }
}
