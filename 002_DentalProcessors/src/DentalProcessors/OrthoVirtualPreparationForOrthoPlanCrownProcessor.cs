/*
 * Runs the crown preparation on the ortho-plan tooth. It overrides the input type, the result type
 * and all three shrink parameters, and inherits applicability, licensing and axis handling. Its
 * axis is stored under keys built from OrthoVirtualPreparationBaseForCrown, such as
 * "VirtualPreparationAxis_OrthoVirtualPreparationBaseForCrown", so it does not mix with the plain
 * crown processor's axis.
 */
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
  public class OrthoVirtualPreparationForOrthoPlanCrownProcessor : OrthoVirtualPreparationForCrownProcessor
  {
    public override DentalData.ToothPartTypeCollection GetInputParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoVirtualPreparationBaseForCrown);
    }
    
    public override DentalData.ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfCrownForOrthoPlanParameter;
    }
    
    public override DentalData.ToothPartTypeCollection GetModifiedParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoVirtualPreparationForCrown);
    }
    
    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfCrownForOrthoPlanNearBorderReductionParameter;
    }
    
    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam2(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfCrownForOrthoPlanNearBorderReductionParameter2;
    }
    
  }
}
