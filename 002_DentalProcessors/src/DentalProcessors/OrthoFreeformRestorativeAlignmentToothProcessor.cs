/*
 * Extends restorative freeform editing to the ortho-plan restorative models as well as the
 * pre-adaptation ones. It keeps the same mode gate on forbidden parts and the same disabled
 * interactive-session filtering.
 */
using System.Linq;
using DentalData;
using Config = DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public class OrthoFreeformRestorativeAlignmentToothProcessor : OrthoFreeformRestorativeInitialToothProcessor
    {
        public OrthoFreeformRestorativeAlignmentToothProcessor()
        {
            TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = false;
            ControlTypeName = "DentalProcessorControls.Ortho.OrthoFreeformRestorativeToothProcessorControl";
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if(Config.ApplicationSettings.ExoOrthoMode || Config.ApplicationSettings.OrthoMode)
                return ToothPartTypeCollection.None;
            else
                return ToothPartTypeCollection.All;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Joining the two collections lets one session edit both the ortho-plan restorative
            // models and the pre-adaptation models.
            return ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation);
        }

        public override void FinalizeAction()
        {
            // The inherited step records the parts from GetAllPartsToModify(true) as used by
            // FreeformProcessor.
            base.FinalizeAction();
        }
    }
}
