/*
 * Decides when the gingiva contact surface step for the moving jaw is offered during dual-jaw
 * planning. GetApplicableTeeth first runs the base filter and a one-time check. It then requires
 * dual-jaw planning and a gingiva-supported moving-jaw design whose chosen part is not already a
 * gingiva base mesh. Finally it keeps only upper-jaw teeth. The workflow-mode accessors and
 * GetGuideDesignInformationForCurrentProcessor all target the moving-jaw slot of the design
 * information.
 */
namespace DentalProcessors
{
  using DentalData;
  using System;
  using System.Collections.Generic;

  public class SurgicalGuideExtractGingivaContactSurfaceForMovingJawProcessor : ExtractSurgicalGuideBottomProcessor
  {
    public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

      // The check runs once. Module1.aant becomes 1 while it runs and 2 on success. After a
      // failure it stays 1, so every later call returns an empty list without repeating the check.
      if (Module1.aant == 0)
      {
        Module1.aant = 1;
        if (!Module1.DongleActivatorCheckSyncT(11, 0))
        {
          Module1.auog();
          return new List<Tooth>();
        }
        Module1.aant = 2;
      }
      else if (Module1.aant == 1)
      {
        return new List<Tooth>();
      }
      if (teeth.Count != 0 && teeth[0].Jaw != null && teeth[0].Jaw.ImplantPlanningData != null && teeth[0].Jaw.SurgicalGuideData != null)
      {
        var jaw = teeth[0].Jaw;
        if (!jaw.ImplantPlanningData.IsDualJawPlanning)
        {
          return new List<Tooth>();
        }
        var forMovingJaw = this.GetGuideDesignInformation(jaw).GetForMovingJaw();
        // The step is dropped when moving-jaw information exists and either its guide type is not
        // gingiva supported (for example bone supported) or its design part is already a gingiva
        // base mesh. A null design part yields null through ?. and passes this test.
        if (forMovingJaw != null && (forMovingJaw.SelectedGuideType != SurgicalGuideData.GuideTypes.GingivaSupported || forMovingJaw.PartUsedForGuideDesign?.PartType == ToothPartType.BaseMeshLowerGingiva || forMovingJaw.PartUsedForGuideDesign?.PartType == ToothPartType.BaseMeshUpperGingiva))
        {
          return new List<Tooth>();
        }
        var forStaticJaw = this.GetGuideDesignInformation(jaw).GetForStaticJaw();
        // When the static jaw defines a gingiva contact surface and the jaw has no gingiva base
        // mesh parts yet, priority drops to 0, but teeth are still returned.
        if (forStaticJaw != null && forStaticJaw.DefineGingivaContactSurface)
        {
          bool? onlyTypesThatShouldBeNotFound = false;
          if (jaw.AllPartsOfTypes(new ToothPartTypeCollection(ToothPartType.BaseMeshUpperGingiva, ToothPartType.BaseMeshLowerGingiva), onlyTypesThatShouldBeNotFound).Count == 0)
          {
            priority = 0;
          }
        }
        var applicableTeeth = new List<Tooth>();
        foreach (var tooth in teeth)
        {
          // A tooth whose IsUpper is null counts as not upper.
          bool? upper = tooth.IsUpper;
          if (upper.GetValueOrDefault(false))
          {
            applicableTeeth.Add(tooth);
          }
        }
        return applicableTeeth;
      }
      return new List<Tooth>();
    }

    public override System.Nullable<bool> IsApplicableTooth(DentalData.Tooth t, System.Collections.Generic.List<DentalData.Tooth> tryTeeth, ref int toothPriority)
    {
      // A valid tooth number not on the lower jaw gives null, leaving the decision open. Every
      // other tooth is rejected with false.
      if (t.HasValidToothNumber && !t.IsLower.Value)
        return new bool?();

      return new bool?(false);
    }

    protected override SurgicalGuideDesignInformation GetGuideDesignInformationForCurrentProcessor(Jaw jaw)
    {
      // A null jaw gives null instead of reaching GetGuideDesignInformation.
      if (jaw == null)
        return null;

      return this.GetGuideDesignInformation(jaw).GetForMovingJaw();
    }

    public override SurgicalGuideData.SurgicalGuideWorkflows? GetSurgicalGuideWorkflowMode()
    {
      // Yields null when there is no jaw or no surgical guide data. The setter and reset below
      // simply do nothing in that case.
      if (GetJaw() != null && GetJaw().SurgicalGuideData != null) return GetJaw().SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw;
      return null;
    }

    public override void SetSurgicalGuideWorkflowMode(SurgicalGuideData.SurgicalGuideWorkflows workflow)
    {
      if (GetJaw() != null && GetJaw().SurgicalGuideData != null) 	GetJaw().SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw = workflow;
    }

    public override void ResetSurgicalGuideWorkflowMode()
    {
      if (GetJaw() != null && GetJaw().SurgicalGuideData != null) GetJaw().SurgicalGuideData.ResetSurgicalGuideWorkflowModeForMovingJaw();
    }
  }
}
