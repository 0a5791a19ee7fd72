/*
 * Selects teeth for extracting the gingiva contact surface on the moving jaw, after the base
 * selection and a one-time license check. It applies only when the lower jaw is selected for
 * planning and design information for the upper jaw exists. The workflow accessors read and write
 * the moving-jaw workflow fields of the jaw's SurgicalGuideData rather than the shared ones.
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
	public class SurgicalGuideExtractGingivaContactSurfaceForMovingJawProcessor : ExtractSurgicalGuideBottomProcessor
	{
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

			// This processor has its own state field in LicenseGuard: 1 after a failed check
			// blocks all later calls, and 2 skips the check.
			if (LicenseGuard.ExtractGingivaMovingJawLicenseState == 0)
			{
				LicenseGuard.ExtractGingivaMovingJawLicenseState = 1;
				if (!LicenseGuard.DongleActivatorCheckSyncT(11, 0))
				{
					LicenseGuard.OnLicenseCheckFailed();
					return new List<Tooth>();
				}
				LicenseGuard.ExtractGingivaMovingJawLicenseState = 2;
			}
			else if (LicenseGuard.ExtractGingivaMovingJawLicenseState == 1)
			{
				return new List<Tooth>();
			}

			if (   applicableTeeth.Count > 0
				&& applicableTeeth[0].Jaw != null
				&& applicableTeeth[0].Jaw.ImplantPlanningData != null
				&& applicableTeeth[0].Jaw.SurgicalGuideData != null)
			{
				var jaw = applicableTeeth[0].Jaw;

				if(jaw.ImplantPlanningData.SelectedJawForPlanning!=JawType.Lower ) return new List<Tooth>();

				if(jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw.ContainsKey(JawType.Upper))
				{
					var tp = jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Upper].PartUsedForGuideDesign;
					// Priority drops to 0 when the upper design part is missing or disposed, or
					// when a gingiva contact surface is requested but the part has no former
					// merged part yet.
					if(tp == null || tp.IsDisposedViewerObject || (tp.Tooth[ToothPartType.FormerOfMergedPart] == null && jaw.SurgicalGuideData.SurgicalGuideDesignInformationForEachJaw[JawType.Upper].DefineGingivaContactSurface))
					{
						priority = 0;
					}

					var retVal = new List<Tooth>();
					foreach (var tooth in applicableTeeth)
					{
						if (tooth.IsUpper == true)
						{
							retVal.Add(tooth);
						}
					}
					return applicableTeeth;
				}

				return new List<Tooth>();
			}
			return new List<Tooth>();
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// Rejects teeth without a valid number and lower teeth; null defers the decision.
			if (t.HasValidToothNumber == false || t.IsLower == true) return false;
			return null;
		}

		public override SurgicalGuideData.SurgicalGuideWorkflows? GetSurgicalGuideWorkflowMode()
		{
			// Returns null when there is no jaw or no guide data, so callers must handle a missing
			// mode.
			if (GetJaw() != null && GetJaw().SurgicalGuideData != null) return GetJaw().SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw;
			return null;
		}

		public override void SetSurgicalGuideWorkflowMode(SurgicalGuideData.SurgicalGuideWorkflows workflow)
		{
			if (GetJaw() != null && GetJaw().SurgicalGuideData != null) 	GetJaw().SurgicalGuideData.SurgicalGuideWorkflowForMovingJaw = workflow;
		}

		public override void ResetSurgicalGuideWorkflowMode()
		{
			if (GetJaw() != null && GetJaw().SurgicalGuideData != null) GetJaw().SurgicalGuideData.ResetSurgicalGuideWorkflowModeForMovingJaw();
		}
		

	}
}
