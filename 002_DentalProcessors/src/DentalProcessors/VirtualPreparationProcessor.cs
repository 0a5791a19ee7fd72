using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    using DentalBaseDotNet;
    using DentalData;
    using static DentalData.Config;
    using DentalHelperLib;
    using DentalHelperLib.Ortho;

    /// <summary>
    /// Processor for VirtualPreparationProcedure
    /// </summary>
    public partial class VirtualPreparationProcessor : IProcessor, IProcessorWithWatchDog
    {
        /// <summary>
        /// Parts that are modified indirectly by the processor.
        /// </summary>
        public ToothPartTypeCollection ModifiedPartTypesIndirectly;

        /// <summary>
        /// Constructor
        /// </summary>
        public VirtualPreparationProcessor()
        {
            // Builds the indirect part set once; GetModifiedPartsIndirectly hands out this same
            // instance, so anything added to it later shows up in every call.
            m_DongleModuleID = ApplicationModule.VirtualPreparation;
            ControlTypeName = "DentalProcessorControls.VirtualPreparation.VirtualPreparationProcessorControl";
            ToothPartTypeCollection basicSet = new ToothPartTypeCollection(ToothPartType.Dentin, ToothPartType.PulpaProtectionZone);
            basicSet = basicSet.Join(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts);
            basicSet = basicSet.Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
            basicSet = basicSet.Join(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
            ModifiedPartTypesIndirectly = basicSet;
            // AddRange extends the joined set in place, because ModifiedPartTypesIndirectly and
            // basicSet refer to the same collection at this point.
            ModifiedPartTypesIndirectly.AddRange(new ToothPartTypeCollection(
                ToothPartType.ToothNotCutAway,
                ToothPartType.UnavailableAreaLargerPulpaProtectionZone,
                ToothPartType.Pulpa
                ));
            TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
        }

        /// <summary>
        /// The result depends only on whether preoperative restorative planning is supported;
        /// activatedModules is not read.
        /// </summary>
        public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            if (DentalProcessorDLL.PreoperativeRestorativePlanningSupported == false)
            { GC.KeepAlive(this); return false; }
            return true;
        }

        /// <summary>
        /// returns a collection of all parts that are used as input parts by the processor
        /// </summary>
        /// <returns>returns a ToothPartTypeCollection</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            // Empty in the base class. Derived processors name the preparation part they read, and
            // GetPreparationPart looks the part up by this collection.
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// returns a collection of all parts that are modified by the processor
        /// </summary>
        /// <returns>returns a ToothPartTypeCollection</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Empty in the base class. Derived processors list the shrunk result type here, and
            // its first entry drives every construction parameter choice below.
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// returns a collection of all parts that are modified by the processor
        /// </summary>
        /// <returns>returns a ToothPartTypeCollection</returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return ModifiedPartTypesIndirectly;
        }

        /// <summary>
        /// Returns the part that is input for the processor for a given tooth.
        /// </summary>
        /// <param name="t">Tooth from which part is retrieved</param>
        /// <returns>Returns the (inputPart) part of the tooth t.</returns>
        public override ToothPart GetPartForInput(Tooth t)
        {
            return GetPreparationPart(t);
        }

        /// <summary>
        /// select the part that has changed and was modified in the processor.
        /// </summary>
        /// <returns>the part that is modified by the virtual preparation processor</returns>
        public virtual ToothPartType? GetShrunkResultToothPartType(Tooth t)
        {
            // Only entry 0 of the modified parts is used, so a derived processor that lists
            // several types must put the shrunk result type first.
            var modifiedParts = GetModifiedParts();
            ToothPartType? result = ((ToothPartTypeCollection)modifiedParts)[0];
            // GC.KeepAlive only keeps this instance reachable up to this point and does not change
            // the result.
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Select the construction parameter, that is used for filling the holes between borders of shrunken preparation.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for filling the holes between the shrunken preparation.</returns>
        public virtual ConstructionParam GetMinThicknessConstructionParam(Tooth t)

        {
            // Each of the four shrunk types maps to its own hole-filling parameter, and the dentin
            // types use the DispersingNormalMeshLinear variants. Any other type, or null, gets
            // ConstructionParam.Default.
            ToothPartType? shrunkRes = GetShrunkResultToothPartType(t);
            if (shrunkRes != null)
            {
                switch (shrunkRes.Value)
                {
                    case ToothPartType.EnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationMinThicknessHoleFilling;
                    case ToothPartType.DentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationMinThicknessHoleFillingDispersingNormalMeshLinear;
                    case ToothPartType.OrthoReducedEnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessHoleFilling;
                    case ToothPartType.OrthoReducedDentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessHoleFillingDispersingNormalMeshLinear;
                }
            }
            return ConstructionParam.Default;
        }

        /// <summary>
        /// Select the construction parameter, that is used to create a small cross between boundary points of the shrunken part and the margin line of the remaining cusp. Between this cross and the normal geometry a gap shall be selected. Otherwise the hole filling in the first step does not work.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for creation of crosses.</returns>
        public virtual ConstructionParam GetMinThicknessMarkerConstructionParam(Tooth t)

        {
            // This is the same four-way mapping as the hole filling, applied to the marker
            // crosses. Types outside the four, and null, fall back to Default.
            ToothPartType? shrunkRes = GetShrunkResultToothPartType(t);
            if (shrunkRes != null)
            {
                switch (shrunkRes.Value)
                {
                    case ToothPartType.EnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationMinThicknessMarker;
                    case ToothPartType.DentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationMinThicknessMarkerDispersingNormalMeshLinear;
                    case ToothPartType.OrthoReducedEnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessMarker;
                    case ToothPartType.OrthoReducedDentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessMarkerDispersingNormalMeshLinear;
                }
            }
            return ConstructionParam.Default;
        }

        /// <summary>
        /// Select the construction parameter, that is used for the border tapered shrinking done in the first step.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for the tapered shrinking step.</returns>
        public virtual ConstructionParam GetShrinkingConstructionParam(Tooth t)

        {
            // Types outside the four, and null, fall back to ShrunkVirtualPreparationForOutline,
            // not to Default.
            ToothPartType? shrunkRes = GetShrunkResultToothPartType(t);
            if (shrunkRes != null)
            {
                switch (shrunkRes.Value)
                {
                    case ToothPartType.EnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationForPartType;
                    case ToothPartType.DentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationForPartTypeDispersingNormalMeshLinear;
                    case ToothPartType.OrthoReducedEnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationForPartType;
                    case ToothPartType.OrthoReducedDentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationForPartTypeDispersingNormalMeshLinear;
                }
            }
            return ConstructionParam.ShrunkVirtualPreparationForOutline;
        }

        /// <summary>
        /// Select the construction parameter, that is used for tapered shrinking done in the first step on parts adjacent to boundary.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for the tapered shrinking of parts not on the boundary but adjacent to boundary.</returns>
        public virtual ConstructionParam GetShrinkingNearBorderConstructionParam(Tooth t)

        {
            // Types outside the four, and null, fall back to the LinearSmoothing variant of the
            // near-border parameter.
            ToothPartType? shrunkRes = GetShrunkResultToothPartType(t);
            if (shrunkRes != null)
            {
                switch (shrunkRes.Value)
                {
                    case ToothPartType.EnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder;
                    case ToothPartType.DentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationOutlineNearBorderDispersingNormalMeshLinear;
                    case ToothPartType.OrthoReducedEnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorder;
                    case ToothPartType.OrthoReducedDentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorderDispersingNormalMeshLinear;
                }
            }
            return ConstructionParam.ShrunkVirtualPreparationOutlineNearBorderLinearSmoothing;
        }

        /// <summary>
        /// Select the construction parameter, that is used for the second part of the tapered shrinking with border taper.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for the second step of tapered shrinking.</returns>
        public virtual ConstructionParam GetShrinkingNearBorderConstructionParam2(Tooth t)

        {
            // Types outside the four, and null, fall back to the LinearSmoothing variant of the
            // second near-border parameter.
            ToothPartType? shrunkRes = GetShrunkResultToothPartType(t);
            if (shrunkRes != null)
            {
                switch (shrunkRes.Value)
                {
                    case ToothPartType.EnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder2;
                    case ToothPartType.DentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder2DispersingNormalMeshLinear;
                    case ToothPartType.OrthoReducedEnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorder2;
                    case ToothPartType.OrthoReducedDentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorder2DispersingNormalMeshLinear;
                }
            }
            return ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder2LinearSmoothing;
        }

        /// <summary>
        /// Select the construction param that is used for the final fill inner space.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for the final fill inner space step.</returns>
        public virtual ConstructionParam GetVirtualPreparationModeConstructionParam(Tooth t)

        {
            // The fallback equals the dentin case, so any type outside the four fills the inner
            // space as DentinVirtualPreparation would.
            ToothPartType? shrunkRes = GetShrunkResultToothPartType(t);
            if (shrunkRes != null)
            {
                switch (shrunkRes.Value)
                {
                    case ToothPartType.EnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationOutlineFinalPartFill;
                    case ToothPartType.DentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkVirtualPreparationOutlineFinalPartFillDispersingNormalMeshLinear;
                    case ToothPartType.OrthoReducedEnamelAxisVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineFinalPartFill;
                    case ToothPartType.OrthoReducedDentinVirtualPreparation:
                        GC.KeepAlive(this);
                        return ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineFinalPartFillDispersingNormalMeshLinear;
                }
            }
            return ConstructionParam.ShrunkVirtualPreparationOutlineFinalPartFillDispersingNormalMeshLinear;
        }

        /// <summary>
        /// Returns all construction parameters that have been modified by this processor.
        /// </summary>
        /// <returns>Collection of construction parameters that have been modified by this processor </returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(new ConstructionParam[] { ConstructionParam.ShrunkVirtualPreparationForPartType, ConstructionParam.ShrunkVirtualPreparationForPartTypeDispersingNormalMeshLinear, ConstructionParam.ShrunkOrthoReducedVirtualPreparationForPartType, ConstructionParam.ShrunkOrthoReducedVirtualPreparationForPartTypeDispersingNormalMeshLinear, ConstructionParam.ShrunkVirtualPreparationMinThicknessHoleFilling, ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessHoleFilling, ConstructionParam.ShrunkVirtualPreparationMinThicknessHoleFillingDispersingNormalMeshLinear, ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessHoleFillingDispersingNormalMeshLinear, ConstructionParam.ShrunkVirtualPreparationOutlineFinalPartFillDispersingNormalMeshLinear, ConstructionParam.ShrunkVirtualPreparationOutlineFinalPartFill, ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineFinalPartFillDispersingNormalMeshLinear, ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineFinalPartFill, ConstructionParam.ShrunkVirtualPreparationMinThicknessMarker, ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessMarker, ConstructionParam.ShrunkVirtualPreparationMinThicknessMarkerDispersingNormalMeshLinear, ConstructionParam.ShrunkOrthoReducedVirtualPreparationMinThicknessMarkerDispersingNormalMeshLinear, ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder, ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorder, ConstructionParam.ShrunkVirtualPreparationOutlineNearBorderDispersingNormalMeshLinear, ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorderDispersingNormalMeshLinear, ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder2, ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorder2, ConstructionParam.ShrunkVirtualPreparationOutlineNearBorder2DispersingNormalMeshLinear, ConstructionParam.ShrunkOrthoReducedVirtualPreparationOutlineNearBorder2DispersingNormalMeshLinear, ConstructionParam.Default, ConstructionParam.DisablePrecalculationStatic, ConstructionParam.DebugSaveELF, ConstructionParam.ShrunkOrthoReducedVirtualPreparationForOutline });
        }

        /// <summary>
        /// Returns a list of all teeth, that the processor is applicable for.
        /// </summary>
        /// <returns>returns the list of applicable teeth</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Without preoperative restorative planning support no tooth qualifies, whatever
            // tryTeeth holds.
            if (DentalProcessorDLL.PreoperativeRestorativePlanningSupported == false)
            { GC.KeepAlive(this); return new List<Tooth>(); }
            // A null or empty tryTeeth is handed back unchanged, so null stays null.
            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                // The priority from the base call is kept only in planning mode, and then only if
                // high priority is not restricted to user-triggered workflows or the jaw of the
                // first tooth was triggered. Every other case sets priority to 0. Only tryTeeth[0]
                // decides this for the whole list.
                if (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
                {
                    if (ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser == false
                        || tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser.GetValueOrDefault(false) == true)
                    { }
                    else
                    { priority = 0; }
                }
                else
                { priority = 0; }
                GC.KeepAlive(this); return applicableTeeth;
            }
            GC.KeepAlive(this); return tryTeeth;
        }

        /// <summary>
        /// Returns the virtual preparation part of tooth t
        /// </summary>
        /// <param name="t">Tooth from which part is retrieved</param>
        /// <returns>Returns the virtual preparation part of the tooth</returns>
        public virtual ToothPart GetPreparationPart(Tooth t)
        {
            var pStep = t.GetPartByType(GetInputParts());
            GC.KeepAlive(this);
            return pStep;
        }

        /// <summary>
        /// Returns true when the processor ist applicable for the tooth.
        /// </summary>
        /// <param name="t">Is tooth applicable</param>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t != null)
            {
                var tp = GetPreparationPart(t);
                if (tp != null)
                {
                    // Ortho preparation parts need an ortho restorative tooth; all other
                    // preparation parts need a reconstruction type listed in
                    // TeethWithReconstructions.
                    if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType))
                    {
                        if (DentalHelperLib.Ortho.DataManager.IsOrthoRestorativeTooth(t) == false)
                        { GC.KeepAlive(this); return false; }
                    }
                    else if (ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType) == false)
                    { GC.KeepAlive(this); return false; }
                    // These are session filters from the jaw's treatment plan options, and without
                    // options nothing is filtered. Crown and veneer parts drop out when either
                    // their own flag or the restorations flag is off.
                    if (t.Jaw != null && t.Jaw.TreatmentPlanOptions != null)
                    {
                        var tpo = t.Jaw.TreatmentPlanOptions;
                        if (tpo.InteractiveSessionIncludeOrthoPlans == false && ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType))
                        { GC.KeepAlive(this); return false; }
                        if (tpo.InteractiveSessionIncludeInitialSituation == false && ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType) == false)
                        { GC.KeepAlive(this); return false; }
                        if (tpo.InteractiveSessionIncludeRestorations == false && ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(tp.PartType))
                        { GC.KeepAlive(this); return false; }
                        if (tpo.InteractiveSessionIncludeCrown == false || tpo.InteractiveSessionIncludeRestorations == false)
                        {
                            if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(tp.PartType))
                            { GC.KeepAlive(this); return false; }
                        }
                        if (tpo.InteractiveSessionIncludeVeneer == false || tpo.InteractiveSessionIncludeRestorations == false)
                        {
                            if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(tp.PartType))
                            { GC.KeepAlive(this); return false; }
                        }
                    }
                    // Priority becomes high only while the shrunk result part is still missing on
                    // the tooth. When that part already exists, toothPriority keeps the value
                    // passed in. The tooth is reported applicable in all of these branches.
                    if (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
                    {
                        if (ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser == false
                            || t.Jaw.VirtualPreparationWorkflowTriggeredByUser.GetValueOrDefault(false) == true)
                        {
                            var shrunkPart = GetShrunkResultToothPartType(t);
                            {
                                if (t[shrunkPart.Value] == null)
                                {
                                    toothPriority = IProcessor.HighPriority;
                                }
                            }
                        }
                        else
                        {
                            toothPriority = 0;
                        }
                    }
                    else
                    {
                        toothPriority = 0;
                    }
                    GC.KeepAlive(this); return true;
                }
            }
            GC.KeepAlive(this); return false;
        }

        /// <summary>
        /// returns the preparation axis for a given tooth.
        /// </summary>
        /// <param name="t">Tooth for which the axis is returned</param>
        /// <returns>the preparation axis, or NaN if no valid axis is stored</returns>
        public virtual Vec3 GetAxisInsertionForTooth(Tooth t)
        {
            // Sources are tried in this order: the part-type key on the preparation part, its
            // AxisOcclusal, the ortho part, then the adapted tooth model for non-ortho
            // preparations. A missing, zero, NaN or infinite vector counts as absent, so the next
            // source is tried.
            var tp = GetPartForInput(t);
            if (tp != null)
            {
                {
                    Vec3? res;
                    // The key carries the part type name, so a tooth with several preparation
                    // kinds keeps one axis per kind. For PreparationVeneer the key is
                    // "VirtualPreparationAxis_PreparationVeneer".
                    res = tp.GetMeshData_Direction("VirtualPreparationAxis_" + tp.PartType.ToString(), true);
                    Vec3 axis = res ?? Vec3.Zero;
                    if (axis.isNaN_Or_Infinity == false && axis.isZeroVector == false)
                    { GC.KeepAlive(this); return axis; }
                }
                {
                    Vec3? res;
                    res = tp.GetMeshData_Direction("AxisOcclusal", true);
                    Vec3 axis = res ?? Vec3.Zero;
                    if (axis.isNaN_Or_Infinity == false && axis.isZeroVector == false)
                    { GC.KeepAlive(this); return axis; }
                }
                var op = DentalHelperLib.Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(tp);
                if (op != null)
                {
                    {
                        Vec3? res;
                        res = op.GetMeshData_Direction("OrthoVirtualPreparationAxis_" + tp.PartType.ToString(), true);
                        Vec3 axis = res ?? Vec3.Zero;
                        if (axis.isNaN_Or_Infinity == false && axis.isZeroVector == false)
                        { GC.KeepAlive(this); return axis; }
                    }
                }
                if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType) == false)
                {
                    var insOrg = t[ToothPartType.PreparationAdaptedToothModel];
                    if (insOrg != null)
                    {
                        Vec3? res;
                        res = insOrg.GetMeshData_Direction("VirtualPreparationAxis_" + tp.PartType.ToString(), true);
                        Vec3 axis = res ?? Vec3.Zero;
                        if (axis.isNaN_Or_Infinity == false && axis.isZeroVector == false)
                        { GC.KeepAlive(this); return axis; }
                    }
                }

                // NaN, not zero, signals that no axis is stored, so callers must test for NaN.
                return Vec3.NaN;
            }
            return Vec3.NaN;
        }

        /// <summary>
        /// sets a preparation axis for a given tooth.
        /// </summary>
        /// <param name="t">Tooth for which the axis is set</param>
        /// <param name="a">axis that is set</param>
        public virtual void SetAxisInsertionForTooth(Tooth t, Vec3 a)
        {
            var tp = GetPartForInput(t);
            // Without a preparation part nothing is stored and no error is raised.
            if (tp != null)
            {
                // Writes the same axis to every place GetAxisInsertionForTooth reads, so a later
                // get returns a from the first source. This also overwrites the part's
                // AxisOcclusal direction. a is not checked: a zero or NaN axis is stored, but the
                // getter skips it and falls through to the next source.
                tp.SetMeshData_Direction("VirtualPreparationAxis_" + tp.PartType.ToString(), a, true, true);
                tp.SetMeshData_Direction("AxisOcclusal", a, true, true);
                if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(tp.PartType) == false)
                {
                    var insOrg = t[ToothPartType.PreparationAdaptedToothModel];
                    if (insOrg != null)
                    {
                        insOrg.SetMeshData_Direction("VirtualPreparationAxis_" + tp.PartType.ToString(), a, true, true);
                    }
                }
                var op = DentalHelperLib.Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(tp);
                if (op != null)
                {
                    op.SetMeshData_Direction("OrthoVirtualPreparationAxis_" + tp.PartType.ToString(), a, true, true);
                }
            }
            GC.KeepAlive(this); return;
        }

        /// <summary>
        /// Method that is executed after all teeth had been processed.
        /// </summary>
        public override void FinalizeAction()
        {
            // Runs the finalize action per tooth here only when
            // TryRunFinalizeActionAvoidWindowsHangDetection returns false.
            if (TryRunFinalizeActionAvoidWindowsHangDetection() == false)
            {
                // 0 is passed instead of the thread maximum when MultithreadAction is off.
                int numThreads; if (MultithreadAction == true)
                { numThreads = NumberOfMaximumThreadsIgnoringCPUCount; }
                else
                { numThreads = 0; }
                // A collected error is rethrown only when a watchdog is attached and not
                // cancelled. After a cancellation, or without a watchdog, the error is not thrown
                // from here.
                IProcessor.RunOnTeeth(ApplicableTeeth, (o) => { LaunchFinalizeActionForTooth(o); }, numThreads); if (ProcessorException.Error == true && WatchDog != null && WatchDog.CancellationPending == false)
                { throw ProcessorException; }
            }
        }

        /// <summary>
        /// Method that returns a part that may limit shrinking if additional preparation limits are selected like the restoration as limitation.
        /// </summary>
        /// <param name="t">Tooth t that is processed.</param>
        public virtual ToothPart GetAdditionalOuterSurfaceLimitingPart(Tooth t)
        {
            // A limiting part is returned only when the restoration-as-limit setting is on. The
            // ortho-reduced target restorative part comes first. For non-ortho preparations,
            // ToothNotCutAway and then ToothCutAway stand in when that part is missing. An ortho
            // preparation without a reduced part yields null.
            if (ApplicationSettings.VirtualPreparationRestorationAsLimit)
            {
                var vpPart = GetPreparationPart(t);
                if (vpPart == null)
                { return null; }
                var part = DentalHelperLib.Ortho.DataManager.GetOrthoReducedToothTargetRestorativePart(t, vpPart, true);
                if (part == null)
                {
                    if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(vpPart.PartType) == false)
                    {
                        part = t[ToothPartType.ToothNotCutAway];
                        part = part ?? t[ToothPartType.ToothCutAway];
                        GC.KeepAlive(this); return part;
                    }
                }
                return part;
            }
            return null;
        }

        /// <summary>
        /// Calculates Pulpa Intrusion Check outlines parts
        /// </summary>
        /// <param name="teeth">list of teeth to process.</param>
        /// <param name="forceUpdate">
        /// if this is true, then the part is calculated again even if the based parts do not seem to have been changed.
        /// if this is not set and all parts exist, then the part is not recalculated.
        /// Set this to true when pulpa minimum distances have been changed.
        /// </param>
        /// <param name="wd">Watchdog of calculations, null allowed</param>
        /// <returns>List of new parts</returns>
        public static List<ToothPart> CreateOrUpdateGenerateVirtualPulpaProtectionZone(List<Tooth> teeth, bool forceUpdate, AsyncOperationWatchDog wd)
        {
            // A null list gives null, unlike the empty list returned when no tooth needs work.
            if (teeth == null)
            { return null; }
            List<ToothPart> newParts = new List<ToothPart>();
            List<Tooth> newTeeth = new List<Tooth>();
            foreach (var t in teeth)
            {
                // Enamel is preferred over the adapted tooth model as the base of the protection
                // zone.
                var basePart = t[ToothPartType.Enamel] ?? t[ToothPartType.PreparationAdaptedToothModel];
                var userInput = t[ToothPartType.VirtualPreparationBase];
                // A tooth is queued when a source exists and its zone is missing or forceUpdate is
                // set. The base part feeds PulpaProtectionZone, and VirtualPreparationBase feeds
                // UnavailableAreaSmallerPulpaProtectionZone.
                if ((basePart != null && (t[ToothPartType.PulpaProtectionZone] == null || forceUpdate == true))
                    || (userInput != null && (t[ToothPartType.UnavailableAreaSmallerPulpaProtectionZone] == null || forceUpdate == true)))
                {
                    newTeeth.Add(t);
                    continue;
                }
                else
                {
                    // Zones whose source part is gone are removed only for teeth that were not
                    // queued. Zones that still have a source and already exist stay untouched.
                    if (basePart == null)
                    { t.RemovePartByType(ToothPartType.PulpaProtectionZone); }
                    if (userInput == null)
                    { t.RemovePartByType(ToothPartType.UnavailableAreaSmallerPulpaProtectionZone); }
                }
            }
            if (newTeeth.Count == 0)
            { return newParts; }
            // Runs the per-tooth overload for each queued tooth, passing forceUpdate and the
            // watchdog along.
            newParts = IProcessor.RunFunctionOnObjects2<Tooth, bool, AsyncOperationWatchDog, ToothPart>(newTeeth, CreateOrUpdateGenerateVirtualPulpaProtectionZone, forceUpdate, wd);
            // Cancellation is checked once the run returns, and it raises UserBreakException
            // instead of returning parts.
            if (wd != null && wd.CancellationPending == true)
            { throw new UserBreakException(); }
            if (newParts != null && newParts.Count > 0)
            { return newParts; }
            return newParts;
        }

        /// <summary>
        /// calculates estimated tooth mass loss parts
        /// </summary>
        /// <param name="teeth">teeth</param>
        /// <param name="wd">WatchDog, can be null</param>
        /// <returns>generated parts</returns>
        public static List<ToothPart> CreateOrUpdateEstimatedToothMassLossParts(List<Tooth> teeth, AsyncOperationWatchDog wd)
        {
            if (teeth == null)
            { return null; }
            List<ToothPart> newParts = new List<ToothPart>();
            List<ToothPart> toothParts = new List<ToothPart>();
            foreach (var t in teeth)
            {
                bool hasVirPrep = false;
                // Only teeth with a preparation base, enamel or adapted tooth model are
                // considered. For all other teeth the ortho-reduced parts and their cut-away parts
                // are removed.
                if (t[ToothPartType.VirtualPreparationBase] != null || t[ToothPartType.Enamel] != null || t[ToothPartType.PreparationAdaptedToothModel] != null)
                {
                    foreach (var pStep in t.GetAllPartsByType(ToothPartTypeCollection.VirtualPreparations))
                    {
                        // A preparation counts when it has an ortho-reduced target restorative
                        // part. For non-ortho types it also counts when it maps to an adapted
                        // tooth model and the tooth has one.
                        var reducedPStepPart = DentalHelperLib.Ortho.DataManager.GetOrthoReducedToothTargetRestorativePart(t, pStep, null);
                        if (reducedPStepPart != null)
                        {
                            hasVirPrep = true;
                            toothParts.Add(pStep);
                        }
                        else
                        {
                            if (ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(pStep.PartType) == false)
                            {
                                var pType = pStep.PartType;
                                if (ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.ContainsKey(pType) && t[ToothPartType.PreparationAdaptedToothModel] != null)
                                {
                                    hasVirPrep = true;
                                    toothParts.Add(pStep);
                                }
                            }
                        }
                    }

                    // PreparationEdit is always measured when present, and the ortho-reduced parts
                    // are then kept even if no preparation counted.
                    if (t[ToothPartType.PreparationEdit] != null)
                    {
                        toothParts.Add(t[ToothPartType.PreparationEdit]);
                    }
                    else
                    {
                        if (hasVirPrep == true)
                        { }
                        else
                        {
                            // With no counted preparation and no PreparationEdit, the
                            // ortho-reduced and ortho-reduced cut-away parts are removed.
                            t.RemovePartByType(ToothPartTypeCollection.OrthoReducedParts);
                            t.RemovePartByType(ToothPartTypeCollection.OrthoReducedCutAwayParts);
                        }
                    }
                }
                else
                {
                    t.RemovePartByType(ToothPartTypeCollection.OrthoReducedParts);
                    t.RemovePartByType(ToothPartTypeCollection.OrthoReducedCutAwayParts);
                }
            }
            if (toothParts.Count == 0)
            { return newParts; }
            // Runs the per-part overload over the parts of all teeth at once, and one tooth may
            // contribute several parts.
            newParts = IProcessor.RunFunctionOnObjects1<ToothPart, AsyncOperationWatchDog, ToothPart>(toothParts, CreateOrUpdateEstimatedToothMassLossParts, wd);
            // Cancellation is checked once the run returns, and it raises UserBreakException
            // instead of returning parts.
            if (wd != null && wd.CancellationPending == true)
            { throw new UserBreakException(); }
            if (newParts != null && newParts.Count > 0)
            { return newParts; }
            return newParts;
        }

        private AsyncOperationWatchDog m_WatchDog;

        public virtual AsyncOperationWatchDog WatchDog { get => m_WatchDog; set => m_WatchDog = value; }
    }
}
