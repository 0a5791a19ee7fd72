/*
 * Narrows the base processor's applicable teeth to lower-jaw teeth in cases planned on both jaws,
 * and rejects upper teeth one by one in IsApplicableTooth. GetApplicableTeeth first runs a
 * one-time gate kept in the shared Module1.xhg value. It is 0 before the check, 1 while the check
 * runs and 2 after it passes. A failed check returns an empty list before xhg reaches 2, and every
 * call that sees 1 also returns empty. After the gate, the method needs a jaw with planning data,
 * JawType.Both, and a workflow other than ScanCroppingAndImplantPlanning.
 */
using DentalData;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public partial class SurgicalGuideTopForStaticJawProcessor : SurgicalGuideTopProcessor
    {
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);

			if (Module1.xhg == 0)
			{
				Module1.xhg = 1;
				if (!Module1.DongleActivatorCheckSyncT(11, 0))
				{
					Module1.anit();
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
				Module1.xhg = 2;
			}
			else if (Module1.xhg == 1)
			{
				return new List<Tooth>();
			}
            // Only the first tooth's jaw is checked, so all returned teeth are taken to share it.
            if (result.Count == 0 || result[0].Jaw == null || result[0].Jaw.ImplantPlanningData == null)
            {
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			Jaw jaw = result[0].Jaw;
			if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
            SurgicalGuideData.SurgicalGuideWorkflows? surgicalGuideWorkflow = jaw.SurgicalGuideData.SurgicalGuideWorkflow;
            if (surgicalGuideWorkflow.HasValue)
            {
				SurgicalGuideData.SurgicalGuideWorkflows valueOrDefault = jaw.SurgicalGuideData.SurgicalGuideWorkflow.GetValueOrDefault();
				if (valueOrDefault == SurgicalGuideData.SurgicalGuideWorkflows.ScanCroppingAndImplantPlanning)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
			}
            List<Tooth> list = new List<Tooth>();
			foreach (Tooth item in result)
			{
				// A null IsLower counts as false, so teeth whose side is unknown are dropped.
				bool? isLower = item.IsLower;
				bool valueOrDefault2 = isLower.GetValueOrDefault();
				if (valueOrDefault2)
				{
					list.Add(item);
				}
			}
			GC.KeepAlive(this);
			return list;
		}

		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			// IsUpper must have a value, since the cast throws when it is null; teeth that are not
			// upper get null rather than true.
			if ((bool)t.IsUpper)
			{
                bool? result = false;
				GC.KeepAlive(this);
				return result;
			}
			return null;
		}
	}
}
