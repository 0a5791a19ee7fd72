/*
 * Narrows the base selection for the bottom surgical guide on the static jaw to lower teeth. This
 * happens only after a license check shared through LicenseGuard passes, and only when planning
 * covers both jaws outside the freeform fixation guide workflow.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
	/////
	/////This is the Bottom part of the Surgical Guide
	/////
	public partial class SurgicalGuideBottomForStaticJawProcessor : SurgicalGuideBottomProcessor
	{

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			// State 0 means not yet checked. It is set to 1 before the dongle check and raised to
			// 2 only on success, so after a failure every later call returns an empty list without
			// checking again.
			if (LicenseGuard.BottomForStaticJawLicenseState == 0)
			{
				LicenseGuard.BottomForStaticJawLicenseState = 1;
				if (!LicenseGuard.DongleActivatorCheckSyncT(11, 0))
				{
					LicenseGuard.OnLicenseCheckFailed();
					return new List<Tooth>();
				}
				LicenseGuard.BottomForStaticJawLicenseState = 2;
			}
			else if (LicenseGuard.BottomForStaticJawLicenseState == 1)
			{
				return new List<Tooth>();
			}
			
			if (    applicableTeeth.Count > 0 
				&& applicableTeeth[0].Jaw != null
				&& applicableTeeth[0].Jaw.ImplantPlanningData != null)
			{
				// The first tooth's jaw stands for the whole list.
				var jaw = applicableTeeth[0].Jaw;
				if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
				{
					return new List<Tooth>();
				}

				if(jaw.SurgicalGuideData.SurgicalGuideWorkflow == SurgicalGuideData.SurgicalGuideWorkflows.FixationGuideFreeform ) return new List<Tooth>();
				
				var retVal = new List<Tooth>();
				foreach (var tooth in applicableTeeth)
				{
					if (tooth.IsLower == true)
					{
						retVal.Add(tooth);
					}
				}
				return retVal;
			}
			return new List<Tooth>();
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Upper teeth are rejected outright; null leaves the decision to other rules.
			if ((bool) t.IsUpper) return false;
			return null;
		}

	


	}
}
