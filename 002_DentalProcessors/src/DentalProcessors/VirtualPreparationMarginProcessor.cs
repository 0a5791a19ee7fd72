/*
 * Decides which teeth get a virtual preparation margin, and after the action stores the insertion
 * axis on the generated part and attaches that part to the scanned input part. GetApplicableTeeth
 * runs the base selection and then may drop the priority. IsApplicableTooth filters each tooth by
 * ortho status, the jaw's treatment plan options and the subclass hook AllowShow…ForThisTooth, and
 * sets the tooth priority. TargetPreparationType is the one shared setting: it decides the
 * modified part type and the generated part type. The axis is stored as mesh data under
 * "VirtualPreparationAxis_" plus the part type, so Get/SetAxisInsertionForTooth and
 * FinalizeActionForTooth read and write the same key.
 */
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using static DentalData.Config;
using DentalConfig;
using DentalHelperLib.Ortho;

namespace DentalProcessors
{
	public class VirtualPreparationMarginProcessor : PreparationMarginProcessor
	{
        public VirtualPreparationMarginProcessor()
        {
            m_DongleModuleID = 43;
            this.ControlTypeName = "DentalProcessorControls.VirtualPreparation.VirtualPreparationMarginProcessorControl";
			this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
		}

		/// <summary>
		/// activatedModules is not consulted: the result is true only when planning mode is on and
		/// the DLL supports it, otherwise false, never null.
		/// </summary>
		public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
		{
			if (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
				return true;
			return false;
		}

        /// <summary>
        /// Null here means GetModifiedParts reports both crown and veneer and
        /// DetermineGenerateToothPartType falls back to crown; subclass constructors set it, and
        /// the most derived constructor's value wins.
        /// </summary>
        public ToothPartType? TargetPreparationType = null;

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection teethPartTypes = new ToothPartTypeCollection(
                DentalData.ToothPartType.Dentin, DentalData.ToothPartType.Enamel
                );

			return teethPartTypes;
        }

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// A set target narrows the modified parts to exactly that one type.
			if (TargetPreparationType != null)
				return new ToothPartTypeCollection(TargetPreparationType.Value);

			ToothPartTypeCollection mparts = new ToothPartTypeCollection(
				DentalData.ToothPartType.VirtualPreparationCrown, DentalData.ToothPartType.VirtualPreparationVeneer
			);

			return mparts;
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			ToothPartTypeCollection mparts = new ToothPartTypeCollection(
				DentalData.ToothPartType.VirtualPreparationMarginMarker, DentalData.ToothPartType.VirtualPreparationMarginMarkerExtended, DentalData.ToothPartType.VirtualPreparationMarginMarkerFromBone
			);

			return mparts;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			// A null list comes back as null and an empty list as itself, so callers must handle
			// both.
			if (tryTeeth == null || tryTeeth.Count == 0)
				return tryTeeth;

            if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
                return new List<Tooth>();

            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// Only the jaw of the first tooth is checked, and a null trigger flag counts as not
			// triggered, so the priority drops to 0.
			if (!ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || (ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser && true != tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser))
                priority = 0; // lowest priority.., allow for example crown processor to work...
            return applicableTeeth;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (tryTeeth == null || tryTeeth.Count == 0)
                return false;

            if (t == null)
                return false;

            // A tooth without one of GetInputParts' part types is rejected before any option or
            // priority logic runs.
            var part = GetPartForInput(t);
            if (part == null)
                return false;

            bool? orthoRestorativeTooth = DentalHelperLib.Ortho.DataManager.IsOrthoRestorativeTooth(t);
            // A null ortho answer counts as true, so only an explicit false rejects the tooth.
            if (!orthoRestorativeTooth.GetValueOrDefault(true))
                return false;

            var partType = DetermineGenerateToothPartType(t);

