/*
 * Limits mesh editing to the face scan part, which is both the part it needs and the part it
 * changes; which teeth qualify is left to the base editor unless a setting disables the processor.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
	public class FaceScanEditProcessor : MeshEditProcessor
	{
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// When disabled, every tooth is rejected at once and the base checks never run.
			if (Config.ApplicationSettings.FaceScanEditProcessorIsDisabled)
			{
				GC.KeepAlive(this);
				return new bool?(false);
			}
			return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.FaceScan
			});
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(new ToothPartType[]
			{
				ToothPartType.FaceScan
			});
		}
	}
}
