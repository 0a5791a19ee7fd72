/*
 * Reuses the bar freeform processor for merged bars, changing which part types are edited and
 * removing all forbidden parts. Its finalization tags parts before handing off to the bar
 * processor's finalization, and through that to the merged base.
 */
using System;
using System.Windows.Forms;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class FreeformMergedBarProcessor : FreeformBarProcessor
    {

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        public FreeformMergedBarProcessor()
            : base()
        {
                        
        }
       
        public override void FinalizeAction()
        {
            //if this proc is used to revise a single bar we DO want to set it as freeform future affector
            foreach (ToothPart tp in GetAllPartsToModify(true))
            {
                // GetType() is the runtime type, so a subclass would test its own type here. Parts
                // this processor worked on are also tagged as used by FreeformMergedProcessor.
                if (tp.GetProcessorsUsed(GetType()))
                {
                    tp.SetProcessorsUsed(typeof(FreeformMergedProcessor));
                }
            }
            // The tagging must happen before base finalization, so that the base steps already see
            // the added processor mark.
            base.FinalizeAction();
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {            
            // Replaces the Bar set of the parent. The indirect set is still inherited, so
            // BarMotionFriendlySurface and BarTooth are still reported as changed.
            ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.MergedBar, ToothPartType.MergedBarTooth);
            GC.KeepAlive(this);
            return ret;
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Unlike the parent, no part types block this processor.
            ToothPartTypeCollection ret = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return ret;
        }
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection();
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }
    }
}
