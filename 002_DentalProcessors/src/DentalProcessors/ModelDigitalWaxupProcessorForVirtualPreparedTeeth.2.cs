/*
 * Chooses which teeth the virtual-preparation digital-waxup step applies to, and which restoration
 * or preparation mesh type on each tooth is the waxup model. GetApplicableTeeth keeps the base
 * result only when some tooth has an ortho-reduced waxup part, and it drops priority to zero under
 * several configurations. GetDigitalWaxupModelToothPartTypes narrows four candidate types using
 * PreferInlaysOverCrowns and the jaw's treatment-plan options, then picks one type the tooth
 * already has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalServices;

namespace DentalProcessors
{
    public class ModelDigitalWaxupProcessorForVirtualPreparedTeeth : ModelDigitalWaxupProcessor
    {
        public bool? PreferInlaysOverCrowns;
        public ModelDigitalWaxupProcessorForVirtualPreparedTeeth()
        {
            CloseProcessorRemovesPartsAgain = false;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // A null or empty base result is returned unchanged.
            if (teeth is not { Count: not 0 }) return teeth;

            // Outside preoperative planning mode, priority is forced to 0, but the teeth can still
            // be returned.
            if (DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode == false)
            {
                priority = 0;
            }
            bool anyOnlyOrthoPartsAvailable = false;
            foreach (Tooth t in teeth)
            {
                List<ToothPart> postOpParts = GetDigitalWaxupModelToothParts(t);

                if (postOpParts is { })
                {
                    foreach (ToothPart tp in postOpParts)
                    {
                        // One tooth with a part in OrthoReducedParts is enough to keep every
                        // tooth, so the first match ends both loops.
                        if (tp is { } && ToothPartTypeCollection.OrthoReducedParts.Contains(tp.PartType))
                        {
                            anyOnlyOrthoPartsAvailable = true;
                            break;
                        }
                    }
                }
                if (anyOnlyOrthoPartsAvailable)
                {
                    break;
                }
            }

            if (anyOnlyOrthoPartsAvailable == false)
            {
                return new List<Tooth>();
            }
            if (priority > 0)
            {
                // Checks the first tried tooth's jaw. Priority survives only if
                // ModelBuildingRequired is true, or if it is false and skipping alignment is
                // allowed. Null always drops priority.
                if (tryTeeth[0].Jaw.ModelBuildingRequired != true && (tryTeeth[0].Jaw.ModelBuildingRequired is not { } || DentalData.Config.ApplicationSettings.ModelCreatorAllowSkipAlignmentInPreoperativeRestorativeTreatmentPlanningMode == false))
                {
                    priority = 0;
                }
                else
                {
                    // Any tooth that already has a part to modify drops priority to 0. The loop
                    // does not stop at the first match, but the result is the same.
                    foreach (Tooth t in teeth)
                    {
                        if (GetPartToModify(t) != null)
                        {
                            priority = 0;
                        }
                    }
                }
            }
            return teeth;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FDICorrTargetBezierOpen);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.InterimCompleteBezier);
        }

        public override ToothPartTypeCollection GetDigitalWaxupModelToothPartTypes(Tooth t)
        {
            ToothPartTypeCollection results = new ToothPartTypeCollection(new[]
            {
                ToothPartType.RestorationMesh, ToothPartType.RestorationMeshCompleteOrtho, ToothPartType.VirtualPreparationMeshCompleteOrtho, ToothPartType.VirtualPreparationMesh
            });
            // The local copy shadows the field, so per-tooth treatment options never change the
            // field.
            bool? PreferInlaysOverCrowns = this.PreferInlaysOverCrowns;

            // This test and the next are exclusive, since they require opposite veneer values.
            // Excluding veneers prefers inlays; excluding crowns while veneers are allowed prefers
            // crowns.
            if (t.Jaw.TreatmentPlanOptions != null && t.Jaw.TreatmentPlanOptions.InteractiveSessionIncludeVeneer == false)
            {
                PreferInlaysOverCrowns = true;
            }
            if (t.Jaw.TreatmentPlanOptions != null && t.Jaw.TreatmentPlanOptions.InteractiveSessionIncludeCrown == false && t.Jaw.TreatmentPlanOptions.InteractiveSessionIncludeVeneer != false)
            {
                PreferInlaysOverCrowns = false;
            }
            // True drops RestorationMesh, false drops RestorationMeshCompleteOrtho, and null keeps
            // both.
            if (PreferInlaysOverCrowns != null)
            {
                if (!PreferInlaysOverCrowns.Value)
                {
                    results.Remove(ToothPartType.RestorationMeshCompleteOrtho);
                }
                else
                {
                    results.Remove(ToothPartType.RestorationMesh);
                }
            }


            // The first remaining type found on the tooth while iterating becomes the only result.
            // If the tooth has none of them, the whole candidate set is returned.
            foreach (ToothPartType PartType in results)
            {
                if (t[PartType] != null)
                {
                    results = new ToothPartTypeCollection(PartType);
                    break;
                }
            }
            return results;
        }
    }
}
