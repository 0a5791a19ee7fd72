/*
 * Restricts the merged-part freeform to the offset cores of bridges, wax-ups and abutment crowns.
 * These two part types are both modified and read as input, no part type is forbidden, and
 * finalization is the inherited FreeformMergedProcessor.FinalizeAction.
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
    /// Freeform of the left over construction offset
    /// </summary>
    public class FreeformOffsetSubstructureProcessor : FreeformMergedProcessor
    {
        public FreeformOffsetSubstructureProcessor()
            : base()
        {
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        /// <summary>
        /// Builds a new collection on each call, so a caller that alters the result does not affect
        /// later calls.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            var tpc = new ToothPartTypeCollection(
                ToothPartType.BridgeAndWaxUpOffsetPartCore, 
                ToothPartType.AbutmentCrownOffsetPartCore);
            System.GC.KeepAlive(this);
            return tpc;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var pts = ToothPartTypeCollection.None;
            System.GC.KeepAlive(this);
            return pts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }
    }
}
