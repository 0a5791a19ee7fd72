/*
 * Narrows the merged-part freeform to bar parts. Only ToothPartType.Bar is modified and read as
 * input, and merged bridge or wax-up parts are forbidden. Finalization is left unchanged to
 * FreeformMergedProcessor.
 */
using System;
using System.Windows.Controls;
using DentalData;
using DentalServices;
using DentalHelperLib;
using DentalProcessors;
using System.Windows;
namespace DentalProcessors
{
    /// <summary>
    /// Freeform of the MergedBars: MergedBars
    /// </summary>
    public class FreeformBarProcessor : FreeformMergedProcessor
    {
        public FreeformBarProcessor()
            : base()
        {
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.Bar);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var pts = ToothPartTypeCollection.MergedBridgesOrWaxups;
            System.GC.KeepAlive(this);
            return pts;
        }

        /// <summary>
        /// Returns an empty collection instead of the null that FreeformMergedProcessor returns, so
        /// callers of this subclass always get a collection object.
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }

    }
}
