/*
 * Declares a processor that works on a whole jaw. GetApplicableTeeth forwards only tooth lists of
 * 16 or 14 entries whose first tooth has a jaw set, and SetOverrideFilename stores a file name in
 * m_overrideFilename.
 */
using System;
using System.Collections.Generic;

namespace DentalProcessors;

public class SaveToothBowProcessor : DentalHelperLib.IProcessor
{
	private string m_overrideFilename;

	public SaveToothBowProcessor()
	{
		bool constructed = false;
		try
		{
			m_overrideFilename = null;
			ControlTypeName = "DentalProcessorControls.SaveToothBowProcessorControl";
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

	public override DentalData.ReconstructionTypeCollection GetRequiredReconstructionType()
	{
		return new DentalData.ReconstructionTypeCollection((DentalData.ReconstructionType)13);
	}

	public override DentalData.ToothPartTypeCollection GetInputParts()
	{
		return new DentalData.ToothPartTypeCollection((DentalData.ToothPartType)11);
	}

	public void SetOverrideFilename(string s)
	{
		m_overrideFilename = s;
	}

	public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
	{
		// Count is checked before tryTeeth[0] is read, so an empty list returns empty safely. A
		// list of 15 also returns empty, as does a list of 16 whose first tooth has a null Jaw.
		if ((tryTeeth.Count != 16 && tryTeeth.Count != 14) || tryTeeth[0].Jaw == null)
		{
			GC.KeepAlive(this);
			return new List<DentalData.Tooth>();
		}
		return base.GetApplicableTeeth(tryTeeth, ref priority);
	}
}
