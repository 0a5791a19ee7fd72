/*
 * Runs the veneer preparation on the ortho-plan tooth. Input, result and all three shrink
 * parameters are replaced by their ortho-plan versions, and the rest is inherited unchanged.
 * Because the axis keys are built from the input type name, this processor stores its axis under
 * keys such as "VirtualPreparationAxis_OrthoVirtualPreparationBaseForVeneer". Those keys are
 * separate from the ones used by the plain veneer processor.
 */
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;

namespace DentalProcessors
{
   public class OrthoVirtualPreparationForOrthoPlanVeneerProcessor : OrthoVirtualPreparationForVeneerProcessor
  {
    public override DentalData.ToothPartTypeCollection GetInputParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoVirtualPreparationBaseForVeneer);
    }
    
    public override DentalData.ToothPartTypeCollection GetModifiedParts()
    {
      return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoVirtualPreparationForVeneer);
    }

    public override DentalData.ConstructionParam GetShrinkingConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfVeneerForOrthoPlanParameter;
    }
    
    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfVeneerForOrthoPlanNearBorderReductionParameter;
    }
    
    public override DentalData.ConstructionParam GetShrinkingNearBorderConstructionParam2(DentalData.Tooth t)
    {
      return ConstructionParam.VirtualPreparationOfVeneerForOrthoPlanNearBorderReductionParameter2;
    }
    
  }
}
