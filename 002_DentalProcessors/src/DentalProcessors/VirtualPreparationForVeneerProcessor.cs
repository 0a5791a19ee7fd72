namespace DentalProcessors
{
    using DentalData;

    /// <summary>
    /// Virtual preparation processor for veneers.
    /// </summary>
    public class VirtualPreparationForVeneerProcessor : VirtualPreparationProcessor
    {
        /// <summary>
        /// returns a collection of all parts that are used as input parts
        /// </summary>
        /// <returns>returns a ToothPartTypeCollection</returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            // Veneers read the PreparationVeneer part, and its type name also forms the axis key.
            return new ToothPartTypeCollection(DentalData.ToothPartType.PreparationVeneer);
        }

        /// <summary>
        /// returns a collection of all parts that are modified in the processor
        /// </summary>
        /// <returns>returns a ToothPartTypeCollection</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // EnamelAxisVirtualPreparation as entry 0 selects the enamel-axis branch of every base
            // construction parameter switch.
            return new ToothPartTypeCollection(DentalData.ToothPartType.EnamelAxisVirtualPreparation);
        }

        /// <summary>
        /// Selects the construction parameter for outlining.
        /// </summary>
        /// <param name="t">Tooth that is processed</param>
        /// <returns>A ConstructionParam that can be used for outlining.</returns>
        public override ConstructionParam GetShrinkingConstructionParam(Tooth t)
        {
            // This is the same value the base switch gives for EnamelAxisVirtualPreparation, but
            // it stays fixed even if GetShrunkResultToothPartType returns another type.
            return DentalData.ConstructionParam.ShrunkVirtualPreparationForPartType;
        }
    }
}
