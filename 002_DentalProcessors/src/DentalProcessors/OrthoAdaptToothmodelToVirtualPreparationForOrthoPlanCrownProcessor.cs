/*
 * Reuses the crown tooth-model adaptation, with its input field inp set to the
 * OrthoVirtualPreparationForCrown part that the ortho-plan crown preparation produces.
 */
namespace DentalProcessors
{
  public class OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanCrownProcessor : AdaptToothmodelToVirtualPreparationForCrownProcessor
  {
    public OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanCrownProcessor() => this.inp = new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.OrthoVirtualPreparationForCrown);
  }
}
