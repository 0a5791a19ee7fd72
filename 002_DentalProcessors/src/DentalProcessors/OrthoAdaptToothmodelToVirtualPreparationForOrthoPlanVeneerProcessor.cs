/*
 * Reuses the veneer tooth-model adaptation, with inp set to OrthoVirtualPreparationForVeneer, the
 * result part of the ortho-plan veneer preparation.
 */
namespace DentalProcessors
{
  public class OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanVeneerProcessor : AdaptToothmodelToVirtualPreparationForVeneerProcessor
  {
    public OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanVeneerProcessor() => this.inp = new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoVirtualPreparationForVeneer);
  }
}
