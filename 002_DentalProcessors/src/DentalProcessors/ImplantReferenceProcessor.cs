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
		bool initialized = false;
		try
		{
			JawMovementAllowed = false;
			ControlTypeName = "DentalProcessorControls.ImplantReferenceProcessorControl";
			MultithreadAction = true;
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
		// Module1.wxy runs as a one-way state. It is set to 1 before the check, so a failed check
		// leaves it at 1 and every later call forbids all parts without checking again. Once the
		// check passes it is 2 and nothing is forbidden.
		if (Module1.wxy == 0)
		{
			Module1.wxy = 1;
			if (!Module1.DongleActivatorCheckSyncT(2, 0L))
			{
				Module1.auog();
				var RESULT = ToothPartTypeCollection.All;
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
		foreach (var current in collection)
		{
			current.SetProcessorsUsed(GetType());
			current.ApplyTransformationToMeshUsingJawMatrix();
			var meshData_Direction = current.GetMeshData_Direction("MesialDirection", true) ?? Vec3.NaN;
			// A NaN, infinite or zero result keeps the previous axis.
			if (!meshData_Direction.isNaN_Or_Infinity && !meshData_Direction.isZeroVector)
				current.AxisMesial = meshData_Direction;
			current.ClearMeshData("MesialDirection");
			Vec3? meshData_Direction2 = current.GetMeshData_Direction("OcclusalDirection", true);
			Vec3 rhs = meshData_Direction2 != null ? meshData_Direction2.Value : Vec3.NaN;
			if (!rhs.isNaN_Or_Infinity && !rhs.isZeroVector)
				current.AxisOcclusal = rhs;
			current.ClearMeshData("OcclusalDirection");
		}
		System.GC.KeepAlive(this);
	}

	public override void PrepareAction()
	{
		LogPrepareActionCall();
		var collection = GetAllPartsToModify(false);
		foreach (var current in collection)
		{
			// The axes are stored as mesh directions so the mesh transforms carry them.
			// FinalizeAction reads them back afterwards.
			current.ApplyTransformationToMeshUsingJawMatrix();
			if (current.AxisMesial.isNaN_Or_Infinity)
				current.ClearMeshData("MesialDirection");
			else
				current.SetMeshData_Direction("MesialDirection", current.AxisMesial, true, true);
			if (current.AxisOcclusal.isNaN_Or_Infinity)
				current.ClearMeshData("OcclusalDirection");
			else
				current.SetMeshData_Direction("OcclusalDirection", current.AxisOcclusal, true, true);
		}
		System.GC.KeepAlive(this);
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		var rESULT = (ToothPartTypeCollection)ToothPartType.MESHCONNECTION;
		return rESULT;
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		var rESULT = new ToothPartTypeCollection((ToothPartTypeCollection)ToothPartType.MODELEDMESH, (ToothPartTypeCollection)ToothPartType.MESHCONNECTION);
		System.GC.KeepAlive(this);
		return rESULT;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		var tooth_PART_TYPECOLLECTION = ToothPartTypeCollection.ImplantDecorators.Join(ToothPartTypeCollection.AbutmentParts);
		var rESULT = tooth_PART_TYPECOLLECTION.Join(ToothPartType.IMPLANTABUTMENT);
		((List<ToothPartType>)rESULT).Insert(0, ToothPartType.MESHCONNECTION);
		System.GC.KeepAlive(this);
		return rESULT;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		var list = base.GetApplicableTeeth(tryTeeth, ref priority);
		var result = list != null && list.Count != 0;
		if (result)
		{
			bool? nullable = null;
			// The first unprocessed implant tooth with a known jaw and a modeled mesh picks the
			// jaw for this run.
			foreach (var tooth in list)
			{
				var toothPart2 = tooth[ToothPartType.MESHCONNECTION];
				if (toothPart2 != null && tooth.ImplantType != ImplantType.CLEAR && tooth.ImplantType != ImplantType.INLAY && !toothPart2.GetProcessorsUsed(GetType()))
				{
					if (toothPart2.IsUpper.HasValue && tooth[ToothPartType.MODELEDMESH] != null)
					{
						nullable = toothPart2.IsUpper;
						break;
					}
				}
			}

			var b = false;
			var flag2 = false;
			var flag3 = false;
			var flag4 = false;
			var flag5 = false;
			priority = 0;
			foreach (var tooth in list)
			{
				var toothPart3 = tooth[ToothPartType.MESHCONNECTION];
				if (toothPart3 == null)
					continue;
				// A tooth whose jaw is unknown defaults to the jaw opposite the chosen one, so it
				// is skipped.
				if (nullable != null && tooth.IsUpper.GetValueOrDefault(!nullable.Value) != nullable.Value)
					continue;
				b |= tooth.ImplantType != ImplantType.CLEAR && tooth.ImplantType != ImplantType.INLAY;
				// These flags keep a running total over all teeth.
				flag2 |= tooth.IsUpper ?? false;
				flag3 |= tooth.IsLower ?? false;
				if (!toothPart3.GetProcessorsUsed(GetType()))
				{
					priority = HighPriority;
					flag5 = tooth.IsUpper ?? false;
					flag4 = tooth.IsLower ?? false;
				}
			}

			if (!b)
			{
				priority = 0;
				System.GC.KeepAlive(this);
				return new List<Tooth>();
			}

			if (flag3 || flag2)
			{
				Jaw jaw = list[0].Jaw;
				List<Tooth> list5;
				if (flag3 && flag2)
					list5 = jaw.Teeth;
				else if (flag2)
					list5 = jaw.UpperTeeth;
				else
					list5 = jaw.LowerTeeth;
				foreach (var tooth2 in list5)
				{
					// Any implant tooth in the affected jaws that still has no modeled mesh blocks
					// the whole step.
					if (tooth2[ToothPartType.MESHCONNECTION] != null && tooth2.ImplantType != ImplantType.CLEAR && tooth2.ImplantType != ImplantType.INLAY && tooth2[ToothPartType.MODELEDMESH] == null)
					{
						priority = 0;
						System.GC.KeepAlive(this);
						return new List<Tooth>();
					}
				}
			}

			if (!(flag2 && flag3) && nullable == null)
			{
				System.GC.KeepAlive(this);
				return list;
			}

			// No unprocessed tooth has a known jaw, so the list is returned unfiltered at priority
			// 0.
			if (!flag4 && !flag5)
			{
				priority = 0;
				System.GC.KeepAlive(this);
				return list;
			}

			var keepUpper = nullable ?? flag5;
			for (int index = 0; index < list.Count; index++)
			{
				// A null IsLower counts as lower. With keepUpper true this drops lower and unknown
				// teeth. With keepUpper false it drops only teeth known to be upper.
				if ((list[index].IsLower ?? true) == keepUpper)
				{
					list.RemoveAt(index);
					// RemoveAt shifts later items down, so the same index is checked again.
					index--;
				}
			}
			System.GC.KeepAlive(this);
			return list;
		}
		System.GC.KeepAlive(this);
		return list;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				DisposeManaged();
				// The finally block still runs after this return, so base.Dispose is called on
				// both paths.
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
