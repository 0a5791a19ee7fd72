/*
 * Offers a select-next-step processor whose control type is named in the constructor. It applies
 * in ortho or study-model mode whenever the base finds teeth, and it never accepts automatically
 * when the wizard closes.
 */
namespace DentalProcessors;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;

[ProcessorTypeMightNotExistInOlderVersions]
public class OrthoArchiverSelectNextStepProcessor : IProcessor
{
	public OrthoArchiverSelectNextStepProcessor() : base()
	{
		bool succeeded = false;
		try
		{
			ControlTypeName = "DentalProcessorControls.Ortho.OrthoArchiverSelectNextStepProcessorControl";
			succeeded = true;
		}
		finally
		{
			if (!succeeded)
			{
				base.Dispose(true);
			}
		}
	}

	private void OnFinalize()
	{
	}

	private void OnDestroy()
	{
		OnFinalize();
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		// Either mode is enough; an empty base result also yields a fresh empty list.
		if ((!ApplicationSettings.OrthoMode && !ApplicationSettings.StudyModelMode) || applicableTeeth.Count == 0)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		return applicableTeeth;
	}

	public override bool? GetAutoAcceptOnWizardClose()
	{
		// Returns a definite false rather than the null that the bool? type allows.
		return false;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				OnDestroy();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				OnFinalize();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
