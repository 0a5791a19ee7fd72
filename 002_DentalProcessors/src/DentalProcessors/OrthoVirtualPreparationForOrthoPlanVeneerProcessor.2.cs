/*
 * Ortho-plan form of the veneer preparation processor. It swaps the input type, shrinking
 * parameter and result type for their ortho-plan veneer versions and inherits the rest.
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class OrthoVirtualPreparationForOrthoPlanVeneerProcessor : OrthoVirtualPreparationForVeneerProcessor
    {



        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualPreparationVeneer);
        }



        /// <summary>
        /// Entry 0 of this collection is what the base class reports as the shrunk result type.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualPreparationVeneerAdapted);
        }

        public override ConstructionParam GetShrinkingConstructionParam(Tooth t)
        {
            return ConstructionParam.Omni_0_5_E;
        }

        public OrthoVirtualPreparationForOrthoPlanVeneerProcessor()
            : base()
        {
        }

    }
}
