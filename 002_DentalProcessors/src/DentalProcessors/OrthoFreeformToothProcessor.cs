/*
 * Lets users freeform-edit a tooth's wax-up copy, its antagonist-delta model and its wax parts;
 * these parts are both read and written. It forbids no part types and asks the interactive session
 * to filter by the modified and input part sets. Dispose releases this class's own resources
 * before the base disposes, on both the disposing and finalizer paths.
 */
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class OrthoFreeformToothProcessor : FreeformProcessor
    {
        public OrthoFreeformToothProcessor()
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
            return new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.WaxUpToothModelCopy, (ToothPartTypeCollection)ToothPartType.ToothModelAntagonistDelta, (ToothPartTypeCollection)ToothPartType.ToothWax);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Returns whatever GetModifiedParts gives, so an override of that method changes the
            // inputs too through virtual dispatch.
            return GetModifiedParts();
        }

        private void DisposeResources()
        {
            ReleaseResources();
        }

        /// <summary>
        /// Base disposal sits in finally, so it runs even if the release step throws.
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
