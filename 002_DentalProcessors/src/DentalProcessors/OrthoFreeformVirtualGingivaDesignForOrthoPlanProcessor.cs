/*
 * Freeform editing of an ortho plan's virtual gingiva design, which is the only part read, written
 * and required. Tooth applicability adds two gates after the base selection: an application-mode
 * check and the treatment plan's interactive-session options.
 */
using System.Collections.Generic;

using DentalData;
using Config = DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
    public class OrthoFreeformVirtualGingivaDesignForOrthoPlanProcessor : FreeformVirtualWaxUpBaseProcessor
    {
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualGingivaDesign);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {

            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualGingivaDesign);

        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.OrthoPlanVirtualGingivaDesign);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTooth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (applicableTooth != null && applicableTooth.Count > 0)
            {
                // Unless at least one of the four ortho-related modes is on, no teeth apply.
                if (!Config.ApplicationSettings.OrthoModeAllowForRestorative && !Config.ApplicationSettings.OrthoMode && !Config.ApplicationSettings.OrthoModeAllowFreeformGingiva && !Config.ApplicationSettings.ExoOrthoMode)
                    return GetNoApplicableTeethList();

                // Only the first tooth's jaw plan is consulted. A missing plan or an unset option
                // counts as included, and teeth apply only when the session includes both virtual
                // gingiva and ortho plans.
                TreatmentPlanOptions plan = applicableTooth[0].Jaw.TreatmentPlanOptions;
                if (plan == null || ((plan.InteractiveSessionIncludeVirtualGingiva ?? true) && (plan.InteractiveSessionIncludeOrthoPlans ?? true)))
                    return applicableTooth;
                else
                    return GetNoApplicableTeethList();
            }
            // A null or empty base result is returned as is.
            return applicableTooth;
        }
    }
}
