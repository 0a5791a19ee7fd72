/*
 * Configures the merged freeform processor to edit partial framework substructures, with no
 * forbidden parts. It declines the per-part freeform finalization update. Its tooth selection
 * passes through whatever the base computes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class FreeformPartialFrameworkProcessor : FreeformMergedProcessor
    {        

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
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
            // Only one part type is edited, and it is also the input type.
            return new ToothPartTypeCollection(ToothPartType.PartialFrameworkSubstructure);
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection ret = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return ret;
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }
        /// <summary>
        /// Returns false for every part, so no part is flagged as needing the freeform finalization
        /// update by this processor.
        /// </summary>
        public override bool DoesPartRequireFreeformFinalizationUpdate(ToothPart tp)
        {            
            return false;            
        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Both return paths give back the base result unchanged, including null or an empty
            // list. Any priority the base writes through the reference parameter reaches the
            // caller.
            List<Tooth> ret = base.GetApplicableTeeth(tryTeeth, ref priority);
           
            if (ret != null && ret.Count > 0 ) return ret;
                        
            GC.KeepAlive(this);
            return ret;
          
        }
    }
}
