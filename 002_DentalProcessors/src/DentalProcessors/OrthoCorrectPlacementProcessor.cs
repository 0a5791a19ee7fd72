/*
 * Applies orthodontic placement correction to resized restorative tooth models, reading and
 * writing only that part type, with tooth scaling and symmetry features turned off. It narrows the
 * teeth the base class accepts to sessions where ortho setups are enabled.
 */
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DentalProcessors
{
	public class OrthoCorrectPlacementProcessor : CorrectPlacementProcessorNew
	{
		public OrthoCorrectPlacementProcessor()
		{
			bool constructed = false;
			try
			{
				ControlTypeName = "DentalProcessorControls.Ortho.OrthoCorrectPlacementProcessorControl";
				JawMovementAllowed = false;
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

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.RestorativeToothModelResized);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			return new ToothPartTypeCollection(ToothPartType.RestorativeToothModelResized);
		}

		public override bool? DisallowAnyToothScalingForAnyTooth()
		{
			bool? result = new bool?(true);
			GC.KeepAlive(this);
			return result;
		}

		public override bool? DisallowAnySymmetryFeature()
		{
			bool? result = new bool?(true);
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// Teeth accepted by the base are dropped unless ortho mode is on or allowed for
		/// restoratives, virtual setups are allowed, and the first tooth's jaw does not exclude
		/// ortho plans; a missing option counts as included. On success priority is reset to 0,
		/// while a null or empty base result comes back unchanged with the base's priority.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (applicableTeeth != null && applicableTeeth.Count != 0)
			{
				if (!ApplicationSettings.OrthoModeAllowForRestorative)
				{
					if (!ApplicationSettings.OrthoMode)
					{
						List<Tooth> result = new List<Tooth>();
						GC.KeepAlive(this);
						return result;
					}
				}
				if (!DentalProcessorDLL.OrthoVirtualSetupAllowed)
				{
					List<Tooth> result = new List<Tooth>();
					GC.KeepAlive(this);
					return result;
				}
				Jaw jaw = applicableTeeth[0].Jaw;
				if (jaw.TreatmentPlanOptions != null)
				{
					bool? includeOrthoPlans = jaw.TreatmentPlanOptions.InteractiveSessionIncludeOrthoPlans;
					if (!includeOrthoPlans.GetValueOrDefault(true))
					{
						List<Tooth> result = new List<Tooth>();
						GC.KeepAlive(this);
						return result;
					}
				}
				priority = 0;
				return applicableTeeth;
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}
	}
}
