/*
 * Freeform editing of restorative tooth models before adaptation. In ortho or exo-ortho mode no
 * parts are forbidden, and in any other mode all parts are forbidden. Interactive-session
 * filtering by parts is turned off.
 */
using DentalData;
using Config = DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public class OrthoFreeformRestorativeInitialToothProcessor : FreeformProcessor
    {
        public OrthoFreeformRestorativeInitialToothProcessor()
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
            return ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // After the base step finishes, each part from GetAllPartsToModify(true) is recorded
            // as used by the generic FreeformProcessor rather than by this type.
            foreach (ToothPart p in GetAllPartsToModify(true))
                p.SetProcessorsUsed(typeof(FreeformProcessor));
        }
    }
}
