/*
 * Configures the merged freeform processor for offset substructures and offset copings. It uses
 * those same types as input and forbids no parts. Finalization is fully inherited.
 */
using System;
using System.Windows.Forms;
using DentalBaseDotNet;
using JawModeling;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    public class FreeformOffsetSubstructureProcessor : FreeformMergedProcessor
    {        

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        public FreeformOffsetSubstructureProcessor()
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
            return new ToothPartTypeCollection(ToothPartType.OffsetSubstructure, ToothPartType.OffsetCoping);
        }
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // No part types prevent this processor from running.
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
