/*
 * Ortho-plan form of the crown preparation processor. It swaps the input type, shrinking parameter
 * and result type for their ortho-plan crown versions and inherits the rest.
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class OrthoVirtualPreparationForOrthoPlanCrownProcessor : OrthoVirtualPreparationForCrownProcessor
    {
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualPreparationCrown);
        }

        public override ConstructionParam GetShrinkingConstructionParam(Tooth t)
        {
            return ConstructionParam.Omni_0_5_D;
        }

        /// <summary>
        /// Entry 0 of this collection is what the base class reports as the shrunk result type.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualPreparationCrownAdapted);
        }

        public OrthoVirtualPreparationForOrthoPlanCrownProcessor()
            : base()
        {
        }

    }
}