            Jaw jaw = t.Jaw;
            // With no options every filter is skipped, and null flags inside the options also
            // count as include.
            if (jaw.TreatmentPlanOptions!= null)
            {
                var treatmentPlanOptions = jaw.TreatmentPlanOptions;
                if (!treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault(true))
                {
                    if (part.PartType == ToothPartType.VirtualPreparationOrthoPlan)
                        return false;
                }
                if (!treatmentPlanOptions.InteractiveSessionIncludeInitialSituation.GetValueOrDefault(true))
                {
                    if (part.PartType == ToothPartType.Dentin || part.PartType == ToothPartType.Enamel)
                        return false;
                }
                if (!treatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
                {
                    // These checks use the generated part type, while the two above use the input
                    // part type; for example, an input part of Dentin with IncludeInitialSituation
                    // false is rejected.
                    if (ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan.Contains(partType))
                        return false;
                }
                // Turning off restorations also excludes crown and veneer targets, even when
                // IncludeCrown or IncludeVeneer is unset.
                if (!treatmentPlanOptions.InteractiveSessionIncludeCrown.GetValueOrDefault(true) || !treatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
                {
                    if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns.Contains(partType))
                        return false;
                }
                if (!treatmentPlanOptions.InteractiveSessionIncludeVeneer.GetValueOrDefault(true) || !treatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
                {
                    if (ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers.Contains(partType))
                        return false;
                }
            }

            bool? allowThis = AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(t);

            // A direct single-tooth click with a start location, outside the wizard, lets a
            // disallowed tooth through when IgnoreWhenDirectlyClicked is set; it then only loses
            // priority below.
            if (ApplicationSettings.VirtualPreparationLimitReconsructionType)
                if (CalculateApplicableTeethForWizard == true || StartLocationInfo == null || tryTeeth.Count > 1 || (ApplicationSettings.VirtualPreparationLimitReconsructionType && !ApplicationSettings.VirtualPreparationLimitReconsructionTypeIgnoreWhenDirectlyClicked))
                {
                    if (allowThis == false)
                        return false;
                }

            // A hook result of null or false caps the priority at 0, and the tooth still returns
            // true; true raises it to HighPriority only if the generated part does not exist yet,
            // otherwise the caller's value stays.
            if (allowThis != true)
            {
                // am Such-Workflow teilnehmen zwecks Ausgrauen
                if (toothPriority > 0)
                    toothPriority = 0;
            }
            else if (t[partType] == null)
                toothPriority = HighPriority;


            // Runs last, so it overrides the HighPriority set above; unlike GetApplicableTeeth it
            // checks this tooth's own jaw.
            if (!ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || (ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser && true != jaw.VirtualPreparationWorkflowTriggeredByUser))
                toothPriority = 0; // lowest priority.., allow for example crown processor to work...

            return true;
        }

        public override void FinalizeActionForTooth(Tooth t)
		{
			base.FinalizeActionForTooth(t);

			// The base finalize always runs, but axis and parenting work happens only for the
			// tooth currently being processed.
			if (this.CurrentTooth!=t)
				return;

			var part = t[this.DetermineGenerateToothPartType(t)];
			if (part != null)
			{
				part.AxisOcclusal = GetAxisInsertionForTooth(t);

                // GetAxisInsertionForTooth returns NaN when there is no input part, and then the
                // tooth's own occlusal axis is used.
                if (part.AxisOcclusal.isNaN_Or_Infinity || part.AxisOcclusal.isZeroVector)
                {
                    // in ortho we set main axis of tooth as axis of insertion..:
                    part.AxisOcclusal = t.AxisOcclusal;
                }

                var dir = part.AxisOcclusal;

				// The axis is written under both the type-specific key and "AxisOcclusal", so
				// later reads through either key agree.
				part.SetMeshData_Direction("VirtualPreparationAxis_" + part.PartType.ToString(), dir, preventNotifications: true, parentPropertyChanged: true);

				part.SetMeshData_Direction("AxisOcclusal", part.AxisOcclusal, preventNotifications: true, parentPropertyChanged: true);

                // Detached first in every case; the re-attach below happens only for an ortho
                // plan, dentin or enamel search part.
                part.ChildObjectRemoveFromParent();
                if (SearchPart != null)
                {
                    if (SearchPart.PartType == ToothPartType.VirtualPreparationOrthoPlan || SearchPart.PartType == ToothPartType.Dentin || SearchPart.PartType == ToothPartType.Enamel)
                    {
                        var st = part.Tooth;
                        // A mismatch is only reported, and the matrix copy and re-parenting still
                        // run.
                        if (SearchPart.Tooth != st || SearchPart.Tooth != t)
                            ErrorReporting.HandleException(new Exception("Tooth mismatch"));
                        // The scan-data matrix is copied before the part goes under SearchPart, so
                        // it carries the same placement value as its new parent.
                        var meshmatrix = SearchPart.GetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix");
                        part.SetMeshData_Matrix4("OrthoToothModelFromScanDataMatrix", meshmatrix);
                        part.ChildObjectRemoveFromParent();
                        SearchPart.ChildObjectAdd(part);
                        if (ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly)
                        {
                            part.DrawStyle3D = DrawStyle3D.OutlineBoundaryOnly;
                            // The thickness is applied only when it is a positive number; NaN or
                            // zero leaves the part's current thickness.
                            if (!double.IsNaN(ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness) && ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness>0)
                                part.LineThickness = ApplicationSettings.VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness;
                        }
                        part.IsMouseCollider = MouseColliderState.ColliderType_VisualHullConvex;
                    }
                }

                // Removes the minimum thickness marker that belongs to this generated part type.
                t.RemovePartByType(MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForBottomType(part.PartType));
			}
		}

		public override bool IsAxisInsertionDefinedForTooth(Tooth t) // overwritten for auto
		{
			// An explicitly defined axis wins; otherwise the resolved axis counts only when it is
			// finite and non-zero.
			if (t.AxisInsertionDefined)
				return true;

        var dir = GetAxisInsertionForTooth(t);
			return !dir.isNaN_Or_Infinity && !dir.isZeroVector;
		}

        /// <summary>
        /// Null means no opinion: IsApplicableTooth then caps the priority at 0 but never rejects
        /// the tooth because of it.
        /// </summary>
        public virtual bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
			return null;
        }


