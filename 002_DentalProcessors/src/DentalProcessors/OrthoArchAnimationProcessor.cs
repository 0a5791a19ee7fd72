/*
 * Wraps a native arch-animation object behind the processor interface. The constructor allocates
 * and constructs it and stores the pointer in @internal, PrepareAction passes that pointer to the
 * native prepare routine, and Dispose tears down through OnDestroy or OnFinalize before the base.
 * The processor applies only in ortho mode with both ortho allowances set, outside exo-ortho mode,
 * and only when the first applicable tooth's planned or segmented part records more than three
 * intermediate steps. Its input and modified parts are the same two intermediate-step types, and
 * FinalizeAction marks those parts as used by this processor.
 */
namespace DentalProcessors;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalHelperLib.Ortho;

public partial class OrthoArchAnimationProcessor : IProcessor
{
	/// <summary>
	/// Native state owned by this processor, set once in the constructor and passed to each native
	/// call.
	/// </summary>
	private unsafe OrthoArchAnimationInternal* @internal;

	public unsafe OrthoArchAnimationProcessor()
		: base()
	{
		// Guards both cleanup blocks: if a step throws before this becomes true, the native block
		// is freed and the base is disposed.
		bool succeeded = false;
		try
		{
			ControlTypeName = "DentalProcessorControls.Ortho.OrthoArchAnimationProcessorControl";
			JawMovementAllowed = false;
			m_DongleModuleID = 36;
			// Requests 120 bytes, the same size passed to delete if construction fails.
			OrthoArchAnimationInternal* archAnimation = (OrthoArchAnimationInternal*)Module1.@new(120uL);
			try
			{
				// If allocation returned null, construction is skipped and @internal stays null.
				if (archAnimation != null)
				{
					var idManager = Module1.GetIdManager();
					var idAllocator = Module1.GetIdAllocator();
					Module1.OrthoArchAnimationInternal_Construct(archAnimation, 10, idAllocator, idManager);
				}
				@internal = archAnimation;
				succeeded = true;
			}
			finally
			{
				if (!succeeded)
				{
					Module1.delete((void*)archAnimation, 120uL);
				}
			}
		}
		finally
		{
			// Disposes the base only when construction failed, so a half-built processor does not
			// hold base resources.
			if (!succeeded)
			{
				base.Dispose(true);
			}
		}
	}

	private void OnDestroy()
	{
		OnFinalize();
	}

	public unsafe override void PrepareAction()
	{
		base.PrepareAction();
		// Both allowances must hold, otherwise the action aborts with a bare exception before any
		// native work.
		if (!(DentalProcessorDLL.OrthoStudyModelAllowed && DentalProcessorDLL.OrthoVirtualSetupAllowed))
		{
			throw new Exception();
		}
		Module1.OrthoArchAnimationInternal_Prepare(@internal, false);
		// Keeps the processor reachable until the native call returns, so it cannot be finalized
		// while its pointer is in use.
		GC.KeepAlive(this);
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		// All four conditions must hold; anything else yields an empty list, meaning the processor
		// does not apply.
		if (ApplicationSettings.OrthoMode && applicableTeeth.Count != 0 && DentalProcessorDLL.OrthoStudyModelAllowed && DentalProcessorDLL.OrthoVirtualSetupAllowed)
		{
			if (ApplicationSettings.ExoOrthoMode)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			// Only the first applicable tooth is checked, and its result decides for the whole
			// list.
			ToothPart plannedToothPartIfExistsOtherwiseSegmentedToothPart = DataManager.GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(applicableTeeth[0]);
			if (plannedToothPartIfExistsOtherwiseSegmentedToothPart == null)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			int? stepCount = plannedToothPartIfExistsOtherwiseSegmentedToothPart.GetMeshData_Int("Ortho_IntermediateStepCount");
			// A missing value counts as 0, so null, 2 or 3 steps reject and 4 steps accept.
			if (stepCount.GetValueOrDefault(0) <= 3)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			return applicableTeeth;
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override void FinalizeAction()
	{
		base.FinalizeAction();
		Jaw jaw = GetJaw();
		ToothPartTypeCollection inputParts = GetInputParts();
		// Marks every part of the two input types in the jaw, not only parts of the applicable
		// teeth.
		foreach (ToothPart item in jaw.AllPartsOfTypes(inputParts))
		{
			item.SetProcessorsUsed(typeof(OrthoArchAnimationProcessor));
		}
		GC.KeepAlive(this);
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		ToothPartTypeCollection val = new ToothPartTypeCollection(ToothPartType.TT_OrthoIntermediateStepToothGingiva, ToothPartType.TT_OrthoIntermediateStepTooth);
		GC.KeepAlive(this);
		return val;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection val = new ToothPartTypeCollection(ToothPartType.TT_OrthoIntermediateStepToothGingiva, ToothPartType.TT_OrthoIntermediateStepTooth);
		GC.KeepAlive(this);
		return val;
	}

	/// <summary>
	/// disposing true runs OnDestroy and false runs OnFinalize; base disposal sits in finally so it
	/// still runs if that cleanup throws.
	/// </summary>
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
