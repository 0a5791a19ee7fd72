/*
 * Six processors specialise the virtual preparation margin step by crown or veneer, and by whether
 * they work on a plain scan, on the base arch only, or on the segmented ortho planning scan. Each
 * constructor sets TargetPreparationType, which the base class uses to pick the part to generate,
 * the modified part it reports and the key under which the insertion axis is stored. Base
 * constructors run first, so the assignment in the most derived constructor is the one that holds.
 * Each subclass's automatic-show hook returns true or false from the tooth's reconstruction type,
 * and the base IsApplicableTooth uses that result to filter and rank teeth.
 */
using System;
using System.Linq;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// Generates the veneer preparation part and offers it automatically only for teeth whose
    /// reconstruction type is Veneer.
    /// </summary>
    public class VirtualPreparationMarginForVeneerProcessor : VirtualPreparationMarginProcessor
    {
        public VirtualPreparationMarginForVeneerProcessor()
            : base()
        {
            // Replaces the base default of null, under which CrownPreparation would be generated
            // and both preparation types reported as modified.
            this.TargetPreparationType = ToothPartType.VeneerPreparation;
        }

        /// <summary>
        /// Returns false instead of the base null for non-veneer teeth, so IsApplicableTooth can
        /// reject them when VirtualPreparationLimitReconsructionType applies, or cap their priority
        /// at 0 otherwise.
        /// </summary>
        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            if (t.ReconstructionType != ReconstructionType.Veneer)
                return false;

            return true;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Same input set as the base class: the base arch and the intraoral scan.
            return new ToothPartTypeCollection(ToothPartType.BaseArch, ToothPartType.IntraOralScan);
        }
    }

    public class VirtualPreparationMarginForCrownProcessor : VirtualPreparationMarginProcessor
    {
        public VirtualPreparationMarginForCrownProcessor()
            : base()
        {
            this.TargetPreparationType = ToothPartType.CrownPreparation;
        }

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            // Crown and AnatomicCrown both count as crowns; every other reconstruction type yields
            // false.
            var ct = new ReconstructionTypeCollection(new ReconstructionType[] { ReconstructionType.Crown, ReconstructionType.AnatomicCrown });
            if (!ct.Contains(t.ReconstructionType))
                return false;

            return true;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BaseArch, ToothPartType.IntraOralScan);
        }
    }

    /// <summary>
    /// Applies the same veneer rule as its parent but reads only the base arch as input.
    /// </summary>
    public class OrthoVirtualPreparationMarginForVeneerProcessor : VirtualPreparationMarginForVeneerProcessor
    {
        public OrthoVirtualPreparationMarginForVeneerProcessor()
            : base()
        {
            this.TargetPreparationType = ToothPartType.VeneerPreparation;
        }

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            if (t.ReconstructionType != ReconstructionType.Veneer)
                return false;

            return true;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Drops IntraOralScan, so a tooth with only an intraoral scan has no input part here.
            return new ToothPartTypeCollection(ToothPartType.BaseArch);
        }
    }

    public class OrthoVirtualPreparationMarginForCrownProcessor : VirtualPreparationMarginForCrownProcessor
    {
        public OrthoVirtualPreparationMarginForCrownProcessor()
            : base()
        {
            this.TargetPreparationType = ToothPartType.CrownPreparation;
        }

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            var ct = new ReconstructionTypeCollection(new ReconstructionType[] { ReconstructionType.Crown, ReconstructionType.AnatomicCrown });
            if (!ct.Contains(t.ReconstructionType))
                return false;

            return true;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.BaseArch);
        }
    }

    /// <summary>
    /// Works on the segmented ortho planning scan and produces the veneer part for the ortho plan.
    /// </summary>
    public class OrthoVirtualPreparationMarginForOrthoPlanVeneerProcessor : OrthoVirtualPreparationMarginForVeneerProcessor
    {
        public OrthoVirtualPreparationMarginForOrthoPlanVeneerProcessor()
            : base()
        {
            // Runs after both parent constructors, so VeneerOrthoPlanning replaces
            // VeneerPreparation; the axis key then becomes
            // "VirtualPreparationAxis_VeneerOrthoPlanning".
            this.TargetPreparationType = ToothPartType.VeneerOrthoPlanning;
        }

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            if (t.ReconstructionType != ReconstructionType.Veneer)
                return false;

            return true;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // IsApplicableTooth rejects this input when the session option
            // InteractiveSessionIncludeOrthoPlans is false.
            return new ToothPartTypeCollection(ToothPartType.IntraOralScanSegmentedOrthoPlanning);
        }
    }

    public class OrthoVirtualPreparationMarginForOrthoPlanCrownProcessor : OrthoVirtualPreparationMarginForCrownProcessor
    {
        public OrthoVirtualPreparationMarginForOrthoPlanCrownProcessor()
            : base()
        {
            // Overrides CrownPreparation from the parent constructors, so the crown ortho planning
            // part is generated and reported as modified.
            this.TargetPreparationType = ToothPartType.CrownOrthoPlanning;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.IntraOralScanSegmentedOrthoPlanning);
        }

        public override bool? AllowShowAutomaticallyInWizardOrWhenClickedOnBackgroundOrMultipleTeethForThisTooth(Tooth t)
        {
            var ct = new ReconstructionTypeCollection(new ReconstructionType[] { ReconstructionType.Crown, ReconstructionType.AnatomicCrown });
            if (!ct.Contains(t.ReconstructionType))
                return false;

            return true;
        }
    }
}
