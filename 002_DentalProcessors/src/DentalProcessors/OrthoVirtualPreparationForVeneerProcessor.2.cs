/*
 * Veneer form of the ortho virtual preparation. It reads the ortho veneer preparation part,
 * shrinks it with the vestibular-incisal preparation parameter and names the adapted veneer tooth
 * model as the result.
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class OrthoVirtualPreparationForVeneerProcessor : OrthoVirtualPreparationProcessor
    {
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoVirtualPreparationVeneer);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoVirtualPreparationVeneerToothmodelAdapted);
        }

        /// <summary>
        /// The vestibular-incisal parameter here contrasts with the omnidirectional one used by the
        /// crown variant.
        /// </summary>
        public override ConstructionParam GetShrinkingConstructionParam(Tooth t)
        {
            return ConstructionParam.Preparation_Minus0_5_Vestibular_Incisal;
        }


        public OrthoVirtualPreparationForVeneerProcessor()
            : base()
        {
        }

    }

}
