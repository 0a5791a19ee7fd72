/*
 * Chooses the teeth for merging the fixation guide and sets priority by whether a merged guide
 * still has to be built for the static jaw, the moving jaw or both. GetApplicableTeeth runs the
 * license check, the base selection and a per-jaw search of existing FixationGuideMerged parts.
 * PrepareAction sets up the creation flags from the upper and lower teeth before merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using Singular.IoService;

namespace DentalProcessors
{
	/// <summary>
	/// This merges the part together
	/// </summary>
	public class SurgicalGuideMergeFixationGuideProcessor : SurgicalGuideMergePartsProcessor
	{

		public override void PrepareAction()
		{
			base.PrepareAction();

			List<Tooth> applicableTeethUpper = ApplicableTeethUpper;
			List<Tooth> applicableTeethLower= ApplicableTeethLower;

			ImplantPlanningUtilities.SetupFixationGuideCreationFlagsIfNotAlreadyDone(GetJaw(), applicableTeethUpper, applicableTeethLower);

		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.FixationGuideMerged);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			var required = ToothPartTypeCollection.SurgicalGuideMergeFixationGuideProcessorRequiredToothParts;
			return required;
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			// Starts from the required parts and adds the static design support, decoration,
			// clearance and match box parts.
			var req = ToothPartTypeCollection.SurgicalGuideMergeFixationGuideProcessorRequiredToothParts.Join(ToothPartType.DesignSupportStatic).Join(ToothPartType.DecorationPart).Join(ToothPartType.DesignSupportClearance).Join(ToothPartType.DesignSupportMatchBox);
			return req;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && tryTeeth.Count > 0 && 
				tryTeeth[0].Jaw != null &&
                tryTeeth[0].Jaw.SurgicalGuideData!=null &&
                tryTeeth[0].Jaw.ImplantPlanningData!=null)
			{
				// License state 1 blocks all later calls after a failed check; 2 skips the check.
				if (LicenseGuard.MergeFixationGuideLicenseState == 0)
				{
					LicenseGuard.MergeFixationGuideLicenseState = 1;
					if (!LicenseGuard.DongleActivatorCheckSyncT(34, 0))
					{
						LicenseGuard.OnLicenseCheckFailed();
						return new List<Tooth>();
					}
					LicenseGuard.MergeFixationGuideLicenseState = 2;
				}
				else if (LicenseGuard.MergeFixationGuideLicenseState == 1)
				{
					return new List<Tooth>();
				}

				var jaw = tryTeeth[0].Jaw;

				List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);//basic test
				var noCreate = ImplantPlanningUtilities.GetJawWhereFixationGuideCanCreated(jaw);
				// The branch is entered when the base finds teeth and some jaw can take a guide,
				// or when any merged guide already exists.
				if (retVal.Count>0 && noCreate != JawType.None || jaw.AllPartsOfType(ToothPartType.FixationGuideMerged).Count > 0)
				{
					var resultRetVal = new List<Tooth> { };

					// With no request recorded for either jaw, the full base list is returned at
					// top priority.
					if(jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == null 
						&& jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == null)
					{
						priority = 0;//always prefer it that way
						return retVal;
					}

					//now we test whether it is really needed
					bool loadRetVal = true;
					bool staticJawChecked = false;
					bool isDualJaw = jaw.ImplantPlanningData.IsDualJawPlanning;
					// The static-jaw branch runs when a request exists and is true, or when
					// creation is possible on Lower or Upper.
					if(jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw != null && 
						(jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == true ||
						 noCreate == JawType.Lower ||
						 noCreate == JawType.Upper))
					{
						bool? hasFixationGuide = null;
						// In dual-jaw planning only an upper guide counts for the static jaw;
						// otherwise an upper or LowerOrStaticJaw guide does.
						foreach(var fixationGuide in jaw.AllPartsOfType(ToothPartType.FixationGuideMerged))
						{
							if(isDualJaw && fixationGuide.JawType==JawType.Upper)
							{
								hasFixationGuide = true;
								break;
							}
							else if(!isDualJaw)
							{
								if(fixationGuide.JawType==JawType.Upper || fixationGuide.JawType==JawType.LowerOrStaticJaw)
								{
									hasFixationGuide = true;
									break;
								}
							}
						}

						staticJawChecked = true;
						if(hasFixationGuide == null)
						{
							hasFixationGuide = false;
						}

						foreach (var retValTooth in retVal)
						{
							if (resultRetVal.Contains(retValTooth) == false)
							{
								// Dual-jaw planning skips teeth marked as not lower; single-jaw
								// planning adds every base tooth.
								if(isDualJaw==true) 
								{
									if (retValTooth.IsLower==false) continue;
								}
								resultRetVal.Add(retValTooth);
							}
						}
						
						// loadRetVal stays true, meaning a guide is needed, only if none was
						// found.
						loadRetVal = !(bool)hasFixationGuide;
					}
			

					if(jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw != null && 
						(jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == true ||
						 noCreate == JawType.Lower ||
						 noCreate == JawType.LowerOrStaticJaw))
					{
						bool? hasFixationGuide = null;
						// For the moving jaw only a LowerOrStaticJaw guide counts.
						foreach(var fixationGuide in jaw.AllPartsOfType(ToothPartType.FixationGuideMerged))
						{
							if(fixationGuide.JawType==JawType.LowerOrStaticJaw)
							{
								hasFixationGuide = true;
								break;
							}
						}

						if(hasFixationGuide == null )
						{
							hasFixationGuide = false;
						}

						foreach (var retValTooth in retVal)
						{
							if (resultRetVal.Contains(retValTooth) == false)
							{
								// Only upper teeth are added, and teeth already added by the
								// static branch are not repeated.
								if(retValTooth.IsUpper==true) resultRetVal.Add(retValTooth);
							}
						}
						// When both requests are evaluated, a guide is still needed if either jaw
						// lacks one.
						loadRetVal = !(bool)hasFixationGuide || (staticJawChecked && loadRetVal);
						}
						

					// Priority 0 is set when a guide is still missing or the default workflow
					// option equals 2; otherwise priority keeps the value from the base selection.
					// Example: a static guide found and a moving guide missing gives loadRetVal
					// true, so priority becomes 0.
					if(loadRetVal == true || DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.DefaultFixationGuideWorkflowOption==2) priority = 0;//always prefer it that way

					return resultRetVal;
				}
			}

			return new List<Tooth>();
		}

		/// <summary>
		/// Existing vertical support enamel parts are always kept in the merge; other types fall
		/// back to the base rule.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
public override bool AlwaysKeepThisExistingMergedPart(ToothPart tp)
		{
			if(tp != null && tp.PartType == DentalData.ToothPartType.FixationGuideVerticalSupportEnamel) return true;
			return base.AlwaysKeepThisExistingMergedPart(tp);
		}

		public override bool AutoNextStepAfterSuccessfulMerge
		{
			// True only when _WizardManagerCreatedThisProcessor is true; null counts as false.
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
get
			{
				return _WizardManagerCreatedThisProcessor??false;
			}
		}

public override bool IsFixationGuideCase
		{
			// Always true, marking every merge by this processor as a fixation guide case.
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
get
			{
				return true;
			}
		}
	}
}
