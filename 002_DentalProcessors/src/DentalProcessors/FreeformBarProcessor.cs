/*
 * Registers a freeform editing processor for bar parts and, when a configuration switch is on,
 * rebuilds the waxup preparation of split-denture bars once editing is finalized. The base
 * freeform finalization always runs first. The preparation step then runs over the parts being
 * modified. The part-type getters declare that Bar is edited and used as input, that bar-tooth and
 * motion-friendly-surface parts change as a side effect, and that merged bridges or waxups block
 * the processor.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class FreeformBarProcessor : FreeformMergedProcessor
    {
        public FreeformBarProcessor()
            : base()
        {
                        
        }
        public override void FinalizeAction()
        {
            base.FinalizeAction();
            // Runs only after base finalization, so the preparation is derived from the bar as
            // just finalized.
            if (DentalData.Config.ApplicationSettings.BarSplitDentureDesignGenerateWaxupPreparationDirectlyAfterFreeformBar)
            {
                foreach (ToothPart tp in GetAllPartsToModify(true))
                {
                    // Merged bar types are excluded, so only separate split-denture bars get a
                    // preparation generated or updated here.
                    if (BarProcessor.IsSplitDentureBar(tp) 
                        && !ToothPartTypeCollection.MergedBars.Contains(tp.PartType)
                        )
                    {
                        BarProcessor.GenerateOrUpdateWaxupPreparationFromSplitDentureBar(tp);
                    }
                }                
            }
            GC.KeepAlive(this);
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {            
            return new ToothPartTypeCollection(ToothPartType.Bar);
        }
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {            
            // The base set may be null, so an empty collection is created before the bar-derived
            // types are added.
            ToothPartTypeCollection ret = base.GetModifiedPartsIndirectly();
            if (ret == null)
                ret = new ToothPartTypeCollection();

            ret.Add(ToothPartType.BarMotionFriendlySurface);
            ret.Add(ToothPartType.BarTooth);
            GC.KeepAlive(this);
            return ret;
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection ret = ToothPartTypeCollection.MergedBridgesOrWaxups;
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
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
