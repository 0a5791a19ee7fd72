/*
 * Freeform editing limited to bracket parts. The bracket is the only part read and written, no
 * part type is forbidden, and the interactive session filters parts by those sets. Disposal runs
 * this class's own release step first and the base Dispose last.
 */
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class OrthoFreeformBracketProcessor : FreeformProcessor
    {
        public OrthoFreeformBracketProcessor()
        {
            TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true; //Just to make sure the model interactive session uses WAX parts
        }

        private void ReleaseResources()
        {
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoBracket);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // The input set is the modified set, so the session reads exactly the bracket parts it
            // may change.
            return GetModifiedParts();
        }

        private void DisposeResources()
        {
            ReleaseResources();
        }

        /// <summary>
        /// In both branches base disposal sits in finally, so it runs even if the release step
        /// throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeResources();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
