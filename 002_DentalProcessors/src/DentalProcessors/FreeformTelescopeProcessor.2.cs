/*
 * Restricts the merged-part freeform to DentinTelescope parts, forbids every merged part type, and
 * finalizes through FreeformMergedProcessor.FinalizeAction unchanged.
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
    /// Freeform of the telescope part
    /// </summary>
    public class FreeformTelescopeProcessor : FreeformMergedProcessor
    {
        public FreeformTelescopeProcessor()
            : base()
        {
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.DentinTelescope);
        }

        /// <summary>
        /// Forbids the whole MergedParts collection, which is broader than FreeformBarProcessor's
        /// ban on MergedBridgesOrWaxups alone.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            var pts = ToothPartTypeCollection.MergedParts;
            System.GC.KeepAlive(this);
            return pts;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return this.GetModifiedParts();
        }

    }
}
