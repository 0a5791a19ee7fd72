/*
 * Adapts base-mesh selection to fixation guides. The inherited gating runs first, and that gating
 * reads this class's fixation design information through the overridden GetGuideDesignInformation.
 * Its result is then narrowed to the jaw where a fixation guide was requested. The class also
 * supplies fixation-specific part collections. Because GetAllGuideDesignBaseMeshes tests for this
 * exact type, gingiva base meshes are left out of the candidates for this processor.
 */
namespace DentalProcessors
{
  using DentalData;
  using System.Collections.Generic;

  public class FixationGuideSelectBaseMeshProcessor : SurgicalGuideSelectBaseMeshProcessor
  {
    public override DentalData.SurgicalGuideData.SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw)
    {
      return jaw.SurgicalGuideData.FixationGuideDesignInformation;
    }

    public override JawType SelectedJawForGuideDesign
    {
      get
      {
        return ImplantPlanningUtilities.GetJawWhereFixationGuideWasRequested(this.GetJaw());
      }
    }

    public override ToothPartTypeCollection CriticalParts
    {
      get
      {
        return ToothPartTypeCollection.CriticalPartsInFixationGuideSelectBaseMeshProcessor;
      }
    }

    public override ToothPartTypeCollection TopBottom
    {
      get
      {
        return ToothPartTypeCollection.FixationGuideTopBottom;
      }
    }

    public override bool IsUsedForFixationGuideDesign
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] get
      {
        return true;
      }
    }

    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
      if (teeth.Count == 0)
      {
        return teeth;
      }
      // The jaw of the first returned tooth decides the filtering for the whole list.
      var jaw = teeth[0].Jaw;
      var requestedJaw = ImplantPlanningUtilities.GetJawWhereFixationGuideWasRequested(jaw);
      // Teeth are offered only when the regular surgical guide design, not the fixation one,
      // already has a base mesh and a fixation guide was requested for some jaw. Otherwise the
      // list is empty.
      if (jaw.SurgicalGuideData.SurgicalGuideDesignInformation.IsBaseMeshDefined && requestedJaw != JawType.NONE)
      {
        if (requestedJaw == JawType.UPPER_JAW)
        {
          var applicableTeeth = new List<Tooth>();
          foreach (var tooth in teeth)
          {
            if (tooth.IsUpper.Value)
            {
              applicableTeeth.Add(tooth);
            }
          }
          return applicableTeeth;
        }
        if (requestedJaw == JawType.LOWER_JAW)
        {
          var applicableTeeth = new List<Tooth>();
          foreach (var tooth in teeth)
          {
            if (tooth.IsLower.Value)
            {
              applicableTeeth.Add(tooth);
            }
          }
          return applicableTeeth;
        }
        // A requested value other than upper or lower jaw, for example both jaws, keeps every
        // tooth from the base result.
        return teeth;
      }
      return new List<Tooth>();
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      return ToothPartTypeCollection.RequiredToothPartsForFixationGuideDesign;
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      return ToothPartTypeCollection.SurgicalGuideBasePartTypes;
    }

    /// <summary>
    /// The required parts are the same collection as the input parts.
    /// </summary>
    public override ToothPartTypeCollection GetRequiredParts()
    {
      return this.GetInputParts();
    }

  }
}
