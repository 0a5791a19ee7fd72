/*
 * Narrows the adaptation processor to the crown preparation type. With one input type, the
 * treatment plan session filters in IsApplicableTooth apply.
 */
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors
{
    public class AdaptToothmodelToVirtualPreparationForCrownProcessor : AdaptToothmodelToVirtualPreparationProcessor
    {
        public AdaptToothmodelToVirtualPreparationForCrownProcessor()
        {
          inp = new ToothPartTypeCollection(ToothPartType.FullContourModelWithVirtualPreparation); 
        }
    }
}
