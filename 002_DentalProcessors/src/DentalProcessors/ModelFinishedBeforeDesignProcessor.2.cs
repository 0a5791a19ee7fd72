/*
 * A processor that declares the model builder results as both its input and modified parts. It
 * stamps its own type on each part it would modify. The static helpers report whether any part of
 * the given teeth, or of a jaw's teeth, carries that stamp.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors;

public class ModelFinishedBeforeDesignProcessor : IProcessor
{
	public ModelFinishedBeforeDesignProcessor()
	{
		var flag = false;
		try
		{
			ControlTypeName = "DentalProcessorControls.ModelFinishedBeforeDesignProcessorControl";
			flag = true;
		}
		finally
		{
			if (!flag)
				base.Dispose(true);
		}
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		var result = ToothPartTypeCollection.ModelBuilderResults;
		GC.KeepAlive(this);

		return result;
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		var result = ToothPartTypeCollection.ModelBuilderResults;
		GC.KeepAlive(this);

		return result;
	}

	public override void MarkProcessorUsed()
	{
		// The parts are taken as non-finalize parts, and each one records this processor's runtime
		// type.
		foreach (var part in GetAllPartsToModify(m_FinalizeAction: false))
			part.SetProcessorsUsed(GetType());
		GC.KeepAlive(this);
	}

	public static bool ModelBuilderFinishedBeforeDesignWasUsed(IEnumerable<Tooth> teeth)
	{
		// Returns true at the first part with a non-zero count for this type, and false for an
		// empty sequence. The finally block disposes the enumerator even on an early return.
		var enumerator = teeth.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
				foreach (var part in enumerator.Current.Parts)
					if (part.GetProcessorsUsedCount(typeof(ModelFinishedBeforeDesignProcessor)) > 0)
						return true;
		}
		finally
		{
			if (enumerator is not null)
				enumerator.Dispose();
		}

		return false;
	}

	public static bool ModelBuilderFinishedBeforeDesignWasUsed(Jaw jaw)
	{
		// Checks only the teeth of the given jaw.
		return ModelBuilderFinishedBeforeDesignWasUsed(jaw.Teeth);
	}
}
