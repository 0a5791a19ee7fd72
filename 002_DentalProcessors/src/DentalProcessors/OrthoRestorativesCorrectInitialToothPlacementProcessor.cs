/*
 * Two placement-correction steps for restorative tooth models in ortho treatment. The initial step
 * works on models before adaptation and forbids every part unless ortho or exo-ortho mode is on.
 * The derived step also covers ortho-plan restorative models and reads them alone unless
 * ApplicableTeethRequireOrthoRestoratives is false. It chooses which teeth of the jaw go to the
 * base class according to which ortho restorative models exist.
 */
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DentalProcessors
{
	public class OrthoRestorativesCorrectInitialToothPlacementProcessor : CorrectPlacementProcessorNew
	{
		/// <summary>
		/// Null is treated like true by the derived GetInputParts.
		/// </summary>
		public bool? ApplicableTeethRequireOrthoRestoratives;

		public OrthoRestorativesCorrectInitialToothPlacementProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.Ortho.OrthoRestorativesCorrectPlacementProcessorControl";
				JawMovementAllowed = false;
				TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = false;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Either ortho mode empties the forbidden set; with neither mode on, every part type is
		/// forbidden.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			if (!ApplicationSettings.ExoOrthoMode && !ApplicationSettings.OrthoMode)
			{
				ToothPartTypeCollection allParts = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return allParts;
			}
			ToothPartTypeCollection noParts = ToothPartTypeCollection.None;
			GC.KeepAlive(this);
			return noParts;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
			GC.KeepAlive(this);
			return result;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
			GC.KeepAlive(this);
			return result;
		}
	}

	public class OrthoRestorativesCorrectPlacementProcessor : OrthoRestorativesCorrectInitialToothPlacementProcessor
	{
		public OrthoRestorativesCorrectPlacementProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.Ortho.OrthoRestorativesCorrectPlacementProcessorControl";
				JawMovementAllowed = false;
				TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = false;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Modifies ortho-plan restorative models as well as the before-adaptation models the base
		/// step handles.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection result = ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Only an explicit false adds the before-adaptation models to the input; null and true
		/// read the ortho-plan models alone.
		/// </summary>
		public override ToothPartTypeCollection GetInputParts()
		{
			bool? applicableTeethRequireOrthoRestoratives = this.ApplicableTeethRequireOrthoRestoratives;
			if (!applicableTeethRequireOrthoRestoratives.GetValueOrDefault(true))
			{
				ToothPartTypeCollection joinedParts = ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation);
				GC.KeepAlive(this);
				return joinedParts;
			}
			ToothPartTypeCollection orthoParts = ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
			GC.KeepAlive(this);
			return orthoParts;
		}

		/// <summary>
		/// Null or empty input is returned as is. Otherwise the jaw of the first tooth decides:
		/// treatment plan options that exclude ortho plans or restorations give an empty list, and
		/// a null option counts as included.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			if (tryTeeth != null)
			{
				if (tryTeeth.Count != 0)
				{
					Jaw jaw = tryTeeth[0].Jaw;
					List<Tooth> toothList;
					if (jaw.TreatmentPlanOptions != null)
					{
						TreatmentPlanOptions treatmentPlanOptions = jaw.TreatmentPlanOptions;
						bool? includeOrthoPlans = treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans;
						if (!includeOrthoPlans.GetValueOrDefault(true))
						{
							List<Tooth> result = new List<Tooth>();
							GC.KeepAlive(this);
							return result;
						}
						bool? includeRestorations = treatmentPlanOptions.InteractiveSessionIncludeRestorations;
						if (!includeRestorations.GetValueOrDefault(true))
						{
							List<Tooth> result = new List<Tooth>();
							GC.KeepAlive(this);
							return result;
						}
					}
					// The same part query runs once with true and once with false. Parts found
					// only by the true query limit the teeth to the upper ones, parts found only
					// by the false query limit them to the lower ones, and parts found by both
					// keep all teeth. If neither query finds parts, the list is empty. The chosen
					// teeth are then filtered by the base class.
					bool hasUpperRestorativeParts = jaw.AllPartsOfType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartType.RestorativeToothModelResized), new bool?(true)).Count > 0;
					bool hasLowerRestorativeParts = jaw.AllPartsOfType(ToothPartTypeCollection.OrthoPlanRestorativeToothModels.Join(ToothPartType.RestorativeToothModelResized), new bool?(false)).Count > 0;
					if (hasUpperRestorativeParts)
					{
						if (hasLowerRestorativeParts)
						{
							toothList = new List<Tooth>(tryTeeth);
						}
						else
						{
							toothList = ToothList.GetUpperTeeth(tryTeeth);
						}
					}
					else
					{
						if (!hasLowerRestorativeParts)
						{
							List<Tooth> result = new List<Tooth>();
							GC.KeepAlive(this);
							return result;
						}
						toothList = ToothList.GetLowerTeeth(tryTeeth);
					}
					return base.GetApplicableTeeth(toothList, ref priority);
				}
			}
			GC.KeepAlive(this);
			return tryTeeth;
		}
	}
}
