/*
 * Processor for the end of nesting production that answers its part queries through the static
 * helpers of NestingProductionProcessor and ProductionBlankProcessor, each time passing
 * ProductionBlankTypeMode. The constructor sets that mode to AllForReportGeneration, so the input
 * parts, the modified parts, the parts to produce and the blank lookup all follow that mode unless
 * the public field is changed later. FinalizeAction tags every jaw part of the current input types
 * with this processor type. Disposal only drops the list of supra-structure parts.
 */
using System;
using System.Collections.Generic;

using DentalConfig;

using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalServices;


namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class NestingProductionFinishedProcessor
        : IProcessor
    {
        /// <summary>
        /// Passed unchanged to every helper call, so changing it changes what GetInputParts,
        /// GetModifiedParts, PartsToProduce and GetProductionBlankOfPartToProduce report from then
        /// on.
        /// </summary>
        public ProductionBlankTypeMode? ProductionBlankTypeMode;

        public List<KeyValuePair<WeakReferenceT<ToothPart>, Type>> m_SupraStructureAllowedForTheseParts;


        public NestingProductionFinishedProcessor()
        {
            try
            {
                this.ControlTypeName = "DentalProcessorControls.ProductionFinishedProcessorControl";

                ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.AllForReportGeneration;
                GC.KeepAlive(this);
            }
            catch
            {
                // If setup throws, the base is disposed before the exception is rethrown.
                base.Dispose(true);
                throw;
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection result = NestingProductionProcessor.GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return result;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Modified parts are the same set as the input parts, so both depend on
            // ProductionBlankTypeMode.
            return this.GetInputParts();
        }

        public List<ToothPart> PartsToProduce
        {
            get
            {
                // Teeth is copied into a new list on every read before it goes to the helper, and
                // the helper result is computed fresh each time.
                List<ToothPart> result = NestingProductionProcessor.GetPossiblePartsToProduce(
                    new List<Tooth>(this.Teeth), ProductionBlankTypeMode);
                GC.KeepAlive(this);
                return result;
            }
        }

        public List<Tooth> GetTeethForPart(ToothPart part)
        {
            // A null part gives null, not an empty list; otherwise the part's own Teeth list is
            // returned as is.
            if (part == null) return null;

            List<Tooth> result = part.Teeth;
            GC.KeepAlive(this);
            return result;
        }

        public ToothPart GetProductionBlankOfPartToProduce(ToothPart part)
        {
            if (part == null) return null;

            var result = ProductionBlankProcessor.GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return result;
        }

        public override void FinalizeAction()
        {
            // Base finalization runs first; then the input types are taken for the current mode
            // and each jaw part of those types is marked as used by this processor.
            base.FinalizeAction();

            Jaw jw = this.GetJaw();

            ToothPartTypeCollection inputParts = GetInputParts();
            List<ToothPart> partsConsidered = jw.AllPartsOfTypes(inputParts);
            foreach (ToothPart tp in partsConsidered)
            {
                tp.SetProcessorsUsed(typeof(NestingProductionFinishedProcessor));
            }

            GC.KeepAlive(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Both paths clear the supra-structure list, then run base.Dispose with the matching
            // flag inside finally, so the base runs even if clearing throws.
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally { base.Dispose(true); }
                return;
            }
            try
            {
                ReleaseSupraStructureParts();
            }
            finally { base.Dispose(false); }
        }
        private void DisposeManagedResources()
        {
            ReleaseSupraStructureParts();
        }
        private void ReleaseSupraStructureParts()
        {
            this.m_SupraStructureAllowedForTheseParts = null;
        }
    }
}
