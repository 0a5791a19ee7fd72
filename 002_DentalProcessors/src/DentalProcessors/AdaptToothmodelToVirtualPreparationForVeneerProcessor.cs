/*
 * Narrows the adaptation processor to the preparation type with mesio clasp. With one input type,
 * the treatment plan session filters in IsApplicableTooth apply.
 */
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    public class AdaptToothmodelToVirtualPreparationForVeneerProcessor : AdaptToothmodelToVirtualPreparationProcessor
	{
        public AdaptToothmodelToVirtualPreparationForVeneerProcessor()
        {            
            inp = new ToothPartTypeCollection(ToothPartType.FullContourModelWithVirtualPreparationAndMesioClasp);
        }
    }
}
