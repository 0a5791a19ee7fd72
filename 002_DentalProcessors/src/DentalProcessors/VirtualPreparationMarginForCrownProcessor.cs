/*
 * Crown variant plus ortho subclasses for both crowns and veneers. They differ only in the target
 * part type, the allowed reconstruction types and the input part. The Ortho classes repeat their
 * parent's target and filter unchanged, while the OrthoPlan classes read from the
 * VirtualPreparationOrthoPlan part instead of dentin or enamel. Each constructor runs after its
 * base constructor, so the most derived TargetPreparationType wins; for example, OrthoPlanVeneer
 * goes through Veneer, then Veneer again, and ends at VirtualPreparationOrthoPlanVeneer.
 */
using DentalBaseDotNet;
using System;
using System.Linq;
using DentalData;
using DentalConfig;

namespace DentalProcessors
{
    public class VirtualPreparationMarginForCrownProcessor : VirtualPreparationMarginProcessor
    {
		public VirtualPreparationMarginForCrownProcessor()
		{
			TargetPreparationType = ToothPartType.VirtualPreparationCrown;
		}

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            // LabialShell appears in both the crown and the veneer lists, so a labial shell tooth
            // is allowed by both processors.
            if (!new ReconstructionTypeCollection(ReconstructionType.SingleCrown, ReconstructionType.CrownWithTempCrown, ReconstructionType.LabialShell).Contains(t.ReconstructionType))
                return false;
            return true;
        }

		public override ToothPartTypeCollection GetInputParts()
		{
            ToothPartTypeCollection teethPartTypes = new ToothPartTypeCollection(
                DentalData.ToothPartType.Dentin, DentalData.ToothPartType.Enamel
                );

            return teethPartTypes;
		}
	}

    /// <summary>
    /// Behaves like VirtualPreparationMarginForVeneerProcessor: same target, same filter, same
    /// input parts.
    /// </summary>
    public class OrthoVirtualPreparationMarginForVeneerProcessor : VirtualPreparationMarginForVeneerProcessor
    {
        public OrthoVirtualPreparationMarginForVeneerProcessor()
        {
            TargetPreparationType = ToothPartType.VirtualPreparationVeneer;
        }

		public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
		{
			if (!new ReconstructionTypeCollection(ReconstructionType.Veneer, ReconstructionType.LabialShell).Contains(t.ReconstructionType))
				return false;
			return true;
		}

		public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection teethPartTypes = new ToothPartTypeCollection(
                DentalData.ToothPartType.Dentin, DentalData.ToothPartType.Enamel
                );

            return teethPartTypes;
        }
    }

    /// <summary>
    /// Behaves like VirtualPreparationMarginForCrownProcessor: same target, same filter, same input
    /// parts.
    /// </summary>
    public class OrthoVirtualPreparationMarginForCrownProcessor : VirtualPreparationMarginForCrownProcessor
    {
        public OrthoVirtualPreparationMarginForCrownProcessor()
        {
            TargetPreparationType = ToothPartType.VirtualPreparationCrown;
        }
		public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
		{
			if (!new ReconstructionTypeCollection(ReconstructionType.SingleCrown, ReconstructionType.CrownWithTempCrown, ReconstructionType.LabialShell).Contains(t.ReconstructionType))
				return false;
			return true;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection teethPartTypes = new ToothPartTypeCollection(
				DentalData.ToothPartType.Dentin, DentalData.ToothPartType.Enamel
				);

			return teethPartTypes;
		}
	}


    public class OrthoVirtualPreparationMarginForOrthoPlanVeneerProcessor : OrthoVirtualPreparationMarginForVeneerProcessor
    {
        public OrthoVirtualPreparationMarginForOrthoPlanVeneerProcessor()
        {
            // Because a target is set, GetModifiedParts reports only this type, and
            // IsApplicableTooth rejects every tooth when ortho plans are excluded from the
            // interactive session.
            TargetPreparationType = ToothPartType.VirtualPreparationOrthoPlanVeneer;
        }
        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            if (!new ReconstructionTypeCollection(ReconstructionType.Veneer, ReconstructionType.LabialShell).Contains(t.ReconstructionType))
                return false;
            return true;
        }

		public override ToothPartTypeCollection GetInputParts()
		{
			// Teeth without a VirtualPreparationOrthoPlan part are rejected in IsApplicableTooth,
			// because GetPartForInput finds nothing to work from.
			return new ToothPartTypeCollection(DentalData.ToothPartType.VirtualPreparationOrthoPlan);
		}
	}

    public class OrthoVirtualPreparationMarginForOrthoPlanCrownProcessor : OrthoVirtualPreparationMarginForCrownProcessor
    {
        public OrthoVirtualPreparationMarginForOrthoPlanCrownProcessor()
        {
            // The generated crown type differs from the plain crown, so an existing
            // VirtualPreparationCrown does not block HighPriority here.
            TargetPreparationType = ToothPartType.VirtualPreparationOrthoPlanCrownFromOrthoPlan;
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(DentalData.ToothPartType.VirtualPreparationOrthoPlan);
        }

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            if (!new ReconstructionTypeCollection(ReconstructionType.SingleCrown, ReconstructionType.CrownWithTempCrown, ReconstructionType.LabialShell).Contains(t.ReconstructionType))
                return false;
            return true;
        }
	}
}
