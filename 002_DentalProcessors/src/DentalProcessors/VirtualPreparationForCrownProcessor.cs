/*
 * Configures the crown variant of the virtual preparation step. It reads the full contour model
 * with preparation and uses the crown reduced-tooth construction parameter for every tooth. It
 * writes the full contour model with virtual preparation.
 */
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
	public class VirtualPreparationForCrownProcessor : VirtualPreparationProcessor
	{
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FullContourModelWithPreparation);
        }

        /// <summary>
        /// The tooth argument is not used, so all teeth get the same parameter.
        /// </summary>
        public override ConstructionParam GetShrinkingConstructionParam(Tooth t)
        {
            return ConstructionParam.ReducedToothForCrownPreparation;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FullContourModelWithVirtualPreparation);
        }
    }
}
