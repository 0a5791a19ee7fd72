/*
 * Configures the merged freeform processor to edit merged thimble substructures and copings. It
 * uses those same types as input and forbids no parts. Finalization is left entirely to the base.
 */
using System;
using System.Windows.Forms;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class FreeformMergedThimbleSubstructureProcessor : FreeformMergedProcessor
    {        

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        public FreeformMergedThimbleSubstructureProcessor()
            : base()
        {
                        
        }
        
        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }
        public override ToothPartTypeCollection GetModifiedParts()
        {            
            // These two types also serve as the input set, because GetInputParts returns this
            // collection.
            return new ToothPartTypeCollection(ToothPartType.MergedThimbleSubstructure,ToothPartType.MergedThimbleCoping);
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // None means no part type prevents this processor from running.
            ToothPartTypeCollection ret = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return ret;
        }
        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }
    }

}
