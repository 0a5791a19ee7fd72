/*
 * Lets the user freeform (deform) one reconstruction part per tooth, and feeds the wizard the
 * rules for that. It decides which part of each tooth is modified and which part types count as
 * input, modified or forbidden. GetApplicableTeeth filters the candidate teeth and raises or
 * postpones the processor priority. PrepareAction applies settings, adjusts premill collision
 * shapes and sets up the gingiva thickness visualization. FinalizeAction and
 * FinalizeActionForTooth enforce minimum thickness, block out abutments and telescopes, apply
 * premanufactured constraints and update the mesh-data flags that later priority checks read.
 * Instances share the undo/redo information and the visualization, and all of them share one
 * static, locked dictionary of temporary abutment shapes.
 */
using System;
using System.Collections.Generic;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalData;
using System.Windows.Forms;

using System.Drawing;
using DentalConfig;
using System.Linq;
using System.Threading;
using System.Windows;
using DentalProcessors.Models.Interface;

namespace DentalProcessors
{
    /// <summary>
    /// Processor class for freeforming all kinds of reconstruction parts
    /// </summary>
    [ProcessorIsCompatibleWithSmileDesignOpen]
    public partial class FreeformProcessor : IProcessor, IFreeformProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// Slider kinds offered by the control; GetConstructionParam maps Strength to
        /// SmoothingStrength and every other kind to SmoothingSize.
        /// </summary>
        public enum SliderType
        {
            Strength,
            Size,
            Volume,
            Radius,
            HoleBorderThickness
        }

        /// <summary>
        /// Handler signature for the event below; handlers receive the tooth parts whose temporary
        /// feature labels are concerned.
        /// </summary>
        public delegate void OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate(List<ToothPart> tooth_parts);
        public event OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDelegate OnUpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired;

        /// <summary>
        /// Texture ID used for the region visualization of each viewer object;
        /// EmptyRegionVisualization only touches objects that have an entry here.
        /// </summary>
        public Dictionary<ViewerObject, int> _partTextureIDForRegionVisualization = new Dictionary<ViewerObject, int>();
        /// <summary>
        /// Zero means no attachment label is held; the constructor sets it to zero again, and
        /// HoldAttachmentsFeatureLabel returns it unchanged.
        /// </summary>
        protected FeatureLabel m_HoldAttachmentsFeatureLabel = 0; // never use the temporary feature since that is beeing used for modification (and will be reset for each mouse event
        /// <summary>
        /// Created in the constructor and released in GarbageCleanupCore, which sets it to null;
        /// readers such as DoesPartRequireFreeformFinalizationUpdate copy it to a local first and
        /// must cope with null.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;
        /// <summary>
        /// Gates both the multithreaded marker preparation in FinalizeAction and the
        /// AssureThickness step in FinalizeActionForTooth.
        /// </summary>
        protected bool m_assureMinThickness = true;
        /// <summary>
        /// Backing field of VertexColorAdditionalFixedVertexFeatureLabel;
        /// VertexColorFixedVertexFeatureLabel ORs it with the temporary safety label.
        /// </summary>
        public FeatureLabel _VertexColorAdditionalFixedVertexFeatureLabel = 0;
        /// <summary>
        /// Backing field of VertexColorIgnoredFixedVertexFeatureLabel; zero means no ignored label.
        /// </summary>
        public FeatureLabel _VertexColorIgnoredFixedVertexFeatureLabel = 0;
        protected bool m_UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequiredDoneOnce=false;
        /// <summary>
        /// PrepareAction resets this to null, and FinalizeActionForTooth reads null as true, so
        /// premill constraints apply unless a caller sets false explicitly.
        /// </summary>
        public bool? _ApplyConstraintsForPremills = null;
        /// <summary>
        /// Per-tooth switch for prosthetic-tooth constraints; a null dictionary or a missing key
        /// skips them, and a key whose value is null counts as true.
        /// </summary>
        public Dictionary<Tooth, bool?> _ApplyConstraintsForProstheticTeeth = null;

        #region gingiva thickness visualization mode implementation
        /// <summary>
        /// Null whenever the visualization is unavailable; FinalizeAction and GarbageCleanupCore
        /// dispose it and set it to null, and the properties below test for null before using it.
        /// </summary>
        protected FreeformDistanceVisualizationTexture m_FreeformGingivaThicknessVisualization = null;
        /// <summary>
        /// min, max
        /// </summary>
        protected MinMaxDouble? m_GingivaThicknessVisualizationThresholdLimits = null;
        /// <summary>
        /// Returned by GingivaThicknessVisualizationThresholdsCurrently when no visualization
        /// exists, and used by its setter in place of a null value.
        /// </summary>
        protected MinMaxDouble? m_GingivaThicknessVisualizationThresholdDefaults = null;
        /// <summary>
        /// Exposed through GingivaThicknessVisualizationBases; GarbageCleanupCore drops the
        /// reference without disposing the parts.
        /// </summary>
        protected List<ToothPart> m_GingivaThicknessVisualizationBases = null;
        /// <summary>
        /// Null means no block-out-neighbor choice has been stored yet.
        /// </summary>
        private bool? m_LastUsedBlockOutNeighborCheckbox = null;
        #endregion

        // watchdog for background thread (this if for safely disconnecting from long running background updates during tooth selection changes)
        private AsyncOperationWatchDog m_WatchDog = null;

        /// <summary>
        /// Static, so every processor instance shares it; FinalizeActionForTooth locks on the
        /// dictionary itself before it disposes and removes the entry for a tooth.
        /// </summary>
        private static readonly Dictionary<Tooth, ToothPart> m_TemporaryMaxAbutmentShapePartForNonPremillCases;

        static FreeformProcessor()
        {
            // Created once per process, before any instance exists, so the Monitor lock in
            // FinalizeActionForTooth never locks on null.
            m_TemporaryMaxAbutmentShapePartForNonPremillCases = new Dictionary<Tooth, ToothPart>();
            Viewer._VTI1("Hai", 44, "Wo");
        }

        /// <summary>
        /// True when the setting allows bar attachments without the bar module; because of
        /// short-circuit evaluation the dongle check only runs when that setting is off.
        /// </summary>
        public bool AllowBarAttachments
        {
            get
            {
                return Config.ApplicationSettings.AllowBarAttachmentsWithoutBarModule || DongleActivatorCheckSyncT(8, 0);
            }
        }

        /// <summary>
        /// Sets the processor flags before any action runs; the async setting limits render copies
        /// to parts that changed since PrepareAction.
        /// </summary>
        public FreeformProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.FreeformProcessorControl";
                ModifiesOnlyOnePart = true;
                MultithreadAction = false;
                JawMovementAllowed = true;
                m_HoldAttachmentsFeatureLabel = 0;

                m_UndoRedoControlInformation = new UndoRedoControlInformation();

                AsyncSettings.OnlyCreateRenderCopiesForPartsThatChangedSincePrepare = true;

