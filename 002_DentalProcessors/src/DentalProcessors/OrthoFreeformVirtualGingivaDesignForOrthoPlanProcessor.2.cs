using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
	public class OrthoFreeformVirtualGingivaDesignForOrthoPlanProcessor : FreeformVirtualWaxUpBaseProcessor
	{
		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.VirtualGingiva);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.VirtualGingiva);
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.VirtualGingiva);
		}

		/// <summary>
		/// Which teeth this processor is applicable on. 
		/// <param name="tryTeeth">The teeth that need to be checked, if null then scene teeth to be checked.</param>
		/// <param name="priority">The priority of this processor in this situation, lower values indicate higher priority.</param>
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			// Null or empty results from the base are returned as they are, without the mode
			// checks.
			if (applicableTeeth == null || applicableTeeth.Count <= 0)
			{
				return applicableTeeth;
			}
			// Any one of the three ortho settings is enough to enable gingiva editing.
			if (!DentalData.Config.ApplicationSettings.OrthoModeAllowForRestorative && !DentalData.Config.ApplicationSettings.OrthoMode && !DentalData.Config.ApplicationSettings.OrthoModeAllowFreeformGingiva)
			{
				return new List<Tooth>();
			}
			TreatmentPlanOptions treatmentPlanOptions = applicableTeeth[0].Jaw.TreatmentPlanOptions;
			// Without treatment plan options gingiva editing stays allowed.
			if (treatmentPlanOptions == null)
			{
				return applicableTeeth;
			}
			bool? interactiveSessionIncludeVirtualGingiva = treatmentPlanOptions.InteractiveSessionIncludeVirtualGingiva;
			// An unset option counts as true; only an explicit false for gingiva or for ortho
			// plans disables the processor.
			if (!interactiveSessionIncludeVirtualGingiva.GetValueOrDefault(true))
			{
				return new List<Tooth>();
			}
			interactiveSessionIncludeVirtualGingiva = treatmentPlanOptions.InteractiveSessionIncludeOrthoPlans;
			if (!interactiveSessionIncludeVirtualGingiva.GetValueOrDefault(true))
			{
				return new List<Tooth>();
			}
			return applicableTeeth;
		}
	}
}
