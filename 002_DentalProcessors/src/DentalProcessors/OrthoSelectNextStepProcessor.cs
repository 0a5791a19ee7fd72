/*
 * Decides whether the ortho-specific next-step choice applies to a jaw, and at what priority, from
 * three tri-state checks: smile design done, Fipos virtual setup done and planning submission
 * done. In the first two checks, null means the stage does not apply, false means it is still
 * pending and true means it is done. GetApplicableTeeth counts null as satisfied by comparing with
 * != false. IsOrthoFiposDone creates a helper setup processor on first need and keeps it in a
 * field until Dispose releases it.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

namespace DentalProcessors
{
	public class OrthoSelectNextStepProcessor : SelectNextStepProcessor
	{
		/// <summary>
		/// Created lazily by IsOrthoFiposDone, and only when the jaw has no polished slice parts
		/// yet; disposed and cleared in Dispose.
		/// </summary>
		private OrthoVirtualSetupProcessor _OrthoVirtualSetupProcessor;

		public bool? TreatmentPlanOption_HadInitialOnNext;
		public bool? TreatmentPlanOption_HadOrthoOnNext;

		public OrthoSelectNextStepProcessor()
		{
		}

		public override ToothPartTypeCollection GetModifiedPartsIndirectly()
		{
			// The base class's indirectly modified parts are appended to the ortho restorative
			// model types; a null from the base adds nothing.
			ToothPartTypeCollection result = ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
			ToothPartTypeCollection base_base_base_GetModifiedPartsIndirectly = base.GetModifiedPartsIndirectly();
			if (base_base_base_GetModifiedPartsIndirectly != null)
			{
				result.AddRange(base_base_base_GetModifiedPartsIndirectly);
			}
			return result;
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return base.GetRequiredParts();
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return base.GetInputParts();
		}

		/// <summary>
		/// True only when the jaw has started smile design, has settings and has both landmark and
		/// rendering parts. If not done, the result is false when smile design is supported and
		/// null when it is not. Example: landmarks without a rendering model and support off gives
		/// null.
		/// </summary>
		public bool? IsSmileDesignDone(Jaw jaw)
		{
			int SmileDesignDone;
			SmileDesignDone = ((jaw.SmileDesignWasStartedOnce == true) && (jaw.smileDesignSettings != null) && (jaw.AllPartsOfType(ToothPartType.SmileDesignLandmarks).Count > 0) && (jaw.AllPartsOfType(ToothPartType.SmileDesignRenderingModel).Count > 0)) ? 1 : 0;

			if (SmileDesignDone != 1 && !DentalProcessorDLL.SmileDesignSupported)
			{
				return null;
			}

			return SmileDesignDone == 1;
		}

		/// <summary>
		/// Any polished occlusal plane slice part means done. Without one, the helper finding no
		/// applicable teeth gives null (not applicable), and any applicable tooth gives false.
		/// </summary>
		public bool? IsOrthoFiposDone(Jaw jaw)
		{
			bool OrthoDone = jaw.AllPartsOfType(ToothPartType.OrthoVirtualSetupFibonacciPolishedOcclusalPlanSlices).Count > 0;
			if (!OrthoDone)
			{
				if (_OrthoVirtualSetupProcessor == null)
				{
					_OrthoVirtualSetupProcessor = new OrthoVirtualSetupFiposServiceProcessor();
				}
				int doneCheckPriority = 0;
				if (_OrthoVirtualSetupProcessor.GetApplicableTeeth(jaw.Teeth, ref doneCheckPriority).Count == 0)
				{
					return null;
				}
				if (doneCheckPriority > 0)
				{
					return false;
				}
			}
			return OrthoDone;
		}

		public bool? IsOrthoSimulationPlanningSubmissionDone(Jaw jaw)
		{
			// A null Fipos result fails the == true test, so this yields false, never null.
			bool SimulationPlanningSubmissionDone = jaw.PlanningIdAndPatientForBackendIsAvailable && IsOrthoFiposDone(jaw) == true;
			return SimulationPlanningSubmissionDone;
		}

		public bool? SuggestFinishItButton(Jaw jaw)
		{
			if ((jaw is null))
			{
				return false;
			}
			// The two done checks read the processor's own jaw from GetJaw(), while the library
			// model and pontic count reads the jaw argument.
			bool AllCorrect = IsSmileDesignDone(GetJaw()) == true && IsOrthoFiposDone(GetJaw()) == true &&
				jaw.AllPartsOfTypes(ToothPartTypeCollection.LibraryModelsForSmileCreatorReport.Join(ToothPartTypeCollection.Pontics)).Count > 0;

			return AllCorrect;
		}

		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth != null && tryTeeth.Count > 0)
			{
				// Outside the dedicated ExoOrtho next-step mode, a non-empty list yields an empty
				// one, so this step never applies there.
				if (            ApplicationSettings.ExoOrthoMode && ApplicationSettings.ExoOrthoModeDedicatedSelectNextStep)
				{
					Jaw jaw = tryTeeth[0].Jaw;
					// A null (unsupported) smile design counts as done, so only a definite false
					// blocks this branch.
					bool SmileDesignDone = IsSmileDesignDone(jaw) != false;
					if (IsOrthoFiposDone(jaw) != false && SmileDesignDone)
					{
						if (ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepCheckSubmission)
						{
							if (IsOrthoSimulationPlanningSubmissionDone(jaw) == false)
							{
								// An unsubmitted plan raises the priority so this step is offered
								// ahead of others.
								if (ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepCheckSubmissionUseHighPriority)
								{
									priority = HighPriority;
								}
								else
								{
									priority = ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepCheckSubmissionPriority;
								}
								return tryTeeth;
							}
						}
						if (ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepAlwaysUsePriority)
						{
							// Uses the configured override priority when it has a value, else the
							// submission priority.
							priority = ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepAlwaysUseThisHighPriority.GetValueOrDefault(ApplicationSettings.ExoOrthoModeDedicatedSelectNextStepCheckSubmissionPriority);
						}
						else
						{
							priority = 0;
						}
					}
					else
					{
						// Smile design or Fipos is still pending, so the step gets high priority.
						priority = HighPriority;
					}
					return tryTeeth;
				}
				return new List<Tooth>();
			}
			// A null or empty input list is returned unchanged.
			return tryTeeth;
		}

		protected override void Dispose(bool disposing)
		{
			// The base disposal sits in finally, so it runs even if disposing the helper throws.
			try
			{
				if (_OrthoVirtualSetupProcessor != null)
				{
					_OrthoVirtualSetupProcessor.Dispose();
				}
				_OrthoVirtualSetupProcessor = null;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
