/*
 * Narrows SurgicalGuideBottomProcessor's tooth selection for the moving jaw. It takes the base
 * result, checks license module 11 once per process using a static denied-first cache, and then
 * filters by the planning selection and the surgical guide workflow. IsApplicableTooth rejects
 * lower teeth one by one.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using DentalProcessors;

namespace DentalProcessors
{
    public partial class SurgicalGuideBottomForMovingJawProcessor : SurgicalGuideBottomProcessor
    {
		// 0: not yet checked, 1: access denied, 2: access granted
		private static int s_applicableTeethDongleState;

		public override List<Tooth> GetApplicableTeeth (List<Tooth> tryTeeth, ref int priority)
		{
			// The base call runs before the license check, so its work is done even when access is
			// then denied.
			var result = base.GetApplicableTeeth(tryTeeth, ref priority);

            // State 1 is set before the check, so a denial is remembered and every later call
            // returns an empty list.
            if (s_applicableTeethDongleState == 0) {
                s_applicableTeethDongleState = 1;
                if (!DongleActivatorToolSyncLoad.DongleActivatorCheckSyncT(11, 0)) {
                    Utils.ShowAccessError(11);
                    return new List<Tooth>();
                }
                s_applicableTeethDongleState = 2;
            } else if (s_applicableTeethDongleState == 1) {
                return new List<Tooth>();
            }

			if (result.Count > 0 && result [0].Jaw?.ImplantPlanningData != null) {
				var jaw = result [0].Jaw;
				
				// Teeth are returned only when both jaws are planned.
				if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both) {
					return new List<Tooth> ();	
				}
				
				// A DeltaGuide workflow on the moving jaw hides the step.
				if (jaw.SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw != null && 
                    jaw.SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw == SurgicalGuideData.SurgicalGuideWorkflows.DeltaGuide) {
					return new List<Tooth>();			
				}

                // With no workflow or the Omnicam workflow, the step keeps its priority only if
                // some lower tooth among the input parts already has a surgical guide bottom.
                // Otherwise the teeth are still returned, but with priority 0.
                if (jaw.SurgicalGuideData.SurgicalGuideWorkflow == null || 
                    jaw.SurgicalGuideData.SurgicalGuideWorkflow == SurgicalGuideData.SurgicalGuideWorkflows.WorkflowOmnicam) {

                    foreach (var currentPart in jaw.AllPartsOfTypes(GetInputParts())) {
                        if (currentPart.Tooth.IsLower == true) {
                            if (currentPart.Tooth [ToothPartType.ToothPartTypeSurgicalGuideBottom] != null) {
                                return result;
                            }
                        }
                    }

                    priority = 0;
                }
                
                return result;
			}

            return new List<Tooth>();
		}


		public override bool? IsApplicableTooth (Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Lower teeth are rejected outright. For all other teeth null is returned, so this
			// override makes no decision for them.
			if (t.IsLower.Value) {
				return false;
			}

			return null;
		}
    }
}
