/*
 * Selects lower teeth for extracting the gingiva contact surface on the static jaw, after the base
 * selection and a one-time license check in LicenseGuard, and only when the lower jaw is selected
 * for planning.
 */
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
	/// <summary>
	/// find the surface facing the dental contact, and store former part with
	/// </summary>
	public class SurgicalGuideExtractGingivaContactSurfaceForStaticJawProcessor : ExtractSurgicalGuideBottomProcessor
	{
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			if (LicenseGuard.ExtractGingivaStaticJawLicenseState == 0)
			{
				LicenseGuard.ExtractGingivaStaticJawLicenseState = 1;
				if (!LicenseGuard.DongleActivatorCheckSyncT(11, 0))
				{
					LicenseGuard.OnLicenseCheckFailed();
					return new List<Tooth>();
				}
				LicenseGuard.ExtractGingivaStaticJawLicenseState = 2;
			}
			else if (LicenseGuard.ExtractGingivaStaticJawLicenseState == 1)
			{
				return new List<Tooth>();
			}

			if (applicableTeeth.Count > 0 
				&& applicableTeeth[0].Jaw != null
				&& applicableTeeth[0].Jaw.ImplantPlanningData != null)
			{
				var jaw = applicableTeeth[0].Jaw;

				// Any selection other than Lower, including Both, yields no teeth.
				if(jaw.ImplantPlanningData.SelectedJawForPlanning!=JawType.Lower ) return new List<Tooth>();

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
			// Invalid tooth numbers and upper teeth are rejected; anything else is left undecided.
			if (t.HasValidToothNumber == false || t.IsUpper == true) return false;
			return null;
		}

	}
}
