/*
 * Veneer variant of the tooth-model adaptation for ortho-plan virtual preparations. It keeps the
 * veneer processor's behaviour; its constructor sets only inp, to the ortho-plan adapted veneer
 * part type.
 */
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanVeneerProcessor : AdaptToothmodelToVirtualPreparationForVeneerProcessor
    {

        public OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanVeneerProcessor()
        {
            try
            {
                inp = new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualPreparationVeneerAdapted);
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }
    }

}
