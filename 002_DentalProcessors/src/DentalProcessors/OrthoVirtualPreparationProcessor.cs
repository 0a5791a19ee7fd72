/*
 * Decides which teeth may get a virtual preparation for a crown or veneer during ortho restorative
 * planning, and keeps the insertion axis of that preparation. The class itself names no input or
 * result part types, and subclasses supply them. IsApplicableTooth finds the tooth's input part
 * through GetPreparationPart and then applies the jaw's treatment plan options. The axis is
 * written under three mesh-data keys and read back from them in a fixed fallback order. A change
 * to the key strings must therefore be made in both SetAxisInsertionForTooth and
 * GetAxisInsertionForTooth.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
  public class OrthoVirtualPreparationProcessor : VirtualPreparationProcessor
  {
    /// <summary>
    /// Part types that change as a side effect of this step. The constructor builds the collection
    /// once, GetModifiedPartsIndirectly returns it, and all subclasses share the same set.
    /// </summary>
    public DentalData.ToothPartTypeCollection ModifiedPartTypesIndirectly;

    public OrthoVirtualPreparationProcessor()
    {
      m_DongleModuleID = 0;
      ControlTypeName = "DentalProcessorControls.Ortho.OrthoVirtualPreparationProcessorControl";
      // Starts from the reduced tooth and the reduction helper. It then joins the mass-loss
      // visualization helpers and the values of the two maps from a virtual preparation to its
      // min-thickness part and to its adapted tooth model.
      ModifiedPartTypesIndirectly = new DentalData.ToothPartTypeCollection((DentalData.ToothPartTypeCollection) DentalData.ToothPartType.ReducedTooth, (DentalData.ToothPartTypeCollection) DentalData.ToothPartType.VirtualPreparationReductionHelper).Join(DentalData.ToothPartTypeCollection.ToothMassLossVisualizationHelperParts).Join(DentalData.ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values).Join(DentalData.ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
      // Crown, crown bottom and veneer are added as well, so these restorations count as
      // indirectly changed whenever the preparation changes.
      ModifiedPartTypesIndirectly.AddRange((IEnumerable<DentalData.ToothPartType>) new DentalData.ToothPartTypeCollection((DentalData.ToothPartTypeCollection) DentalData.ToothPartType.Crown, (DentalData.ToothPartTypeCollection) DentalData.ToothPartType.CrownBottom, (DentalData.ToothPartTypeCollection) DentalData.ToothPartType.Veneer));
      TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
    }

    public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
    {
      // Module licensing is checked here rather than through m_DongleModuleID. Either ortho
      // support or the ortho study model must be allowed, and preoperative restorative planning
      // must also be supported; only then does the base check run.
      if (!DentalProcessorDLL.ExoOrthoSupported && !DentalProcessorDLL.OrthoStudyModelAllowed)
        return new bool?(false);
      if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
        return new bool?(false);
      return base.DongleModuleCheckDirect(activatedModules);
    }

    /// <summary>
    /// Empty in this class. Each concrete subclass returns the single base part type it prepares,
    /// and GetPreparationPart looks that type up on the tooth.
    /// </summary>
    public override DentalData.ToothPartTypeCollection GetInputParts()
    {
      return new DentalData.ToothPartTypeCollection();
    }

    /// <summary>
    /// Empty here. Subclasses return the preparation part type that the shrinking step produces.
    /// </summary>
    public override DentalData.ToothPartTypeCollection GetModifiedParts()
    {
      return new DentalData.ToothPartTypeCollection();
    }

    public override DentalData.ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
      return this.ModifiedPartTypesIndirectly;
    }

    /// <summary>
    /// For this processor the input part and the preparation part are the same part.
    /// </summary>
    public override DentalData.ToothPart GetPartForInput(DentalData.Tooth t)
    {
      return this.GetPreparationPart(t);
    }

    public override ToothPartType? GetShrunkResultToothPartType(Tooth t) => new ToothPartType?(this.GetModifiedParts()[0]);

    public override List<DentalData.Tooth> GetApplicableTeeth(
      List<DentalData.Tooth> tryTeeth,
      ref int priority)
    {
      return base.GetApplicableTeeth(tryTeeth, ref priority);
    }

    public override DentalData.ToothPart GetPreparationPart(DentalData.Tooth t) => t.GetPartByType(this.GetInputParts());

    /// <summary>
    /// Returns false for a null tooth or a tooth without an input part. When the jaw has treatment
    /// plan options, each option left null counts as included. The filters are independent, so
    /// IncludeOrthoPlans false together with IncludeInitialSituation false rejects every part:
    /// ortho-plan parts fail the first test and all other parts fail the second.
    /// </summary>
    public override bool? IsApplicableTooth(
      DentalData.Tooth t,
      List<DentalData.Tooth> tryTeeth,
      ref int toothPriority)
    {
      if (t != null)
      {
        DentalData.ToothPart preparationPart = this.GetPreparationPart(t);
        if (preparationPart != null)
        {
          // Only an explicit false rejects the tooth, because an unknown (null) result is taken as
          // an ortho restorative tooth.
          bool? nullable1 = DentalHelperLib.Ortho.DataManager.IsOrthoRestorativeTooth(t);
          if (!nullable1.GetValueOrDefault(true))
            return new bool?(false);
          DentalData.Jaw jaw = t.Jaw;
          // A jaw without treatment plan options skips all filters, and the tooth is applicable.
          if (jaw.TreatmentPlanOptions != null)
          {
            DentalData.TreatmentPlanOptions treatmentPlanOptions = jaw.TreatmentPlanOptions;
            bool? nullable2;
            if (!treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans.GetValueOrDefault(true))
            {
              DentalData.ToothPartTypeCollection partsForAnOrthoRestorativePlan = DentalData.ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan;
              DentalData.ToothPartType partType = preparationPart.PartType;
              if (partsForAnOrthoRestorativePlan.Contains(partType))
                return new bool?(false);
            }
            nullable2 = treatmentPlanOptions.InteractiveSessionIncludeInitialSituation;
            if (!nullable2.GetValueOrDefault(true))
            {
              DentalData.ToothPartTypeCollection partsForAnOrthoRestorativePlan = DentalData.ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan;
              DentalData.ToothPartType partType = preparationPart.PartType;
              if (!partsForAnOrthoRestorativePlan.Contains(partType))
                return new bool?(false);
            }
            nullable2 = treatmentPlanOptions.InteractiveSessionIncludeRestorations;
            if (!nullable2.GetValueOrDefault(true))
            {
              DentalData.ToothPartTypeCollection reconstructionPartsToIgnore = DentalData.ToothPartTypeCollection.ReconstructionPartsToIgnoreWhenFullyFocussingOnOrthoPlan;
              DentalData.ToothPartType partType = preparationPart.PartType;
              if (reconstructionPartsToIgnore.Contains(partType))
                return new bool?(false);
            }
            nullable2 = treatmentPlanOptions.InteractiveSessionIncludeCrown;
            // Crown preparations are dropped when crowns are excluded or when restorations as a
            // whole are excluded.
            if (!nullable2.GetValueOrDefault(true) || !treatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
            {
              DentalData.ToothPartTypeCollection preparationsForCrowns = DentalData.ToothPartTypeCollection.VirtualPreparationOrBasePartsForCrowns;
              DentalData.ToothPartType partType = preparationPart.PartType;
              if (preparationsForCrowns.Contains(partType))
                return new bool?(false);
            }
            nullable2 = treatmentPlanOptions.InteractiveSessionIncludeVeneer;
            // Veneer preparations follow the same rule with the veneer option.
            if (!nullable2.GetValueOrDefault(true) || !treatmentPlanOptions.InteractiveSessionIncludeRestorations.GetValueOrDefault(true))
            {
              DentalData.ToothPartTypeCollection preparationsForVeneers = DentalData.ToothPartTypeCollection.VirtualPreparationOrBasePartsForVeneers;
              DentalData.ToothPartType partType = preparationPart.PartType;
              if (preparationsForVeneers.Contains(partType))
                return new bool?(false);
            }
          }
          return new bool?(true);
        }
      }
      return new bool?(false);
    }

    /// <summary>
    /// Tries three sources in order and returns the first vector that is finite and non-zero. First
    /// is the type-specific key on the input part, then "AxisOcclusal" on the same part, then the
    /// ortho key on the linked ortho part. A missing value becomes the zero vector, so it is
    /// skipped the same way as NaN. If all three fail, NaN is returned.
    /// </summary>
    public override DentalBaseDotNet.Vec3 GetAxisInsertionForTooth(DentalData.Tooth t)
    {
      DentalData.ToothPart partForInput = this.GetPartForInput(t);
      if (partForInput != null)
      {
        DentalBaseDotNet.Vec3 v = ((DentalBaseDotNet.ViewerObject) partForInput).GetMeshData_Direction("VirtualPreparationAxis_" + partForInput.PartType.ToString(), true).GetValueOrDefault(DentalBaseDotNet.Vec3.Zero);
        if (!v.isNaN_Or_Infinity && !v.isZeroVector)
          return v;
        v = ((DentalBaseDotNet.ViewerObject) partForInput).GetMeshData_Direction("AxisOcclusal", true).GetValueOrDefault(DentalBaseDotNet.Vec3.Zero);
        if (!v.isNaN_Or_Infinity && !v.isZeroVector)
          return v;
        DentalData.ToothPart preparationPart = DentalHelperLib.Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(partForInput);
        if (preparationPart != null)
        {
          v = ((DentalBaseDotNet.ViewerObject) preparationPart).GetMeshData_Direction("OrthoVirtualPreparationAxis_" + partForInput.PartType.ToString(), true).GetValueOrDefault(DentalBaseDotNet.Vec3.Zero);
          if (!v.isNaN_Or_Infinity && !v.isZeroVector)
            return v;
        }
      }
      return DentalBaseDotNet.Vec3.NaN;
    }

    /// <summary>
    /// Writes the same axis under all three keys that GetAxisInsertionForTooth reads, so the first
    /// lookup succeeds afterwards. This also replaces the part's "AxisOcclusal" direction. Nothing
    /// is stored if the tooth has no input part. The ortho key is written only when a linked ortho
    /// part exists.
    /// </summary>
    public override void SetAxisInsertionForTooth(DentalData.Tooth t, DentalBaseDotNet.Vec3 a)
    {
      DentalData.ToothPart partForInput = this.GetPartForInput(t);
      if (partForInput != null)
      {
        ((DentalBaseDotNet.ViewerObject) partForInput).SetMeshData_Direction("VirtualPreparationAxis_" + partForInput.PartType.ToString(), a, true, true);
        ((DentalBaseDotNet.ViewerObject) partForInput).SetMeshData_Direction("AxisOcclusal", a, true, true);
        DentalData.ToothPart preparationPart = DentalHelperLib.Ortho.DataManager.GetOrthoPartOfVirtualPreparationPart(partForInput);
        if (preparationPart != null)
          ((DentalBaseDotNet.ViewerObject) preparationPart).SetMeshData_Direction("OrthoVirtualPreparationAxis_" + partForInput.PartType.ToString(), a, true, true);
      }
    }

    public override void FinalizeActionForTooth(Tooth t) => base.FinalizeActionForTooth(t);

    public override void FinalizeAction() => base.FinalizeAction();

    /// <summary>
    /// Returns a limiting part only when the VirtualPreparationRestorationAsLimit setting is on;
    /// otherwise it returns null. The ortho data manager chooses the target restorative part from
    /// the tooth and its input part.
    /// </summary>
    public override DentalData.ToothPart GetAdditionalOuterSurfaceLimitingPart(DentalData.Tooth t)
    {
      return !DentalData.Config.ApplicationSettings.VirtualPreparationRestorationAsLimit ? (DentalData.ToothPart) null : DentalHelperLib.Ortho.DataManager.GetOrthoReducedToothTargetRestorativePart(t, this.GetPartForInput(t), new bool?(true));
    }
  }
}
