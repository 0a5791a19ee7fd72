/*
 * Restricts the merged-part freeform to PartialFramework parts, forbids no part type, and switches
 * off the finalization update that FreeformMergedProcessor would otherwise run on the parts around
 * the framework.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DentalData;
using DentalServices;
using DentalHelperLib;
using DentalProcessors;
using System.Windows;
namespace DentalProcessors
{
    /// <summary>
    /// Freeform of the partial framework
    /// </summary>
    public class FreeformPartialFrameworkProcessor : FreeformMergedProcessor
    {
        public FreeformPartialFrameworkProcessor()
            : base()
        {
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PartialFramework);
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

        /// <summary>
        /// Only the part itself is freeformed, no part requires a finalization update.
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        public override bool DoesPartRequireFreeformFinalizationUpdate(ToothPart tp)
        {
            return false;
        }

        /// <summary>
        /// Passes the base result and priority through unchanged, whether or not any tooth applies.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var x = base.GetApplicableTeeth(tryTeeth, ref priority);
            if ((x != null) && (x.Count > 0))
                return x;
            System.GC.KeepAlive(this);
            return x;
        }
    }
}
