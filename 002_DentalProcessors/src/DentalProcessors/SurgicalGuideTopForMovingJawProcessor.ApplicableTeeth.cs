/*
 * Narrows the base surgical guide top tooth selection to plans where both jaws are selected
 * together. GetApplicableTeeth runs the base selection first, then a one-time dongle check whose
 * state is kept in Module1 across calls, and then jaw-level conditions. IsApplicableTooth excludes
 * lower teeth one tooth at a time.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public partial class SurgicalGuideTopForMovingJawProcessor : SurgicalGuideTopProcessor
    {
 

        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            var res = base.GetApplicableTeeth(tryTeeth, ref priority);
            // State 0 means the dongle has not been checked yet. It is set to 1 before the check
            // and raised to 2 only on success, so a failed check leaves it at 1 and every later
            // call returns empty without checking again.
            if (Module1.DongleStateSurgicalGuideTopForMovingJaw == 0)
            {
                Module1.DongleStateSurgicalGuideTopForMovingJaw = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.DongleCheckFailed();
                    return new List<Tooth>();
                }
                Module1.DongleStateSurgicalGuideTopForMovingJaw = 2;
            }
            else if (Module1.DongleStateSurgicalGuideTopForMovingJaw == 1)
            {
                return new List<Tooth>();
            }

            // Jaw data is read from the first returned tooth. An empty base result, or a jaw
            // without planning data, gives an empty list.
            if (res.Count > 0 && res[0].Jaw != null && res[0].Jaw.ImplantPlanningData != null)
            {
                Jaw jaw = res[0].Jaw;

                if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
                {
                    return new List<Tooth>();
                }
                // A null workflow is treated like combined processing. In that case, if no lower
                // tooth among the input parts has a surgical guide top, priority drops to 0 but
                // the teeth are still returned.
                if (jaw.SurgicalGuideData.SurgicalGuideWorkflow == null || jaw.SurgicalGuideData.SurgicalGuideWorkflow.Value == SurgicalGuideData.SurgicalGuideWorkflows.CombinedProcessing)
                {
                    bool lowerJawHasSurgicalGuideTop = false;
                    foreach (ToothPart tp in jaw.AllPartsOfTypes(GetInputParts()))
                    {
                        if (tp.Tooth.IsLower != null && tp.Tooth.IsLower.Value && tp.Tooth[ToothPartType.SurgicalGuideTop] != null)
                        {
                            lowerJawHasSurgicalGuideTop = true;
                            break;
                        }
                    }
                    if (!lowerJawHasSurgicalGuideTop)
                    {
                        priority = 0;
                    }
                }

                return res;
            }

            return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Lower teeth are rejected. Null leaves the decision open.
            if (t.IsLower != null && t.IsLower.Value)
            {
                return false;
            }
            return null;
        }
    }
}
