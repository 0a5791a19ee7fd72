/*
 * Crown form of the ortho virtual preparation. It reads the ortho crown preparation part, shrinks
 * it with the crown preparation parameter and names the adapted crown tooth model as the result.
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class OrthoVirtualPreparationForCrownProcessor : OrthoVirtualPreparationProcessor
    {
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoVirtualPreparationCrown);
        }

        public override ConstructionParam GetShrinkingConstructionParam(Tooth t)
        {
            return ConstructionParam.Preparation_Minus0_5_Omnidirectional;
        }

        /// <summary>
        /// The base class's GetShrunkResultToothPartType takes entry 0 of this collection, so this
        /// type becomes the shrunk result.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoVirtualPreparationCrownToothmodelAdapted);
        }

        public OrthoVirtualPreparationForCrownProcessor()
            : base()
        {
        }

    }
}
