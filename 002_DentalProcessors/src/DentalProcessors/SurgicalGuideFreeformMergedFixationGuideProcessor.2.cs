/*
 * Selects the teeth that already carry a merged fixation guide part so the freeform step can
 * reshape it, in implant planning mode only. The selection passes the base test, a one-time
 * license check, a global disable setting and a precise-registration check, in that order. The
 * part declarations report the merged guide as both input and modified part, and the freeform
 * clearance part as a clearance object.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalProcessors;
using Singular.Parameters;
using System.Windows.Threading;
using Singular;
using System.Collections.Concurrent;

namespace DentalProcessors
{
	/// <summary>
	/// This merges the part together 
	/// </summary>
	public class SurgicalGuideFreeformMergedFixationGuideProcessor : SurgicalGuideFreeformProcessorBase
	{
		public SurgicalGuideFreeformMergedFixationGuideProcessor() : base()
		{
			// Prefix for debug output files of this processor.
			m_DebugFileName = "SurgicalGuideFreeformMergedFixationGuideProcessor_BottomPart_";
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count > 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.ImplantPlanningData != null)
			{
				List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);
				// Returning before the license check means no dongle check runs while the base
				// finds no teeth.
				if (retVal.Count == 0) return retVal;//only apply to these teeth

				if (LicenseGuard.FreeformMergedFixationGuideLicenseState == 0)
				{
					LicenseGuard.FreeformMergedFixationGuideLicenseState = 1;
					if (!LicenseGuard.DongleActivatorCheckSyncT(34, 0))
					{
						LicenseGuard.OnLicenseCheckFailed();
						return new List<Tooth>();
					}
					LicenseGuard.FreeformMergedFixationGuideLicenseState = 2;
				}
				else if (LicenseGuard.FreeformMergedFixationGuideLicenseState == 1)
				{
					return new List<Tooth>();
				}
				
				if (DentalData.Config.ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled) return new List<Tooth>() { }; //do not apply

				// Precise registration is read from the first tooth's jaw and applies to the whole
				// list.
				if (retVal[0].Jaw.ImplantPlanningData.HasPreciseRegistration == false) return new List<Tooth>() { };

				List<Tooth> returnList = new List<Tooth>();
				// Teeth without a FixationGuideMerged part are dropped, so the result is empty if
				// no guide has been merged yet.
				foreach (var retValTooth in retVal)
				{
                    if (retValTooth[ToothPartType.FixationGuideMerged] != null)
                    {
						returnList.Add(retValTooth);
					}
				}

				return returnList;
			}
			return new List<Tooth>();
		}



		public override ToothPartTypeCollection GetInputParts()
		{
			var req = new ToothPartTypeCollection(ToothPartType.FixationGuideMerged, ToothPartType.FixationGuideFreeformClearance );
			return req;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			var req = DentalData.ToothPartTypeCollection.SurgicalGuideFreeformMergedFixationGuideProcessorRequiredToothParts;
			return req;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.FixationGuideMerged);
		}

		public override ToothPartTypeCollection GetClearanceObjects()
		{
			return new ToothPartTypeCollection(ToothPartType.FixationGuideFreeformClearance);
		}


		public override List<ToothPart> CollidingToothPartsWithInvasiveParts()
		{
			ToothPartTypeCollection invasiveTypes = new ToothPartTypeCollection(ToothPartType.FullAnatomic);
			ToothPartTypeCollection hideParts = new ToothPartTypeCollection(ToothPartType.FixationGuideMerged);
			// Full anatomic parts are the invasive types, and the merged guide is passed as the
			// part to hide; the utility returns the parts found colliding on this processor's jaw.
			List<ToothPart> collidingObjects = ImplantPlanningUtilities.CheckToothPartsForCollisionsWithOtherToothParts(invasiveTypes, hideParts, GetJaw());
			return collidingObjects;
		}


    }


}