		public override ToothPartType DetermineGenerateToothPartType(Tooth t)
		{
			return TargetPreparationType ?? DentalData.ToothPartType.VirtualPreparationCrown;
		}

		public override Vec3 GetAxisInsertionForTooth(Tooth t)
		{
			var part = GetPartForInput(t);
			if (part != null)
			{
				// Missing mesh data becomes Vec3.Zero, which fails the check and falls through to
				// the ortho segmentation axis, then to the part's own axis, which is returned
				// unchecked.
				Vec3 res=part.GetMeshData_Direction("VirtualPreparationAxis_" + this.DetermineGenerateToothPartType(t).ToString()) ?? Vec3.Zero;
				if (!res.isNaN_Or_Infinity && !res.isZeroVector)
					return res;

                res = part.GetMeshData_Direction("OrthoSegmentedToothOcclusalAxis") ?? Vec3.Zero;
                if (!res.isNaN_Or_Infinity && !res.isZeroVector)
                    return res;

                //! possibly problems if VirtualPrep part is already created!!
                return part.AxisOcclusal;
			}
			return Vec3.NaN;
		}

        public override void SetAxisInsertionForTooth(Tooth t, Vec3 a)
        {
			// Writes to the input part, where GetAxisInsertionForTooth reads first, so a set axis
			// is returned on the next get.
			var part = GetPartForInput(t);
			if (part != null)
			{

                part.SetMeshData_Direction("VirtualPreparationAxis_" + this.DetermineGenerateToothPartType(t).ToString(), a, preventNotifications: true, parentPropertyChanged: true);
			}

            // The generated part, when already present, gets the axis under both keys and in its
            // AxisOcclusal property, matching what FinalizeActionForTooth writes.
            var meshdata = t[this.DetermineGenerateToothPartType(t)];
            if (meshdata != null)
            {
                meshdata.SetMeshData_Direction("VirtualPreparationAxis_" + meshdata.PartType.ToString(), a, preventNotifications: true, parentPropertyChanged: true);
                meshdata.SetMeshData_Direction("AxisOcclusal", a, preventNotifications: true, parentPropertyChanged: true);
                meshdata.AxisOcclusal = a;
            }
		}

    }
}
