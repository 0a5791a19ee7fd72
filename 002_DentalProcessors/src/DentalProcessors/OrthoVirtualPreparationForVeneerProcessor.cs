/*
 * Turns the ortho virtual preparation into its veneer form. It reads the
 * VirtualPreparationBaseForVeneer part, produces VirtualPreparationForVeneer, and supplies the
 * veneer parameters for the overall shrink and both near-border reductions. Applicability,
 * licensing and axis storage come from OrthoVirtualPreparationProcessor. The axis keys use the
 * input type name, for example "VirtualPreparationAxis_VirtualPreparationBaseForVeneer".
 */
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
  public class OrthoVirtualPreparationForVeneerProcessor : OrthoVirtualPreparationProcessor
  {
    public override DentalData.ToothPartTypeCollection GetInputParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.VirtualPreparationBaseForVeneer);
    }

    public override DentalData.ToothPartTypeCollection GetModifiedParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.VirtualPreparationForVeneer);
    }

    public override DentalData.ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfVeneerParameter;
    }

    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfVeneerNearBorderReductionParameter;
    }

    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam2(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfVeneerNearBorderReductionParameter2;
    }
  }
}