                m_FreeformGingivaThicknessVisualization = null;
                // The first branch is empty, so the filter flag is set only when at least one of
                // the focus, ortho or preoperative planning options is active.
                if (Config.ApplicationSettings.GroupSelectorSupportTreatmentOptionFocusMode == false &&
                  Config.ApplicationSettings.OrthoModeAllowForRestorative != true &&
                  Config.ApplicationSettings.SolverenOrthoMode != true &&
                  Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode != true
                 )
                {

                }
                else
                {
                    // GetModifiedParts reads this flag to insert the ortho plan restorative tooth
                    // models.
                    TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
                }
            }
            catch
            {
                // If construction fails, the base is disposed before the exception is rethrown, so
                // the half-built processor releases what the base already holds.
                base.Dispose(true);
                throw;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Both paths run GarbageCleanupCore and use finally blocks, so the base dispose runs even
        /// when cleanup throws; only the disposing flag passed to the base differs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    GarbageCleanup();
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
                    GarbageCleanupCore();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        #endregion

        /// <summary>
        /// garbage cleanup, to be shared between dispose and destructor
        /// </summary>
        private void GarbageCleanup()
        {
            GarbageCleanupCore();
        }

        /// <summary>
        /// Safe to call twice, because every field is set to null after it is released and the
        /// undo/redo object is only used through a null-checked local.
        /// </summary>
        private void GarbageCleanupCore()
        {
            m_FreeformGingivaThicknessVisualization?.Dispose();
            m_FreeformGingivaThicknessVisualization = null;
            m_GingivaThicknessVisualizationBases = null;

            // The field is cleared before the backups are removed and the object disposed, so
            // concurrent readers see null instead of a disposed instance.
            UndoRedoControlInformation undoRedo = m_UndoRedoControlInformation;
            m_UndoRedoControlInformation = null;
            if (undoRedo != null)
            {
                undoRedo.RemoveBackupsAfterUndoRedoControlInformationUsage();

                undoRedo.Dispose();
            }
        }

        #region IProcessor Members
        /// <summary>
        /// Example: exact FreeformProcessor type, BarAllowFreeformOfToothModels on, and the
        /// prosthetic-tooth prohibition off: nothing is forbidden; with the prohibition on, only
        /// Free_Form_Merged is forbidden. Subclasses and all other cases get the three-type list at
        /// the end.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            if (Config.ApplicationSettings.BarAllowFreeformOfToothModels && GetType() == typeof(FreeformProcessor))
            {
                // not also for xxxMergedProcessor
                if (Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden)
                {
                    return new ReconstructionTypeCollection(ReconstructionType.Free_Form_Merged);
                }
                else
                {
                    return new ReconstructionTypeCollection();
                }
            }
            // Default list, used by subclasses and whenever bar freeforming of tooth models is
            // disabled.
            return new ReconstructionTypeCollection(
                ReconstructionType.FreeFormSurface,
                ReconstructionType.Bar_HybridReduced,
                ReconstructionType.Free_Form_Merged);
        }

        /// <summary>
        /// Refines the base choice only for the exact FreeformProcessor type; subclasses get the
        /// base result unchanged. A merged part is kept, a plain abutment top takes precedence, and
        /// a prosthetic tooth that cannot be freeformed yields null.
        /// </summary>
        public override ToothPart GetPartToModify(Tooth t)
        {
            var partToModify = base.GetPartToModify(t);

            if (GetType() == typeof(FreeformProcessor))
            {
                if (partToModify != null && ToothPartTypeCollection.MergedParts.Contains(partToModify.PartType))
                {
                    return partToModify;
                }
                else
                {
                    // Example: a tooth with an AbutmentTop, no Pontic and no AbutmentMerged
                    // returns the abutment top even when the base picked a crown above it.
                    if (t[ToothPartType.AbutmentTop] != null && t[ToothPartType.Pontic] == null && t[ToothPartType.AbutmentMerged] == null)
                    {
                        // abutment that is neither merged nor below a pontic is modified directly
                        return t[ToothPartType.AbutmentTop];
                    }
                    else
                    {
                        if (partToModify != null && partToModify.PartType == ToothPartType.ProstheticTooth)
                        {
                            // Passing null as the second argument leaves the decision to
                            // IsProstheticToothFreeformable alone; a null result removes the tooth
                            // in GetApplicableTeeth.
                            if (!IsProstheticToothFreeformable(partToModify, null))
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            
            // default case is defined by part freeform capabilities
            return partToModify;
        }

        /// <summary>
        /// The result is the merged part types minus AbutmentMerged and SurfaceCloud; the two
        /// prosthetic preview meshes are also removed, and so allowed, only when neither
        /// prohibition setting is on.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // GetForbiddenParts is for deciding if a tooth part processor can be created based on selection (this is a decision on part level not in the tooth space), so we cannot disable FreeForming of Prosthetic tooth model in one grid cell only because of some crown is actively fixed somewhere. 
            // Because of that, we do not call IsProstheticToothFreeformable here, though it would be semantically more correct


            ToothPartTypeCollection ret = ToothPartTypeCollection.MergedParts;

            if (!Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden && !Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbiddenWhenProstheticMonoblockIsPresent)
            {
                ret.Remove(ToothPartType.PreviewMeshOfProstheticToothModel);
                ret.Remove(ToothPartType.PreviewMeshOfProstheticToothModelProstheticMonoblockCase);
            }

            ret.Remove(ToothPartType.AbutmentMerged);
            ret.Remove(ToothPartType.SurfaceCloud);

            return ret;
        }

        /// <summary>
        /// For the exact type, the input part of a tooth is the same part that will be modified;
        /// subclasses use the base rule.
        /// </summary>
        public override ToothPart GetPartForInput(Tooth t)
        {
            if (GetType() == typeof(FreeformProcessor))
            {
                return GetPartToModify(t);
            }
            return base.GetPartForInput(t);
        }

        /// <summary>
        /// Example: with one of the ortho or planning options active, the ortho restorative models
        /// are inserted just before GingivaPreferred, which is always in the list, so the index is
        /// valid. ProstheticTooth is added only for the exact type and only while freeforming it is
        /// not forbidden.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.AnatomicalStructure, ToothPartType.AnatomicalStructurePreliminaryPreferred, ToothPartType.Bridge, ToothPartType.Crownmerged, ToothPartType.Waxup, ToothPartType.Crown, ToothPartType.GingivaPreferred, ToothPartType.AnatomicalStructurePreferred, ToothPartType.Lid, ToothPartType.LidPreferred, ToothPartType.AbutmentTop, ToothPartType.Gingiva);
            if (!Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden)
            { 
                if (GetType() == typeof(FreeformProcessor))
                {
                    // do not allow for FreeformMergedProcessor
                    ret.Add(ToothPartType.ProstheticTooth);
                }
            }

            if (Config.ApplicationSettings.OrthoModeAllowForRestorative || Config.ApplicationSettings.SolverenOrthoMode || Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts)
            {
                // insert the ortho plan restorative tooth models in front of GingivaPreferred
                int idx = ret.IndexOf(ToothPartType.GingivaPreferred);
                // Inserted at that position, not appended, so those models come before the gingiva
                // entries in the list order.
                ret.InsertRange(idx, ToothPartTypeCollection.OrthoPlanRestorativeToothModels);
            }
            return ret;
        }


        /// <summary>
        /// process IndirectlyModifiedParts
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // FinalProstheticToothModel is indirectly modified only by the exact type and only
            // while prosthetic-tooth freeforming is allowed; the mass-loss visualization helpers
            // are always included.
            ToothPartTypeCollection ret = new ToothPartTypeCollection();
            if (!Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformAlwaysForbidden)
            {
                if (GetType() == typeof(FreeformProcessor))
                {
                    // not for FreeformMergedProcessor
                    ret.Add(ToothPartType.FinalProstheticToothModel);
                }
            }

            ret.AddRange(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts);
            return ret;
        }

        /// <summary>
        /// ShellMode is always included; the other parameters are added for each enabled setting
        /// group.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            ConstructionParamCollection ret = new ConstructionParamCollection(ConstructionParam.ShellMode);
            if (Config.ApplicationSettings.AdaptApproximal_IgnoreUnsegmentedNearPreparationMargin_ShowControls)
            {
                ret.Add(ConstructionParam.AdaptApproximal_ApplyMinimumDistanceToPreparationMargins);
                ret.Add(ConstructionParam.AdaptApproximal_IgnoreUnsegmentedNearPreparationMargins);
            }
            if (Config.ApplicationSettings.MinThicknessAllowSpecialHandling_CheckIntersectionsAfterFreeforming)
            {
                ret.Add(ConstructionParam.VIRTUAL_IgnoreToothModificationsForMinThickness);
            }
            if (Config.ApplicationSettings.AdjustingOcclusionsModifiesConstructionParams)
            {
                ret.Add(ConstructionParam.FLAT_OcclusalContactIndentation);
                ret.Add(ConstructionParam.FLAT_UpOcclusalContactsFreeform);
                ret.Add(ConstructionParam.Lid_AdaptWhileChewing);
                ret.Add(ConstructionParam.FLAT_ContactSensitiveOcclusion);
                ret.Add(ConstructionParam.FLAT_CenterOfGeometrySensitiveOcclusion);
            }
            return ret;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // note: GetInputParts and GetModifiedParts are always identical, currently
            return GetModifiedParts();
        }

        /// <summary>
        /// speecial case attachments
        /// </summary>
        /// <param name="att"></param>
        /// <returns></returns>
        public bool? WasThisAttachmentLoadedByThisProcessorType(ToothPart att)
        {
            // Delegates to LoadAttachmentProcessor with this instance; null means the other
            // processor could not decide.
            return LoadAttachmentProcessor.WasThisAttachmentLoadedByThisProcessorType(att, this);
        }

        /// <summary>
        /// _ResetVisualization always needs to reset the texture visualization, no matter if part is modified or not!! (no optimization)
        /// </summary>
        /// <param name="vobj"></param>
        public unsafe void EmptyRegionVisualization(ViewerObject vobj)
        {
            // The mix factor is set to zero even when the part was not modified, so that a
            // visualization reset always clears the region texture.
            int textureID;
            if (_partTextureIDForRegionVisualization.TryGetValue(vobj, out textureID))
            {
                int meshTextureId = textureID;
                // GetMesh returns a native pointer, which is why the method is unsafe.
                vobj.GetMesh()->TextureMixTextureIDonly(meshTextureId, 0.0f);
            }
        }
        #endregion

        /// <summary>
        /// kind of opposite to beeing forbidden for freeform processor
        /// </summary>
        /// <returns></returns>
        public ToothPartTypeCollection GetVisiblePartTypes()
        {
            // Scan data of the jaw joined with the model builder helper parts, minus the collision
            // image.
            ToothPartTypeCollection partsWithColormap = ToothPartTypeCollection.ScanDataOfJaw.Join(ToothPartTypeCollection.ModelBuilderHelperParts).Minus(ToothPartType.CollisionImage);
            return partsWithColormap;
        }

        /// <summary>
        /// filters the applicable teeth and adjusts the priority
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The base filter runs first; this method then removes teeth whose part to modify is
            // unsuitable, runs the base again on the survivors, and adjusts the priority: postpone
            // rules set it to zero, pending minimum-thickness work or loaded bar attachments raise
            // it, and model creator mode can add an increment.
            List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (ret != null && ret.Count > 0)
            {
                List<Tooth> removeList = new List<Tooth>();
                {
                    // Wizard only, exact type only. Example: teeth A (AbutmentTop) and B (Crown).
                    // B goes to the first temporary list and A counts as an abutment, so B is
                    // removed unless it is already in the applicable tooth cache. The abutments
                    // are freeformed first.
                    if (GetType() == typeof(FreeformProcessor) && Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst && Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenAlsoOnlyFreeformOnThoseFirst)
                    {
                        // special case for MergePartsSubStructureLikeAbutmentsOnlyFirstThenAlsoOnlyFreeformOnThoseFirst
                        if (CalculateApplicableTeethForWizard == true)
                        {
                            List<Tooth> tempStep1RemoveList = new List<Tooth>();
                            List<Tooth> anyAbutmentsApplicable = new List<Tooth>();
                            foreach (Tooth t in ret)
                            {
                                ToothPart partToModify = GetPartToModify(t);
                                if (partToModify != null)
                                {
                                    if (partToModify.PartType != ToothPartType.AbutmentTop)
                                    {
                                        // Screw-retained telescopes count as abutments here; other
                                        // telescopes do not.
                                        if (!(partToModify.PartType == ToothPartType.Telescope && partToModify.IsScrewRetained))
                                        {
                                            tempStep1RemoveList.Add(t);
                                        }
                                        else
                                        {
                                            anyAbutmentsApplicable.Add(t);
                                        }
                                    }
                                    else
                                    {
                                        anyAbutmentsApplicable.Add(t);
                                    }
                                }
                            }
                            if (anyAbutmentsApplicable.Count > 0 && tempStep1RemoveList.Count > 0)
                            {
                                foreach (Tooth t in tempStep1RemoveList)
                                {
                                    if (!IsToothInApplicableToothCache(t))
                                    {
                                        removeList.Add(t);
                                    }
                                }
                            }
                        }
                    }

                    // Teeth without a part to modify are always dropped; the extra checks apply
                    // only to parts that are neither merged nor saved without merging.
                    foreach (Tooth t in ret)
                    {
                        if (!removeList.Contains(t))
                        {
                            ToothPart partToModify = GetPartToModify(t);
                            if (partToModify == null)
                            {
                                removeList.Add(t);
                            }
                            else
                            {
                                if (!((ToothPartTypeCollection.MergedPartsAndPartsThatAreSavedWithoutMerging).Contains(partToModify.PartType)))
                                {
                                    // An abutment top is skipped if a merged abutment exists,
                                    // because GetPartToModify only returns the top when no merged
                                    // abutment is present.
                                    if (partToModify.PartType == ToothPartType.AbutmentTop)
                                    {
                                        if (t[ToothPartType.AbutmentMerged] != null)
                                        {
                                            removeList.Add(t);
                                            continue;
                                        }
                                    }
                                    else if (t[ToothPartType.AbutmentMerged] != null && t[ToothPartType.Pontic] == null)
                                    {
                                        removeList.Add(t);
                                        continue;
                                    }
                                    // For tooth-supported cases with gingiva holes, an implant
                                    // abutment without a pontic also removes the tooth.
                                    if (t.ImplantType == ImplantType.ToothSupportedWithGingivaHoles)
                                    {
                                        if (t[ToothPartType.AbutmentForImplant] != null && t[ToothPartType.Pontic] == null)
                                        {
                                            removeList.Add(t);
                                        }
                                    }
                                }
                            }
                        }

                    }
                    // The base runs again on the reduced list with priority reset to zero, so the
                    // priority reflects only the surviving teeth; a null or empty result is
                    // returned at once.
                    if (removeList.Count > 0)
                    {
                        priority = 0;
                        List<Tooth> reeval = new List<Tooth>();
                        foreach (Tooth t in ret)
                        {
                            if (!removeList.Contains(t))
                            {
                                reeval.Add(t);
                            }
                        }
                        priority = 0;
                        ret = base.GetApplicableTeeth(reeval, ref priority);
                        if (ret == null || ret.Count == 0)
                        {
                            return ret;
                        }
                    }
                }

                // Removes the dropped teeth from the list in case the base returned them again.
                foreach (Tooth t in removeList)
                {
                    ret.Remove(t);
                }

                if (priority > 0)
                {
                    // Exact type with bar freeforming allowed but not in the wizard: the priority
                    // is postponed.
                    if (GetType() == typeof(FreeformProcessor) && Config.ApplicationSettings.BarAllowFreeformOfToothModels && Config.ApplicationSettings.BarAllowFreeformOfToothModelsButNotInWizard)
                    {
                        int postponeCount = 0;
                        foreach (Tooth t in ret)
                        {
                            if (!removeList.Contains(t))
                            {
                                ToothPart partToModify = GetPartToModify(t);
                                if (partToModify != null)
                                {
                                    // special case
                                    if (t.ReconstructionType == ReconstructionType.FreeFormSurface || t.ReconstructionType == ReconstructionType.Bar_HybridReduced)
                                    {
                                        if (ToothPartTypeCollection.Pontics.Contains(partToModify.PartType) ||
                                            partToModify.PartType == ToothPartType.Waxup ||
                                            partToModify.PartType == ToothPartType.Bridge)
                                        {
                                            postponeCount++;
                                        }
                                    }
                                }
                            }
                        }

                        // A single tooth of either bar type whose part is a pontic, waxup or bridge is
                        // enough to postpone the whole selection.
                        if (postponeCount > 0)
                        {
                            priority = 0;
                        }
                    }
                    // Example: three Own_Bridge_Denture teeth of which two modify Gingiva gives 2
                    // ≠ 3, so there is no postponement; the processor waits only when gingiva is
                    // the sole part to be freeformed.
                    if (priority > 0)
                    {
                        if (GetType() == typeof(FreeformProcessor))
                        {
                            // postpone while only gingiva is to be freeformed
                            List<Tooth> needPostpone = new List<Tooth>();
                            foreach (Tooth t in ret)
                            {
                                if (t.ReconstructionType == ReconstructionType.Own_Bridge_Denture)
                                {
                                    ToothPart tpart = GetPartToModify(t);
                                    if (tpart != null)
                                    {
                                        if (tpart.PartType == ToothPartType.Gingiva)
                                        {
                                            needPostpone.Add(t);
                                        }
                                    }
                                }
                            }
                            if (needPostpone.Count == ret.Count)
                            {
                                priority = 0;
                            }
                        }

                        if (priority > 0)
                        {
                            if (GetType() == typeof(FreeformProcessor))
                            {
                                // postpone while smile design is used on gingiva and lid
                                List<Tooth> needPostpone = new List<Tooth>();
                                // Teeth that have both a gingiva and a lid, preferred variants
                                // included, and whose gingiva was processed by smile design are
                                // counted; the priority drops to zero only when every tooth in the
                                // list matches.
                                foreach (Tooth t in ret)
                                {
                                    if (t != null)
                                    {
                                        ToothPart partGingiva = t[ToothPartType.Gingiva];
                                        if (partGingiva == null)
                                        {
                                            partGingiva = t[ToothPartType.GingivaPreferred];
                                        }
                                        ToothPart partLid = t[ToothPartType.Lid];
                                        if (partLid == null)
                                        {
                                            partLid = t[ToothPartType.LidPreferred];
                                        }
                                        if (partGingiva != null && partLid != null)
                                        {
                                            if (partGingiva.GetProcessorsUsed(typeof(StartSmileDesignProcessor)))
                                            {
                                                needPostpone.Add(t);
                                            }
                                        }
                                    }
                                }
                                if (needPostpone.Count == ret.Count)
                                {
                                    priority = 0;
                                }
                            }

                            if (priority > 0)
                            {
                                if (GetType() == typeof(FreeformProcessor) && Config.ApplicationSettings.FreeformPostPoneInWizardUntilAllLibraryModelsOrPonticsAreLoaded && ret.Count > 0)
                                {
                                    if (CalculateApplicableTeethForWizard == true)
                                    {
                                        // Can set the priority to zero while library models or
                                        // pontics are still pending in the wizard.
                                        AdjustWizardPriorityIfToothLibraryModelsAreStillNotLoadedYet(tryTeeth, ret, ref priority);
                                    }
                                }
                            }
                        }
                    }
                }

                // A postponed or zero priority can be raised again by pending minimum-thickness
                // updates or by bar attachments this processor type loaded.
                if (priority <= 0)
                {
                    // pending min thickness updates after freeforming raise the priority again
                    foreach (Tooth t in ret)
                    {
                        ToothPart partToModify = GetPartToModify(t);
                        if (partToModify != null)
                        {
                            if (partToModify.PartType != ToothPartType.ProstheticToothModel)
                            {
                                // A missing value counts as 0; both a positive value and -1 count
                                // as pending here, because FinalizeActionForTooth writes -1 and
                                // FinalizeAction only clears it afterwards.
                                int freeformRequiresMinThicknessUpdate = partToModify.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate").GetValueOrDefault();
                                if (freeformRequiresMinThicknessUpdate != 0)
                                {
                                    if (t.GetPartByType(ToothPartTypeCollection.MinThicknessMarkers) != null ||
                                        t.GetPartByType(ToothPartTypeCollection.Bottoms) != null)
                                    {
                                        // Example: with TiltProjectForcedHighPriority 100 and
                                        // HighPriority below 98, the priority becomes 98. The
                                        // break stops the search at the first tooth that has
                                        // markers or bottoms.
                                        priority = Math.Max(HighPriority, Config.ApplicationSettings.TiltProjectForcedHighPriority - 2);
                                        break;
                                    }
                                    else
                                    {
                                        if (t.ReconstructionType == ReconstructionType.Free_Form ||
                                            Config.ApplicationSettings.FreeformProcessorRequiresMinThicknessUpdateTriggersStandardPriorityEvenWithoutBottoms)
                                        {
                                            // Without markers the priority is capped instead:
                                            // Min(HighPriority, limit), with 10000 used when the
                                            // limit is unset. Later teeth can still raise it
                                            // through the marker branch.
                                            priority = Math.Min(HighPriority, Config.ApplicationSettings.FreeformProcessorRequiresMinThicknessUpdateTriggersStandardPriorityEvenWithoutBottomsMaxPriorityLimit.GetValueOrDefault(10000));
                                        }
                                    }

                                }
                            }
                        }
                    }
                    if (priority <= 0)
                    {
                        foreach (Tooth t in ret)
                        {
                            // Checks bar-attached parts and the bar itself; the break leaves only
                            // the inner loop, so further teeth assign the same value again.
                            foreach (ToothPart tp in t.GetAllPartsByType(ToothPartTypeCollection.BarAttachedParts.Join(ToothPartType.Bar)))
                            {
                                if (tp != null)
                                {
                                    if (WasThisAttachmentLoadedByThisProcessorType(tp) == true)
                                    {
                                        priority = Math.Max(HighPriority, Config.ApplicationSettings.TiltProjectForcedHighPriority - 2);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // increase priority in ModelCreatorMode
                if (priority >= HighPriority && Config.ApplicationSettings.ModelCreatorMode)
                {
                    if (Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriorityForMockupTooth || Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriority)
                    {
                        if (priority < Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriorityAdditionalIncrement + Config.ApplicationSettings.ModelCreatorModePriorityIncrement && ret.Count > 0)
                        {
                            if (GetType() == typeof(FreeformProcessor))
                            {
                                bool increasePriority = false;
                                if (Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriorityForMockupTooth)
                                {
                                    foreach (Tooth t in ret)
                                    {
                                        if (t.ReconstructionType == ReconstructionType.Free_Form)
                                        {
                                            increasePriority = true;
                                            break;
                                        }
                                    }
                                }
                                // The general setting increases the priority for any selection;
                                // the mockup variant only when at least one tooth is Free_Form.
                                if (Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriority || (increasePriority == true && Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriorityForMockupTooth))
                                {
                                    priority += Config.ApplicationSettings.ModelCreatorModeFreeformIncreasePriorityAdditionalIncrement + Config.ApplicationSettings.ModelCreatorModePriorityIncrement;
                                }
                            }
                        }
                    }
                }

                return ret;
            }
            return ret;
        }

        /// <summary>
        /// *** virtual for MergedPartsFreeformProcessor
        /// postpones the wizard while library models are still to be loaded
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <param name="processList"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public virtual bool AdjustWizardPriorityIfToothLibraryModelsAreStillNotLoadedYet(List<Tooth> tryTeeth, List<Tooth> processList, ref int priority)
        {
            if (priority > 0)
            {
                if (GetType() == typeof(FreeformProcessor) && Config.ApplicationSettings.FreeformPostPoneInWizardUntilAllLibraryModelsOrPonticsAreLoaded && processList.Count > 0)
                {
                    if (CalculateApplicableTeethForWizard == true)
                    {
                        // Collects waxup and gingiva parts, whose design depends on library models
                        // of the neighboring teeth.
                        List<ToothPart> needLibraryModelsAsPrecondition = new List<ToothPart>();
                        foreach (Tooth tt in processList)
                        {
                            ToothPart tp = GetPartToModify(tt);
                            if (tp != null)
                            {
                                if (tp.PartType == ToothPartType.Waxup ||
                                    tp.PartType == ToothPartType.Gingiva ||
                                    tp.PartType == ToothPartType.GingivaPreferred
                                    )
                                {
                                    needLibraryModelsAsPrecondition.Add(tp);
                                }
                            }
                        }

                        if (needLibraryModelsAsPrecondition.Count > 0)
                        {
                            // Scans the whole candidate list, not only processList, for a tooth
                            // that has a reconstruction but no part to modify, no merged or waxup
                            // part and no tooth model yet.
                            foreach (Tooth t in tryTeeth)
                            {
                                if (t != null)
                                {
                                    if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.Guide)
                                    {
                                        if (!ReconstructionTypeCollection.OffsetSurfaces.Contains(t.ReconstructionType) && GetPartToModify(t) == null && t.GetPartByType(ToothPartTypeCollection.MergedParts) == null && t.GetPartByType(ToothPartTypeCollection.WaxupsAnatomicFirst) == null && t[ToothPartType.ToothModel] == null)
                                        {
                                            bool isAnatomicOrReduced = ReconstructionTypeCollection.Anatomic.Contains(t.ReconstructionType) ||
                                                ReconstructionTypeCollection.Reduced.Contains(t.ReconstructionType);

                                            bool sameReconstructionType = false;
                                            foreach (ToothPart neededPart in needLibraryModelsAsPrecondition)
                                            {
                                                if (neededPart.Tooth.ReconstructionType == t.ReconstructionType)
                                                {
                                                    sameReconstructionType = true;
                                                    break;
                                                }
                                            }
                                            // Postpones when such a tooth shares a reconstruction
                                            // type with a collected part, or when it is anatomic
                                            // or reduced.
                                            if (sameReconstructionType || isAnatomicOrReduced)
                                            {
                                                // loading of the library models is still required to be performed
                                                priority = 0;
                                                return true;
                                            }

                                        }
                                    }
                                }
                            }
                        }

                    }
                }

                if (priority > 0)
                {
                    // Second rule: mockup Free_Form teeth whose waxup or gingiva has no
                    // ToothModelForCrowns wait for the virtual waxup bottoms, as decided by
                    // LoadToothmodelProcessor.
                    if (GetType() == typeof(FreeformProcessor) && Config.ApplicationSettings.MockupToothPostPoneFreeformAndMergeInWizardUntilVirtualWaxupBottomsHaveBeenLoaded && processList.Count > 0)
                    {
                        if (this.CalculateApplicableTeethForWizard == true)
                        {
                            bool missingToothModelForCrowns = false;
                            foreach (Tooth t in processList)
                            {
                                if (t.ReconstructionType == ReconstructionType.Free_Form)
                                {
                                    if (t.GetPartByType(ToothPartTypeCollection.MergedParts) == null && t.GetPartByType(ToothPartTypeCollection.WaxupsAnatomicFirst) == null && t[ToothPartType.ToothModel] == null)
                                    {
                                        ToothPart partToModify = GetPartToModify(t);
                                        if (partToModify != null)
                                        {
                                            if (partToModify.PartType == ToothPartType.Waxup ||
                                                 partToModify.PartType == ToothPartType.Gingiva ||
                                                 partToModify.PartType == ToothPartType.GingivaPreferred)
                                            {
                                                if (t[ToothPartType.ToothModelForCrowns] == null)
                                                {
                                                    missingToothModelForCrowns = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // All three conditions must hold; a false or null answer from the
                            // tooth model loader does not postpone.
                            if (missingToothModelForCrowns && DentalProcessorDLL.MockupToothAllowed && LoadToothmodelProcessor.NeedPostPoneToothModelLoadingUntilVirtualWaxupBottomsAreFinishedBaseImplementation(tryTeeth) == true)
                            {
                                // do not run while virtual + waxup bottoms still have to be loaded
                                priority = 0;
                                return true;
                            }
                        }
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// decide if sub step of ApplyTransformationCompleted needs to be performed for tp
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        virtual public bool DoesPartRequireFreeformFinalizationUpdate(ToothPart tp)
        {
            if (tp == null)
            {
                return false;
            }
            if (tp.IsDisposedViewerObject)
            {
                return false;
            }
            UndoRedoControlInformation undoRedoControlInfo = m_UndoRedoControlInformation;
            if (undoRedoControlInfo != null)
            {
                if (undoRedoControlInfo.PartChangedSinceBackup(tp) == false)
                {
                    int freeformRequiresMinThicknessUpdate = tp.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate").GetValueOrDefault();
                    if (freeformRequiresMinThicknessUpdate == 0)
                    {
                        return false; // no freeforming was done
                    }
                }
            }
            // A part can span several teeth, such as a bridge, so each of its teeth is checked for
            // reference identity.
            foreach(Tooth t in tp.Teeth)
            {
                if (ReferenceEquals(GetPartToModify(t), tp))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// initialize gingiva visualization
        /// </summary>
        public override void PrepareAction()
        {
            // process all application settings first
            _UpdateApplicationSettings();

            AddPossiblyApplicableToothForModifiedParts(true);

            UpdateTemporaryFeatureLabelsFromSurfaceTypesIfRequired(null);

            // Premill collision shapes of implant constructions without an interface and without
            // an abutment bottom are adjusted before base.PrepareAction.
            foreach(Tooth t in ApplicableTeeth)
            {
                if (t[ToothPartType.ImplantConstruction] != null)
                {
                    ImplantConfig ic = t.ImplantConfig;
                    if (ic != null)
                    {
                        if (ic.SelectedIsWithInterface == false)
                        {
                            if (t[ToothPartType.AbutmentBottom] == null)
                            {
                                AbutmentBottomProcessor.AdjustPremillCollisionShapeToRemoveInvalidPartsFromCADIfNecessary(t);
                            }
                        }
                    }
                }
            }

            // The premill flag is reset after the base prepare, so every action starts with
            // constraints applied by default.
            base.PrepareAction();

            _ApplyConstraintsForPremills = null;

            if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
            {
                // update min thickness marker type for waxup bottoms
                MinThicknessMarkerMaker.SpecializeMinThicknessMarkerPartTypeForWaxupBottomCase(ApplicableTeeth);
            }

            // The visualization is built last, once the applicable teeth and settings are known.
            GingivaVisualizeThicknessInitialize(true, true);
        }

        /// <summary>
        /// Prosthetic teeth first bake their jaw matrix into the mesh and get a library model if
        /// none exists, before any deformation starts.
        /// </summary>
        public override void PrepareActionForTooth(Tooth t)
        {
            if (t != null)
            {
                ToothPart partToModify = GetPartToModify(t);
                if (partToModify != null)
                {
                    if (partToModify.PartType == ToothPartType.ProstheticTooth)
                    {
                        partToModify.ApplyTransformationToMeshUsingJawMatrix(); // update mesh according to JawMatrix
                        if (t[ToothPartType.FinalProstheticToothModel] == null)
                        {
                            // model does not yet exist
                            ProstheticToothPlacementProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// update visualization
        /// </summary>
        /// <remarks>
        /// the GUI visualization is updated here via our callbacks
        /// </remarks>
        public override void FinalizeAction()
        {
            // Collects the distinct modified parts that have a real mesh, runs minimum-thickness
            // preparation and releases the visualization before the base finalize, then clears the
            // update flags that the per-tooth finalize left at -1.
            Tooth t;
            ToothPart tp;
            List<ToothPart> partsModified = new List<ToothPart>(); // avoid reference doubles in modifiedParts

            List<Tooth> bottomProcessingPostFreeform = new List<Tooth>();
            List<ToothPart> applyIntimateCorrection = new List<ToothPart>();

            bool bridgeAbutmentSynchronizationRequired = false;

            foreach (Tooth ct in ApplicableTeeth)
            {
                t = ct;
                tp = GetPartToModify(t);
                if (tp != null)
                {
                    // Parts with zero triangles are skipped entirely.
                    if (tp.TriangleCount != 0)
                    {
                        // allow changes only for tooth parts that have own real mesh
                        if (t[ToothPartType.AxisCorrectionSynchronizationRequired] != null)
                        {
                            bridgeAbutmentSynchronizationRequired = true;
                        }
                        if (!partsModified.Contains(tp))
                        {
                            partsModified.Add(tp);
                        }

                        if (!applyIntimateCorrection.Contains(tp))
                        {
                            // Gingiva and prosthetic abutment tops are not given the intimate
                            // correction.
                            if (tp.PartType != ToothPartType.Gingiva && tp.PartType != ToothPartType.Gingiva && tp.PartType != ToothPartType.AbutmentTopProsthetic)
                            {
                                applyIntimateCorrection.Add(tp);
                            }
                        }

                        if (!ToothPartTypeCollection.ScanData.Contains(tp.PartType) && !bottomProcessingPostFreeform.Contains(t))
                        {
                            if (!ToothPartTypeCollection.Pontics.Contains(tp.PartType))
                            {
                                if (t[ToothPartType.Pontic] == null && t[ToothPartType.AxisCorrectionSynchronizationRequired] != null)
                                {
                                    if (ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(tp.PartType) == false &&
                                        tp.PartType != ToothPartType.AnatomicalStructurePreliminaryPreferred && tp.PartType != ToothPartType.AnatomicalStructure)
                                    {
                                        continue;
                                    }
                                }
                                bottomProcessingPostFreeform.Add(t);
                            }
                        }
                    }
                }
            }

            // When the setting is unset, it falls back to whether any tooth needs axis
            // synchronization; FreeformMergedProcessor enables the once-per-part mode regardless
            // of the setting.
            if ((Config.ApplicationSettings.FreeformProcessorFinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart.GetValueOrDefault(bridgeAbutmentSynchronizationRequired) &&
                GetType() == typeof(FreeformProcessor)) ||
                GetType() == typeof(FreeformMergedProcessor)
                )
            {
                // Once-per-part finalization is enabled only when every tooth of each part agrees
                // on the part to modify; otherwise each tooth is finalized.
                if (GetPartToModifyIsConsistentForEachToothOfTheToothPart(ApplicableTeeth))
                {
                    // FinalizeActionForTooth is only executed once per tooth part
                    FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart = true;
                }
                else
                {
                    FinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart = false;
                }
            }

            {
                // Markers for all collected parts are prepared in one multithreaded pass, using
                // the processor exception handler and watchdog.
                if (m_assureMinThickness)
                {
                    // assure bottom thickness
                    MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(applyIntimateCorrection, ProcessorException, WatchDog);
                }

                // Disposed here so the thickness colors do not outlive the action; the enabled
                // property later reports null.
                if (m_FreeformGingivaThicknessVisualization != null)
                {
                    m_FreeformGingivaThicknessVisualization.Dispose();
                    m_FreeformGingivaThicknessVisualization = null;
                }

            }

            base.FinalizeAction();


            // Example: a flag that was 1 is set to -1 during the per-tooth finalize and is now
            // cleared to 0, so GetApplicableTeeth stops raising the priority for that part.
            foreach(Tooth ct in ApplicableTeeth)
            {
                tp = GetPartToModify(ct);
                if (tp != null && tp.TriangleCount > 0)
                {
                    int? updateRequired = tp.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate");
                    if (updateRequired == -1)
                    {
                        updateRequired = 0;
                        tp.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", updateRequired);
                    }
                }
            }
        }

        /// <summary>
        /// apply same constraints for Premanufactured tooth
        /// </summary>
        /// <returns></returns>
        public static RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify, bool simulationOnly, bool forMergingOrSavingPartNow)
        {
            // Four-argument form: adds false as the final argument.
            return ApplyConstraintsForPremanufacturedTooth(t, partToModify, simulationOnly, forMergingOrSavingPartNow, false);
        }

        /// <summary>
        /// Derives forMergingOrSavingPartNow from whether the part type is a merged type; a null
        /// part gives false.
        /// </summary>
        public static RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify, bool simulationOnly)
        {
            bool forMergingOrSavingPartNow = partToModify != null && ToothPartTypeCollection.MergedParts.Contains(partToModify.PartType);
            return ApplyConstraintsForPremanufacturedTooth(t, partToModify, simulationOnly, forMergingOrSavingPartNow);
        }

        /// <summary>
        /// Simplest form: not a simulation.
        /// </summary>
        public static RetVal ApplyConstraintsForPremanufacturedTooth(Tooth t, ToothPart partToModify)
        {
            return ApplyConstraintsForPremanufacturedTooth(t, partToModify, false);
        }

        /// <summary>
        /// blocks out the modified part after freeforming if required and applies the screw hole design
        /// </summary>
        /// <param name="t"></param>
        /// <param name="partToModify"></param>
        /// <param name="wd"></param>
        public static void BlockOutIfNecessary(Tooth t, ToothPart partToModify, AsyncOperationWatchDog wd)
        {
            if (t != null && partToModify != null)
            {
                if (wd != null)
                {
                    if (wd.CancellationPending)
                    {
                        throw new UserBreakException();
                    }
                }
                // Abutment tops and merged abutments are blocked out only when they are not
                // occlusally screwed; merged ones also need the merged setting.
                if (partToModify.PartType == ToothPartType.AbutmentTop)
                {
                    if (t.ImplantConstructionOcclusallyScrewed == false)
                    {
                        if (Config.ApplicationSettings.AbutmentBlockOutAfterFreeforming)
                        {
                            AbutmentBottomProcessor.BlockOutAbutmentTop(partToModify, t.AxisInsertion, false, true, wd);
                        }
                    }
                }
                if (partToModify.PartType == ToothPartType.AbutmentMerged)
                {
                    if (t.ImplantConstructionOcclusallyScrewed == false)
                    {
                        if (Config.ApplicationSettings.AbutmentBlockOutAfterFreeforming)
                        {
                            if (Config.ApplicationSettings.AbutmentBlockOutAfterFreeformingMerged)
                            {
                                AbutmentBottomProcessor.BlockOutAbutmentTop(partToModify, t.AxisInsertion, false, true, wd);
                            }
                        }
                    }
                }
                // Hybrid crowns and bridges get a framework block-out instead.
                if (partToModify.PartType == ToothPartType.Bridge || partToModify.PartType == ToothPartType.Crown)
                {
                    if (ReconstructionTypeCollection.Hybrid.Contains(t.ReconstructionType))
                    {
                        OverPressProcessor.BlockOutHybridCrownFramework(t, partToModify);
                    }
                }
                else if (partToModify.PartType == ToothPartType.Telescope)
                {
                    if (Config.ApplicationSettings.TelescopeBlockOutAfterFreeforming)
                    {
                        bool blockOut = true;
                        // Any answer other than Yes skips the telescope block-out.
                        if (Config.ApplicationSettings.TelescopeBlockOutAfterFreeformingAskUser)
                        {
                            if (SolverenMessageBox.Show(ConfigBase.Translation["BlockOutTelescopeAfterFreeforming" /*Block out Telescope after Freeform?*/] + " ( " + partToModify.ToothNumberStringForDisplay + " )", ConfigBase.Translation["Telescopes"], MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                            {
                                blockOut = false;
                            }
                        }

                        if (blockOut)
                        {
                            AbutmentBottomProcessor.BlockOutAbutmentTop(partToModify, t.AxisInsertion, false, true, wd);
                        }
                    }
                }
                if (wd != null)
                {
                    if (wd.CancellationPending)
                    {
                        throw new UserBreakException();
                    }
                }
                // Applied after any block-out, so the screw hole is cut into the final shape.
                ScrewHoleDesignProcessor.ApplyScrewHoleDesignIfNeeded(t, partToModify);
                if (wd != null)
                {
                    if (wd.CancellationPending)
                    {
                        throw new UserBreakException();
                    }
                }
            }
        }

        /// <summary>
        /// Null after disposal.
        /// </summary>
        public virtual IUndoRedoControlInformation UndoRedo
        {
            get
            {
                return m_UndoRedoControlInformation;
            }
        }

        public virtual FeatureLabel HoldAttachmentsFeatureLabel
        {
            get { return m_HoldAttachmentsFeatureLabel; }
        }
        /// <summary>
        /// The label to use when none is held.
        /// </summary>
        public virtual FeatureLabel HoldAttachmentsFeatureLabelDefault
        {
            get { return FeatureLabel.BlockAttachments; }
        }

        public FeatureLabel VertexColorAdditionalFixedVertexFeatureLabel
        {
            get
            {
                return _VertexColorAdditionalFixedVertexFeatureLabel;
            }
            set { this._VertexColorAdditionalFixedVertexFeatureLabel = value; }
        }
        public FeatureLabel VertexColorIgnoredFixedVertexFeatureLabel
        {
            get
            {
                return _VertexColorIgnoredFixedVertexFeatureLabel;
            }
            set { this._VertexColorIgnoredFixedVertexFeatureLabel = value; }
        }

        /// <summary>
        /// Color read from the config key for brushed fixed vertices.
        /// </summary>
        public virtual Color FixedVertexColor
        {
            get
            {
                var clr = Config.ColorParams.GetColor("FreeformProcessor.BrushingColorFix");
                return clr;
            }
        }

        public virtual Color FreeformVertexColor
        {
            get
            {
                // The color depends on the string form of the first part to modify.
                var clr = Config.ColorParams.GetColorFreeform(GetAllPartsToModify(true)[0].ToString());
                return clr;
            }
        }

        public virtual ConstructionParam GetConstructionParam(SliderType type)
        {
            switch (type)
            {
                case SliderType.Strength:
                    return ConstructionParam.SmoothingStrength;
                case SliderType.Size:
                    return ConstructionParam.SmoothingSize;
                default:
                    return ConstructionParam.SmoothingSize;
            }
        }

        /// <summary>
        /// Updates the screw channel markers of every part to modify, passing the force flag
        /// through.
        /// </summary>
        public void UpdateScrewChannelMinThicknessMarker(bool force)
        {
            foreach (ToothPart tp in GetAllPartsToModify(true))
            {
                AbutmentBottomProcessor.UpdateScrewChannelMinThicknessMarker(tp, force: force, intimateCheckCancellationSource: null);
            }
        }

        /// <summary>
        /// Checked for cancellation in BlockOutIfNecessary and FinalizeActionForTooth; null
        /// disables those checks.
        /// </summary>
        public virtual AsyncOperationWatchDog WatchDog
        {
            get { return m_WatchDog; }
            set { m_WatchDog = value; }
        }

        public virtual bool? LastUsedBlockOutNeighborCheckbox
        {
            get
            {
                return m_LastUsedBlockOutNeighborCheckbox;
            }
            set
            {
                m_LastUsedBlockOutNeighborCheckbox = value;
            }
        }

        /// <summary>
        /// returns true if visualization is enabled, false if disabled, null if not available
        /// </summary>
        public virtual bool? GingivaThicknessVisualizationEnabled
        {
            get
            {
                // Null means the visualization does not exist, not that it is disabled.
                var ret = m_FreeformGingivaThicknessVisualization == null ? (bool?)null : m_FreeformGingivaThicknessVisualization.EnableVisualization;
                return ret;
            }
            // Null is ignored. Disabling when no visualization exists does nothing; enabling
            // creates it lazily and gives up if creation fails. The scene is redrawn so the mode
            // change shows at once.
            set
            {
                if (value == null)
                {
                    return;
                }
                if (m_FreeformGingivaThicknessVisualization == null)
                {
                    if (value == false)
                    {
                        return;
                    }
                    GingivaVisualizeThicknessInitialize(true, true);
                    if (m_FreeformGingivaThicknessVisualization == null)
                    {
                        return;
                    }
                }
                m_FreeformGingivaThicknessVisualization.EnableVisualization = value == true ? true : false;
                if (GetScene() != null)
                {
                    // update view - required on activation of mode
                    ((Viewer)GetScene()).EnforceDrawLater();
                }
            }
        }

        public virtual MinMaxDouble? GingivaThicknessVisualizationThresholdsCurrently
        {
            get
            {
                // Without a visualization, the stored defaults are reported, which may themselves
                // be null.
                if (m_FreeformGingivaThicknessVisualization == null)
                {
                    return GingivaThicknessVisualizationThresholdsDefault;
                }
                MinMaxDouble ret = new MinMaxDouble(m_FreeformGingivaThicknessVisualization.Min, m_FreeformGingivaThicknessVisualization.Max);
                return ret;
            }
            // Ignored when no visualization exists; null restores the defaults. Example: limits
            // 0.5–3.0 and requested 0.2–4.0 are clamped to 0.5–3.0 before Update.
            set
            {
                if (m_FreeformGingivaThicknessVisualization != null)
                {
                    if (!value.HasValue)
                    {
                        value = GingivaThicknessVisualizationThresholdsDefault;
                    }

                    double min = value.Value.Min;
                    double max = value.Value.Max;

                    // clamp
                    {
                        MinMaxDouble? limits = GingivaThicknessVisualizationThresholdLimits;
                        if (limits != null)
                        {
                            min = Math.Max(limits.Value.Min, min);
                            max = Math.Min(limits.Value.Max, max);
                        }
                    }

                    m_FreeformGingivaThicknessVisualization.Min = min;
                    m_FreeformGingivaThicknessVisualization.Max = max;

                    m_FreeformGingivaThicknessVisualization.Update();
                }
            }
        }

        /// <summary>
        /// returns the default if FreeformDistanceVisualization type is not available
        /// </summary>
        public virtual MinMaxDouble? GingivaThicknessVisualizationThresholdsDefault
        {
            get { return m_GingivaThicknessVisualizationThresholdDefaults; }
        }

        public virtual MinMaxDouble? GingivaThicknessVisualizationThresholdLimits
        {
            get { return m_GingivaThicknessVisualizationThresholdLimits; }
        }

        public virtual List<ToothPart> GingivaThicknessVisualizationBases
        {
            get { return m_GingivaThicknessVisualizationBases; }
        }

        /// <summary>
        /// this method forces an update on all color settings, result can be ignored
        /// </summary>
        /// <returns></returns>
        public virtual bool GingivaVisualizeThicknessForceRefreshColors()
        {
            // Reinitializes the colors with its first flag true and its second flag false;
            // PrepareAction and the enable setter pass true twice.
            return GingivaVisualizeThicknessInitialize(true, false);
        }

        public virtual bool? ProcessorMayRequireMinThicknessMarkerTypeForCrownType
        {
            get
            {
                // Null means this processor does not require the crown-type marker.
                return null;
            }
        }

        protected static FeatureLabel TemporarySafetyFeatureLabel
        {
            get
            {
                // Cleared from the static labels in FinalizeActionForTooth and ORed into the fixed
                // vertex label.
                return FeatureLabel.TemporaryFeature;
            }
        }

        #region Moved from FreeformProcessor.2.cs (members only that piece has)
        /// <summary>
        /// Finalizes one tooth. It clears the temporary labels, then applies thickness, block-out
        /// and constraints to changed parts and updates the mesh-data flags. In every case it
        /// disposes the tooth's temporary abutment shape.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            ToothPart toothPart = GetPartToModify(t);
            // Missing or disposed parts end the call early; the temporary abutment shape entry is
            // then left in place.
            if (toothPart == null || toothPart.IsDisposedViewerObject)
            {
                GC.KeepAlive(this);
                return;
            }
            // Clears the temporary safety label and every bit of the scene-file ignore mask, so no
            // temporary label survives the action.
            toothPart.FreeformStaticFeatureLabels = (FeatureLabel)(toothPart.FreeformStaticFeatureLabels & ~(toothPart.FreeformStaticFeatureLabelsIgnoreThisBitmaskWhenSavingASceneFileForTemporaryLabels | TemporarySafetyFeatureLabel));
            toothPart.FreeformDestroyPassiveDeformationInformation(true);
            if (DoesPartRequireFreeformFinalizationUpdate(toothPart))
            {
                // Records that the part was changed at least once; an absent value counts as -1.
                if ((toothPart.GetMeshData_Int("PartWasChangedInFreeformAtLeastOnce") ?? (-1)) <= 0)
                {
                    toothPart.SetMeshData_Int("PartWasChangedInFreeformAtLeastOnce", ((int?)1));
                }
                // Scan data and two further part types get no thickness, block-out or constraint
                // processing.
                if (!DentalData.ToothPartTypeCollection.ScanData.Contains(toothPart.PartType) && toothPart.PartType != (ToothPartType)11 && toothPart.PartType != (ToothPartType)317)
                {
                    ToothPartType minThicknessMarkerTypeForCrownType = MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForCrownType(t, toothPart.PartType);
                    // A marker is needed only when thickness assurance is on, the part type allows
                    // markers, and the tooth has a possible bottom or a crown-type marker part.
                    if (m_assureMinThickness && !DentalData.ToothPartTypeCollection.MinThicknessMarkerNeverApplicableParts.Contains(toothPart.PartType) && (t.GetPartByType(DentalData.ToothPartTypeCollection.MinThicknessMarkerPossibleBottomsToGenerateOn) != null || t[minThicknessMarkerTypeForCrownType] != null))
                    {
                        try
                        {
                            // For one reconstruction type an existing part of the tooth serves as
                            // the marker; otherwise one is built, with a separate builder for one
                            // part type.
                            ToothPart marker = ((t.ReconstructionType == (ReconstructionType)21) ? t[(ToothPartType)228] : null);
                            if (marker == null)
                            {
                                marker = ((toothPart.PartType == (ToothPartType)249) ? MinThicknessMarkerMaker.GetMarkerForSubstructure(t, ProcessorException, WatchDog) : MinThicknessMarkerMaker.GetMarker(t, toothPart, ProcessorException, WatchDog));
                            }
                            if (marker != null && !DentalData.ToothPartTypeCollection.Pontics.Contains(toothPart.PartType))
                            {
                                // Copies the last accept timestamp, or 0 if it is absent, so the
                                // assure-thickness step is tied to that accept.
                                long? lastAcceptTimeStamp = (toothPart.GetMeshData_Int64("FreeformProcessorLastAcceptTimeStamp") ?? 0L);
                                toothPart.SetMeshData_Int64("FreeformProcessorLastAssureThicknessAcceptTimeStamp", lastAcceptTimeStamp);
                                MinThicknessMarkerMaker.AssureThickness(toothPart, marker, WatchDog);
                            }
                        }
                        catch (Exception ex)
                        {
                            Viewer.LogPrintf("FreeformProcessor::FinalizeActionForTooth " + ex);
                        }
                        // Only the part's own tooth handles screw channels, so a part shared by
                        // several teeth is processed once.
                        if (object.ReferenceEquals(toothPart.Tooth, t) && toothPart.IsScrewRetained)
                        {
                            AbutmentBottomProcessor.AssureMinThicknessToScrewChannels(toothPart, (FeatureLabel)((int)toothPart.FreeformStaticFeatureLabels & ~(int)TemporarySafetyFeatureLabel), WatchDog);
                        }
                    }
                    BlockOutIfNecessary(t, toothPart, WatchDog);
                    // One part type applies constraints only for teeth marked in the per-tooth
                    // dictionary; other parts apply them when the tooth has a certain part or the
                    // premill flag is null or true.
                    if (toothPart.PartType == (ToothPartType)132)
                    {
                        Dictionary<Tooth, bool?> applyConstraintsForProstheticTeeth = _ApplyConstraintsForProstheticTeeth;
                        if (applyConstraintsForProstheticTeeth != null && applyConstraintsForProstheticTeeth.ContainsKey(t) && _ApplyConstraintsForProstheticTeeth[t].GetValueOrDefault(true))
                        {
                            ApplyConstraintsForPremanufacturedTooth(t, toothPart);
                        }
                    }
                    else if (t[(ToothPartType)58] != null || _ApplyConstraintsForPremills.GetValueOrDefault(true))
                    {
                        ApplyConstraintsForPremanufacturedTooth(t, toothPart);
                    }
                    if (WatchDog != null && WatchDog.CancellationPending)
                    {
                        throw new UserBreakException();
                    }
                    // Queued only after every mesh change for this part is done.
                    EnqueueToothPartMeshModifiedEvent(toothPart, (OnToothPartChangedEventArgs)null);
                }
                if (WatchDog != null && WatchDog.CancellationPending)
                {
                    throw new UserBreakException();
                }
                // A positive update flag becomes -1, meaning handled; FinalizeAction later sets it
                // to 0.
                if ((toothPart.GetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate") ?? 0) > 0)
                {
                    toothPart.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", -1);
                }
                // Marks the part as changed; one part type is also flagged for machining, on
                // itself and as a sub-object.
                toothPart.SetMeshData_Int("FreeformProcessorChangedSomething", ((int?)1));
                if (toothPart.PartType == (ToothPartType)132)
                {
                    toothPart.SetMeshData_Int("ProstheticToothRequireMachining", ((int?)1));
                    toothPart.SetMeshData_Int("SubObject_ProstheticToothRequireMachining", ((int?)1));
                }
            }
            else
            {
                // Tells later readers that this action left the part unchanged.
                toothPart.SetMeshData_Int("FreeformProcessorChangedSomething", ((int?)0));
            }
            // The shared static dictionary is locked; the shape is disposed and its entry removed
            // whether or not the part changed.
            Monitor.Enter(m_TemporaryMaxAbutmentShapePartForNonPremillCases);
            try
            {
                if (m_TemporaryMaxAbutmentShapePartForNonPremillCases.ContainsKey(t))
                {
                    ToothPart maxAbutmentShapePart = m_TemporaryMaxAbutmentShapePartForNonPremillCases[t];
                    if (maxAbutmentShapePart != null)
                    {
                        maxAbutmentShapePart.Dispose();
                    }
                }
                m_TemporaryMaxAbutmentShapePartForNonPremillCases.Remove(t);
            }
            finally
            {
                Monitor.Exit(m_TemporaryMaxAbutmentShapePartForNonPremillCases);
            }
            // Keeps this instance from being finalized while the call is still running.
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Includes the temporary safety label, so temporarily labeled vertices are also shown as
        /// fixed.
        /// </summary>
        public virtual FeatureLabel VertexColorFixedVertexFeatureLabel
        {
            get
            {
                return VertexColorAdditionalFixedVertexFeatureLabel | TemporarySafetyFeatureLabel;
            }
        }
        #endregion
    }
}
