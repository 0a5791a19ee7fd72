/*
 * Decides which teeth the virtual preparation margin step applies to and at what priority, then
 * fixes up the generated part's insertion axis, parent and display after each tooth's action.
 * Teeth are filtered by configuration flags, by the jaw's TreatmentPlanOptions and by the subclass
 * hook AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth. That
 * hook also affects the priority they receive. TargetPreparationType drives GetModifiedParts,
 * DetermineGenerateToothPartType and the mesh-data key "VirtualPreparationAxis_" plus the part
 * type. SetAxisInsertionForTooth writes the axis under that key. GetAxisInsertionForTooth reads it
 * back with fallbacks, and FinalizeActionForTooth copies the result onto the generated part.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib.HelperClasses.CriticalStructures;
using DentalHelperLib.HelperClasses.VirtualPreparationMarginHelper;
using DentalHelperLib.Ortho;

namespace DentalProcessors
{
    public class VirtualPreparationMarginProcessor : PreparationMarginProcessor
    {
        /// <summary>
        /// Null means unset: DetermineGenerateToothPartType then falls back to CrownPreparation,
        /// and GetModifiedParts lists both crown and veneer preparations.
        /// </summary>
        public ToothPartType? TargetPreparationType;

        /// <summary>
        /// Ignores activatedModules and returns true only when both the planning-mode setting and
        /// DLL support are on, otherwise false, never null.
        /// </summary>
        public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            if (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
                return true;
            return false;
        }

        public VirtualPreparationMarginProcessor()
            : base()
        {
            m_DongleModuleID = 43;
            ControlTypeName = "DentalProcessorControls.VirtualPreparation.VirtualPreparationMarginProcessorControl";
            TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BaseArch, ToothPartType.IntraOralScan);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            if (TargetPreparationType.HasValue)
                return new ToothPartTypeCollection(TargetPreparationType.Value);
            return new ToothPartTypeCollection(ToothPartType.CrownPreparation, ToothPartType.VeneerPreparation);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // FinalizeActionForTooth removes the marker that matches the generated part type,
            // which is why these markers are declared as modified indirectly.
            return new ToothPartTypeCollection(ToothPartType.MinThicknessMarkerCrownVirtualPreparation, ToothPartType.MinThicknessMarkerVeneerVirtualPreparation, ToothPartType.MinThicknessMarkerCrownDefinitivePreparation);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty list is returned unchanged (null stays null), before the support
            // check is made.
            if ((tryTeeth == null)||(tryTeeth.Count == 0))
                return tryTeeth;

            // Without support the answer is an empty list, whatever teeth were offered.
            if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
                return new List<Tooth>();

            // The base result is kept as is; only the priority may be changed below.
            var ret = base.GetApplicableTeeth(tryTeeth, ref priority);

            // The default priority survives only in planning mode, and only when either the
            // user-trigger setting is off or the first tooth's jaw flag is exactly true. Example:
            // mode on, setting on, flag null gives priority 0. The jaw of tryTeeth[0] alone is
            // consulted.
            if (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode &&
                (!Config.ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser ||
                    (tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser == true))
                )
            {
                //default priority
            }
            else
            {
                priority = 0;
            }

            return ret;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if ((tryTeeth == null) || (tryTeeth.Count == 0))
                return false;

            if (t == null)
                return false;

            // A tooth without an input part of the types this processor reads is not applicable.
            ToothPart segment = GetPartForInput(t);
            if (segment == null)
                return false;

            var isOrthoreviousRestorativeTooth = DataManager.IsOrthoRestorativeTooth(t);
            // Only an explicit false from IsOrthoRestorativeTooth rejects the tooth.
            if (isOrthoreviousRestorativeTooth == false)
                return false;

            // This is the part this processor would generate; the session filters and the
            // high-priority check below both test it.
            var effectivePartType = this.DetermineGenerateToothPartType(t);

            //check sesion criteria
            var jaw = t.Jaw;
            var op = jaw.TreatmentPlanOptions;
            // Without TreatmentPlanOptions on the jaw, none of the session filters apply.
            if (op != null)
            {
                // `!X == true` parses as `(!X) == true`, so each of these filters fires only when
                // its option is false.
                if (!op.InteractiveSessionIncludeOrthoPlans == true && segment.PartType == ToothPartType.IntraOralScanSegmentedOrthoPlanning)
                    return false;

                // When the initial situation is excluded, teeth whose input is the base arch or
                // the intraoral scan are rejected.
                if (!op.InteractiveSessionIncludeInitialSituation == true)
                    if ((segment.PartType == ToothPartType.BaseArch) || (segment.PartType == ToothPartType.IntraOralScan))
                        return false;

                if (!op.InteractiveSessionIncludeRestorations == true)
                {
                    if (ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(effectivePartType))
                        return false;
                }

                // Crown parts are excluded when either crowns or restorations are switched off;
                // veneers below follow the same rule.
                if ((!op.InteractiveSessionIncludeCrown == true) || (!op.InteractiveSessionIncludeRestorations == true))
                {
                    if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(effectivePartType))
                        return false;
                }

                if ((!op.InteractiveSessionIncludeVeneer == true) || (!op.InteractiveSessionIncludeRestorations == true))
                {
                    if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(effectivePartType))
                        return false;
                }
            }

            // The base hook yields null; the crown and veneer subclasses yield true or false.
            bool? automatically = this.AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(t);

            if (Config.ApplicationSettings.VirtualPreparationLimitReconsructionType)
            {
                // A false hook result rejects the tooth in the wizard, with no start location,
                // with several teeth, or when the ignore-when-clicked setting is off. A single
                // directly clicked tooth survives only when that setting is on.
                if ((CalculateApplicableTeethForWizard == true) || (StartLocationInfo == null) || (tryTeeth.Count > 1) ||
                    (Config.ApplicationSettings.VirtualPreparationLimitReconsructionType &&
                        !Config.ApplicationSettings.VirtualPreparationLimitReconsructionTypeIgnoreWhenDirectlyClicked))
                {
                    if (automatically == false)
                    {
                        return false;
                    }
                }
            }
            
            // A false or null hook result caps a positive priority at 0 and keeps a negative one.
            // A true result raises it to HighPriority only if the tooth lacks the generated part,
            // otherwise the incoming priority stays.
            if (automatically != true)
            {
                if (toothPriority > 0)
                    toothPriority = 0;
            }
            else
            {
                ToothPart seg = t[effectivePartType];
                if (seg == null)
                {
                    toothPriority = HighPriority; //show with high priority
                }
            }
                        

            // Same planning-mode rule as in GetApplicableTeeth, but applied to this tooth's jaw;
            // it can reset even a HighPriority set above to 0.
            if (Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode &&
                (!Config.ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser ||
                    (jaw.VirtualPreparationWorkflowTriggeredByUser == true))
                )
            {
                //default priority
            }
            else
            {
                toothPriority = 0;
            }

            // An applicable tooth is still reported as true when its priority was lowered to 0.
            return true;
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);

            // The base action runs for every tooth; the post-processing below runs only for the
            // current tooth.
            if (!ReferenceEquals(CurrentTooth, t))
                return;

            var segm = t[this.DetermineGenerateToothPartType(t)];
            if (segm != null)
            {
                // The axis comes from the input part's fallback chain; a missing input part gives
                // NaN, and then the tooth's own occlusal axis is used.
                var axisInsertion = GetAxisInsertionForTooth(t);
                segm.AxisOcclusal = axisInsertion;

                if (segm.AxisOcclusal.isNaN_Or_Infinity || segm.AxisOcclusal.isZeroVector)
                {
                    segm.AxisOcclusal = t.AxisOcclusal;
                }

                var axis_ = segm.AxisOcclusal;
                // The axis is stored on the generated part under both the type-specific key and
                // "AxisOcclusal".
                segm.SetMeshData_Direction("VirtualPreparationAxis_" + segm.PartType.ToString(), axis_);

                var axis = segm.AxisOcclusal;
                segm.SetMeshData_Direction("AxisOcclusal", axis);

                // The part is detached here and is reattached under SearchPart only for the three
                // scan input types below; in every other case it stays detached.
                segm.ChildObjectRemoveFromParent();

                if (SearchPart != null)
                {
                    if (SearchPart.PartType == ToothPartType.IntraOralScanSegmentedOrthoPlanning || SearchPart.PartType == ToothPartType.BaseArch
                        || SearchPart.PartType == ToothPartType.IntraOralScan)
                    {
                        var tt = segm.Tooth;
                        // A mismatch is reported through ErrorReporting, but reparenting still
                        // goes ahead.
                        if (!ReferenceEquals(SearchPart.Tooth, tt) || !ReferenceEquals(SearchPart.Tooth, t))
                            ErrorReporting.HandleException(new Exception("Tooth mismatch"));

                        // The scan part's matrix is copied onto the generated part before it
                        // becomes that part's child.
                        var m = SearchPart.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix");
                        segm.SetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix", m);

                        segm.ChildObjectRemoveFromParent();
                        SearchPart.ChildObjectAdd(segm);

                        if (Config.ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly)
                        {
                            segm.DrawStyle3D = DrawStyle3D.BoundaryLinesOnly;
                            // The configured thickness applies only when it is a number greater
                            // than zero; otherwise the part keeps its current thickness.
                            if(!Double.IsNaN(Config.ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness) 
                                && Config.ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness > 0)
                            {
                                segm.LineThickness = Config.ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness;
                            }
                        }

                        segm.IsMouseCollider = MouseColliderState.AllTermsInParentRequired;
                    }
                }

                // The min thickness marker for the generated part's type is removed whenever that
                // part exists, whether or not it was reparented.
                var mt = MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForBottomType(segm.PartType);
                t.RemovePartByType(mt);
            }
        }

        public override bool IsAxisInsertionDefinedForTooth(Tooth t)
        {
            // The explicit flag wins; failing that, any finite non-zero axis from
            // GetAxisInsertionForTooth counts as defined.
            if (t.AxisInsertionDefined == true)
                return true;

            var a = GetAxisInsertionForTooth(t);
            if (!(a.isNaN_Or_Infinity || a.isZeroVector))
                return true;

            return false;
        }

        public virtual bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            // The null default neither rejects a tooth nor raises its priority; IsApplicableTooth
            // caps a positive priority at 0.
            return null;
        }

        public override ToothPartType DetermineGenerateToothPartType(Tooth t)
        {
            return this.TargetPreparationType ?? ToothPartType.CrownPreparation;
        }

        public override Vec3 GetAxisInsertionForTooth(Tooth t)
        {
            var segm = GetPartForInput(t);
            if (segm != null)
            {
                // Keys that are missing become the zero vector and fall through the chain. The
                // order is the type-specific key, then "OrthoSegmentedToothOcclusalAxis", then the
                // part's AxisOcclusal, which is returned without a further check.
                var axis_ = segm.GetMeshData_Direction("VirtualPreparationAxis_" + this.DetermineGenerateToothPartType(t).ToString(), true) ?? Vec3.Zero;

                if (axis_.isNaN_Or_Infinity || axis_.isZeroVector)
                {
                    var axisVPM = segm.GetMeshData_Direction("OrthoSegmentedToothOcclusalAxis", true) ?? Vec3.Zero;
                    axis_ = axisVPM;
                }

                if (axis_.isNaN_Or_Infinity || axis_.isZeroVector)
                {
                    var axis = segm.AxisOcclusal;
                    axis_ = axis;
                }

                return axis_;
            }

            // NaN signals that there is no input part; callers test it with isNaN_Or_Infinity.
            return Vec3.NaN;
        }

        public override void SetAxisInsertionForTooth(Tooth t, Vec3 axis)
        {
            var segm = GetPartForInput(t);
            if (segm != null)
            {
                // The axis is written to the input part, where GetAxisInsertionForTooth reads it.
                // If there is no input part, later reads fall back to NaN.
                segm.SetMeshData_Direction("VirtualPreparationAxis_" + this.DetermineGenerateToothPartType(t).ToString(), axis);
            }

            var segm2 = t[this.DetermineGenerateToothPartType(t)];
            if (segm2 != null)
            {
                // The generated part, if present, receives the axis under its type key, under
                // "AxisOcclusal" and in its AxisOcclusal property.
                segm2.SetMeshData_Direction("VirtualPreparationAxis_" + segm2.PartType.ToString(), axis);

                segm2.SetMeshData_Direction("AxisOcclusal", axis);
                segm2.AxisOcclusal = axis;
            }
        }
    }
}
