/*
 * Decides when the gingiva contact surface step for the static jaw is offered during dual-jaw
 * planning. After the base filter and a one-time check, it requires dual-jaw planning. It lowers
 * the priority when the static design does not define a gingiva contact surface. It rejects static
 * designs that are not gingiva supported, and keeps only lower-jaw teeth.
 */
namespace DentalProcessors
{
  using DentalData;
  using System.Collections.Generic;

  public class SurgicalGuideExtractGingivaContactSurfaceForStaticJawProcessor : ExtractSurgicalGuideBottomProcessor
  {
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

      // Module1.aanu follows the same pattern: 1 while the check runs and 2 on success. A failure
      // leaves it at 1, so later calls return empty at once.
      if (Module1.aanu == 0)
      {
        Module1.aanu = 1;
        if (!Module1.DongleActivatorCheckSyncT(11, 0))
        {
          Module1.auog();
          return new List<Tooth>();
        }
        Module1.aanu = 2;
      }
      else if (Module1.aanu == 1)
      {
        return new List<Tooth>();
      }
      if (teeth.Count != 0 && teeth[0].Jaw != null && teeth[0].Jaw.ImplantPlanningData != null)
      {
        var jaw = teeth[0].Jaw;
        if (!jaw.ImplantPlanningData.IsDualJawPlanning)
        {
          return new List<Tooth>();
        }
        var forStaticJaw = this.GetGuideDesignInformation(jaw).GetForStaticJaw();
        // Missing static information, or information that does not define a gingiva contact
        // surface, drops priority to 0 but does not by itself remove the teeth.
        if (forStaticJaw == null || !forStaticJaw.DefineGingivaContactSurface)
        {
          priority = 0;
        }
        // Only a missing design or a gingiva-supported design continues. For example, a
        // tooth-supported static design yields an empty list.
        if (forStaticJaw != null && forStaticJaw.SelectedGuideType != SurgicalGuideData.GuideTypes.GingivaSupported)
        {
          return new List<Tooth>();
        }
        var applicableTeeth = new List<Tooth>();
        foreach (var tooth in teeth)
        {
          bool? lower = tooth.IsLower;
          if (lower.GetValueOrDefault(false))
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
      // Mirrors the moving-jaw variant: a valid tooth number not on the upper jaw stays undecided
      // (null), and anything else is false.
      if (t.HasValidToothNumber && !t.IsUpper.Value)
        return new bool?();

      return new bool?(false);
    }
  }
}
