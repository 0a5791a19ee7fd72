/*
 * Crown variant of the tooth-model adaptation for ortho-plan virtual preparations. It keeps the
 * crown processor's behaviour; its constructor sets only inp, to the ortho-plan adapted crown part
 * type.
 */
using DentalData;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanCrownProcessor : AdaptToothmodelToVirtualPreparationForCrownProcessor
    {

        public OrthoAdaptToothmodelToVirtualPreparationForOrthoPlanCrownProcessor()
        {
            try
            {
                inp = new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualPreparationCrownAdapted);
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }
    }

}
