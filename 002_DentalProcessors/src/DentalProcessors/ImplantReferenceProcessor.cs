/*
 * Carries each part's mesial and occlusal axes through processing and picks which teeth to work
 * on. PrepareAction applies the jaw matrix and stores valid axes as MesialDirection and
 * OcclusalDirection mesh data. FinalizeAction applies the matrix, reads those entries back into
 * the axes, clears them and marks the part as used by this processor. GetApplicableTeeth reads
 * that mark to find unprocessed teeth and limits the result to one jaw.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DentalProcessors;

public class ImplantReferenceProcessor : IProcessor
{
	public ImplantReferenceProcessor()
	{
		// If any setting below throws, initialized stays false and the finally block disposes the
		// base before the exception leaves.
		bool initialized = false;
		try
		{
			JawMovementAllowed = false;
			ControlTypeName = "DentalProcessorControls.ImplantReferenceProcessorControl";
			MultithreadAction = true;
			// This is the same module number 2 that GetForbiddenParts passes to
			// DongleActivatorCheckSyncT.
			m_DongleModuleID = 2;
			initialized = true;
		}
		finally
		{
			if (!initialized)
				base.Dispose(true);
		}
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		// Module1.wxy is shared across calls. At 0 it runs the check once. At 1, after a failed
		// check or while a check is still running, all parts are forbidden. Any other value, such
		// as 2 after a passed check, forbids nothing.
		if (Module1.wxy == 0)
		{
			Module1.wxy = 1;
			if (!Module1.DongleActivatorCheckSyncT(2, 0L))
			{
				Module1.auog();
				var RESULT = ToothPartTypeCollection.All;
				// GC.KeepAlive keeps this instance reachable until the result is ready, here and
				// in the other methods.
				System.GC.KeepAlive(this);
				return RESULT;
			}
			Module1.wxy = 2;
		}
		else if (Module1.wxy == 1)
		{
			var RESULT1 = ToothPartTypeCollection.All;
			System.GC.KeepAlive(this);
			return RESULT1;
		}
		var RESULT2 = new ToothPartTypeCollection();
		System.GC.KeepAlive(this);
		return RESULT2;
	}

	private void DisposeManaged()
	{
		DisposeUnmanaged();
	}

	private void DisposeUnmanaged()
	{
	}

	public override void FinalizeAction()
	{
		base.FinalizeAction();
		var collection = GetAllPartsToModify(false);
		foreach (var part in collection)
		{
			// GetApplicableTeeth checks this mark through GetProcessorsUsed to tell processed mesh
			// connections from unprocessed ones.
			part.SetProcessorsUsed(GetType());
			part.ApplyTransformationToMeshUsingJawMatrix();
			var mesialDirection = part.GetMeshData_Direction("MesialDirection", true) ?? Vec3.NaN;
			// Only a finite, non-zero stored direction replaces the axis. A missing entry becomes
			// Vec3.NaN and is ignored, so the old axis stays.
			if (!mesialDirection.isNaN_Or_Infinity && !mesialDirection.isZeroVector)
				part.AxisMesial = mesialDirection;
			part.ClearMeshData("MesialDirection");
			Vec3? occlusalDirectionData = part.GetMeshData_Direction("OcclusalDirection", true);
			Vec3 occlusalDirection = occlusalDirectionData != null ? occlusalDirectionData.Value : Vec3.NaN;
			if (!occlusalDirection.isNaN_Or_Infinity && !occlusalDirection.isZeroVector)
				part.AxisOcclusal = occlusalDirection;
			part.ClearMeshData("OcclusalDirection");
		}
		System.GC.KeepAlive(this);
	}

	public override void PrepareAction()
	{
		LogPrepareActionCall();
		var collection = GetAllPartsToModify(false);
		foreach (var part in collection)
		{
			part.ApplyTransformationToMeshUsingJawMatrix();
			// A NaN or infinite axis clears any old entry, so FinalizeAction finds none and leaves
			// that axis unchanged.
			if (part.AxisMesial.isNaN_Or_Infinity)
				part.ClearMeshData("MesialDirection");
			else
				part.SetMeshData_Direction("MesialDirection", part.AxisMesial, true, true);
			if (part.AxisOcclusal.isNaN_Or_Infinity)
				part.ClearMeshData("OcclusalDirection");
			else
				part.SetMeshData_Direction("OcclusalDirection", part.AxisOcclusal, true, true);
		}
		System.GC.KeepAlive(this);
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		return (ToothPartTypeCollection)ToothPartType.MESHCONNECTION;
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		var requiredParts = new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.MODELEDMESH, (ToothPartTypeCollection)ToothPartType.MESHCONNECTION);
		System.GC.KeepAlive(this);
		return requiredParts;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		var modifiedParts = ToothPartTypeCollection.ImplantDecorators.Join(ToothPartTypeCollection.AbutmentParts).Join(ToothPartType.IMPLANTABUTMENT);
		((List<ToothPartType>)modifiedParts).Insert(0, ToothPartType.MESHCONNECTION);
		System.GC.KeepAlive(this);
		return modifiedParts;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		var candidates = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (candidates != null && candidates.Count != 0)
		{
			// The first pass takes the jaw of the first unprocessed implant tooth (not CLEAR or
			// INLAY) whose mesh connection knows its jaw and that has a modeled mesh. It stays
			// null if none qualifies.
			bool? chosenJawIsUpper = null;
			foreach (var tooth in candidates)
			{
				var meshConnection = tooth[ToothPartType.MESHCONNECTION];
				if (meshConnection != null && tooth.ImplantType != ImplantType.CLEAR && tooth.ImplantType != ImplantType.INLAY && !meshConnection.GetProcessorsUsed(GetType()))
				{
					if (meshConnection.IsUpper.HasValue && tooth[ToothPartType.MODELEDMESH] != null)
					{
						chosenJawIsUpper = meshConnection.IsUpper;
						break;
					}
				}
			}

			var hasImplantTooth = false;
			var anyUpper = false;
			var anyLower = false;
			var lastUnprocessedIsLower = false;
			var lastUnprocessedIsUpper = false;
			priority = 0;
			foreach (var tooth in candidates)
			{
				var meshConnection = tooth[ToothPartType.MESHCONNECTION];
				if (meshConnection == null)
					continue;
				// A tooth with no IsUpper value defaults to the opposite of the chosen jaw, so it
				// is skipped.
				if (chosenJawIsUpper != null && tooth.IsUpper.GetValueOrDefault(!chosenJawIsUpper.Value) != chosenJawIsUpper.Value)
					continue;
				hasImplantTooth |= tooth.ImplantType != ImplantType.CLEAR && tooth.ImplantType != ImplantType.INLAY;
				// These flags keep a running total over all teeth.
				anyUpper |= tooth.IsUpper ?? false;
				anyLower |= tooth.IsLower ?? false;
				if (!meshConnection.GetProcessorsUsed(GetType()))
				{
					// The last kept tooth with an unprocessed mesh connection sets both
					// last-unprocessed flags.
					priority = HighPriority;
					lastUnprocessedIsUpper = tooth.IsUpper ?? false;
					lastUnprocessedIsLower = tooth.IsLower ?? false;
				}
			}

			if (!hasImplantTooth)
			{
				priority = 0;
				System.GC.KeepAlive(this);
				return new List<Tooth>();
			}

			if (anyLower || anyUpper)
			{
				Jaw jaw = candidates[0].Jaw;
				List<Tooth> jawTeeth;
				if (anyLower && anyUpper)
					jawTeeth = jaw.Teeth;
				else if (anyUpper)
					jawTeeth = jaw.UpperTeeth;
				else
					jawTeeth = jaw.LowerTeeth;
				// One implant tooth in the covered jaw with a mesh connection but no modeled mesh
				// yields an empty list and priority 0.
				foreach (var jawTooth in jawTeeth)
				{
					if (jawTooth[ToothPartType.MESHCONNECTION] != null && jawTooth.ImplantType != ImplantType.CLEAR && jawTooth.ImplantType != ImplantType.INLAY && jawTooth[ToothPartType.MODELEDMESH] == null)
					{
						priority = 0;
						System.GC.KeepAlive(this);
						return new List<Tooth>();
					}
				}
			}

			// With one jaw and no chosen jaw, candidates return unfiltered, keeping the priority
			// the loop set.
			if (!(anyUpper && anyLower) && chosenJawIsUpper == null)
			{
				System.GC.KeepAlive(this);
				return candidates;
			}

			if (!lastUnprocessedIsLower && !lastUnprocessedIsUpper)
			{
				priority = 0;
				System.GC.KeepAlive(this);
				return candidates;
			}

			// For example, if keepUpper is true, teeth whose IsLower is true or null are removed.
			// If it is false, teeth whose IsLower is false are removed. The index steps back after
			// each removal so no tooth is skipped.
			var keepUpper = chosenJawIsUpper ?? lastUnprocessedIsUpper;
			for (int index = 0; index < candidates.Count; index++)
			{
				if ((candidates[index].IsLower ?? true) == keepUpper)
				{
					candidates.RemoveAt(index);
					index--;
				}
			}
			System.GC.KeepAlive(this);
			return candidates;
		}
		System.GC.KeepAlive(this);
		return candidates;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// When disposing, DisposeManaged (which also runs DisposeUnmanaged) runs, and the finally
		// still calls base.Dispose despite the return.
		if (disposing)
		{
			try
			{
				DisposeManaged();
				return;
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
		try
		{
			DisposeUnmanaged();
		}
		finally
		{
			base.Dispose(disposing);
		}
	}
}
