/*
 * Turns the ortho virtual preparation into its crown form. It reads the
 * VirtualPreparationBaseForCrown part, writes VirtualPreparationForCrown, and returns the crown
 * parameters for the main shrink and the two near-border reductions. Applicability, licensing and
 * axis storage are all inherited. The axis key therefore becomes
 * "VirtualPreparationAxis_VirtualPreparationBaseForCrown".
 */
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
  public class OrthoVirtualPreparationForCrownProcessor : OrthoVirtualPreparationProcessor
  {
   public override DentalData.ToothPartTypeCollection GetInputParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.VirtualPreparationBaseForCrown);
    }

    public override DentalData.ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfCrownParameter;
    }
    
    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfCrownNearBorderReductionParameter;
    }
    
    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam2(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfCrownNearBorderReductionParameter2;
    }

    public override DentalData.ToothPartTypeCollection GetModifiedParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.VirtualPreparationForCrown);
    }
  }
}
