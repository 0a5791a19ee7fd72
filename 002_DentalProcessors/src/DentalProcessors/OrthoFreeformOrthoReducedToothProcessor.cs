/*
 * Narrows the inherited freeform tooth editing to the ortho-plan reduced tooth models. It
 * overrides both the modified and input sets, so only those parts are read and edited. The filter
 * flag and the dispose order are the same as in its base.
 */
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class OrthoFreeformOrthoReducedToothProcessor : OrthoFreeformToothProcessor
    {
        public OrthoFreeformOrthoReducedToothProcessor()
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
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanReducedToothModels);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return ToothPartTypeCollection.None;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Overriding this as well as GetModifiedParts keeps inputs equal to the reduced models
            // even if the base input logic changes.
            return GetModifiedParts();
        }

        private void DisposeResources()
        {
            ReleaseResources();
        }

        /// <summary>
        /// This class's release step runs first, then the base Dispose, which runs its own release
        /// step before calling its base in turn.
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
