/*
 * Configures the merged freeform processor to edit merged telescopic parts, using them as input.
 * The processor is blocked whenever any merged part type is present.
 */
using System;
using System.Windows.Forms;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class FreeformTelescopeProcessor : FreeformMergedProcessor
    {

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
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
            // Also the input set, because GetInputParts returns this collection.
            return new ToothPartTypeCollection(ToothPartType.MergedTelescopic);
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // If a part of any type in MergedParts is present, this processor is not allowed to
            // run.
            ToothPartTypeCollection ret = ToothPartTypeCollection.MergedParts;
            GC.KeepAlive(this);
            return ret;
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }
    }
}
