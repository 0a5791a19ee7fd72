using DentalData;
using DentalHelperLib;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
    public partial class ImplantPositioningProcessor
    {
        /// <summary>
        /// Replaces the configuration of the tooth's planned implant with a new one, as ReplaceAbutmentConfig does for
        /// the abutment: the implant takes the new library part where it stands, and its dummy, collision hull and safety
        /// zone follow the new implant.
        /// </summary>
        public ToothPart ReplaceImplantConfig(Tooth tooth, ImplantConfig newImplantConfig)
        {
            ToothPart oldImplantPart = tooth.GetPartByType(ToothPartType.ImplantForImplantPlanning);

            // Replace in Secondary- and also PrimaryView
            ToothPart newImplantPart = ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(tooth, newImplantConfig, oldImplantPart);

            if (oldImplantPart != null)
            {
                oldImplantPart.Visible = true;

                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ToothPart secondaryPart = view.GetSecondary(oldImplantPart) as ToothPart;
                    if (secondaryPart != null)
                        secondaryPart.Refresh(true, false, true, true);
                }

                UpdateImplantDummy(tooth);
                UpdateImplantCollisionHullAndSafetyDistanceObject(tooth);
                if (oldImplantPart is PlanningImplant implant)
                    ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(implant);

                ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
            }
            return newImplantPart;
        }
    }
}
