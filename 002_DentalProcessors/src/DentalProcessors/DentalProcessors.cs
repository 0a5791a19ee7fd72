/*
 * Registers an added scan or a set of jaw-movement data against parts already placed on the jaw.
 * Each processor works in steps. PrepareAction fills the shared _CurrentFromParts and
 * _CurrentToParts lists. GetApplicableTeeth decides where the processor may run and at what
 * priority. FinalizeAction writes m_RegistrationMatrix into the from parts and then resets that
 * matrix to identity. The jaw-movement subclass also records the jaw's TiltProjectMatrix when it
 * prepares, levels the jaw once registration is done, and UndoAction moves the jaw-related helper
 * objects back by the tilt difference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalProcessors.Models.Interface;
using DentalServices;

namespace DentalProcessors;

/// <summary>
/// Aligns one from part (an unregistered scan, initial tooth mesh, animation mesh or curved smile
/// mesh) and collects into the to list the reference scans and the design parts that depend on it.
/// </summary>
public class AdditionalScanRegistrationProcessor : JawRegistrationProcessor
{
	/// <summary>
	/// The modified types are exactly the input types, so every type this processor can take is
	/// also reported as changed.
	/// </summary>
	public override ToothPartTypeCollection GetModifiedParts()
	{
		return GetInputParts();
	}

	/// <summary>
	/// Reuses TransferSurfaceGeometryProcessor's static list, so both processors report the same
	/// set of indirectly changed types.
	/// </summary>
	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		ToothPartTypeCollection modifiedPartsIndirectly = TransferSurfaceGeometryProcessor.GetModifiedPartsStatic();
		GC.KeepAlive(this);
		return modifiedPartsIndirectly;
	}

	/// <summary>
	/// No part type is required up front; whether the processor applies is decided in
	/// GetApplicableTeeth.
	/// </summary>
	public override ToothPartTypeCollection GetRequiredParts()
	{
		return new ToothPartTypeCollection();
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		return new ToothPartTypeCollection(ToothPartType.RegistrationScan, ToothPartType.ExtraBiteRegistrationMatrix, ToothPartType.Smile, ToothPartType.Waxup, ToothPartType.InitialScanMesh, ToothPartType.InitialToothMesh, ToothPartType.AnimationMesh, ToothPartType.SmileCurvedMesh, ToothPartType.Plane, ToothPartType.WaxupScan, ToothPartType.SmileMesh, ToothPartType.UprightedMesh);
	}

	/// <summary>
	/// Makes input and modify lookups also include parts held in this processor's backup. If
	/// setting the flags throws, base Dispose(true) runs before the exception leaves the
	/// constructor.
	/// </summary>
	public AdditionalScanRegistrationProcessor()
	{
		bool dispose = true;
		try
		{
			_GetPartForInputShouldIncludePartsFromCurrentProcessorBackup = true;
			_GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup = true;
			dispose = false;
		}
		finally
		{
			if (dispose)
			{
				base.Dispose(true);
			}
		}
	}

	private void OnDestruct()
	{
		OnFinalize();
	}

	private void OnFinalize()
	{
	}

	public override void PrepareAction()
	{
		LogPrepareActionCall();
		StoreIsUnregisteredBackup(false);
		// A repeated call keeps the earlier selection once both lists are filled; otherwise both
		// lists are rebuilt from scratch.
		if (_CurrentToParts.Count > 0 && _CurrentFromParts.Count > 0)
		{
			GC.KeepAlive(this);
			return;
		}
		_CurrentFromParts.Clear();
		_CurrentToParts.Clear();
		ObjectPartInfo startLocationInfo = base.StartLocationInfo;
		ToothPart toothPart = null;
		// The part the user started from is preferred only if it is an input part and either has
		// IsUnregistered set to any value or is an InitialToothMesh, AnimationMesh or
		// SmileCurvedMesh.
		if (startLocationInfo != null && startLocationInfo.ViewerObject is ToothPart toothPart2 && GetAllPartsForInput(false).Contains(toothPart2) && (toothPart2.IsUnregistered.HasValue || toothPart2.PartType == ToothPartType.InitialToothMesh || toothPart2.PartType == ToothPartType.AnimationMesh || toothPart2.PartType == ToothPartType.SmileCurvedMesh))
		{
			toothPart = toothPart2;
		}
		// Tooth-level references are the preparation, situation and gingiva scans. The jaw-level
		// set adds RegistrationScan and is used only when the from part is an
		// ExtraBiteRegistrationMatrix.
		ToothPartTypeCollection partToModifyToothLevel = new ToothPartTypeCollection(ToothPartType.PreparationScan, ToothPartType.SituationScan, ToothPartType.GingivaScan);
		ToothPartType[] value = new ToothPartType[4]
		{
			ToothPartType.PreparationScan,
			ToothPartType.SituationScan,
			ToothPartType.GingivaScan,
			ToothPartType.RegistrationScan
		};
		ToothPartTypeCollection partToModifyJawLevel = new ToothPartTypeCollection(value);
		// There are two passes. The strict pass (i == 1) takes only parts whose IsUnregistered is
		// true, or the preferred start part. The relaxed pass (i == 0) takes any part with
		// IsUnregistered set, or an InitialToothMesh. The loop stops as soon as a from part
		// exists.
		for (int i = 1; i >= 0; i--)
		{
			ToothPart toothPart3 = null;
			ToothPart fromPart = null;
			foreach (ToothPart allPartsForInput in GetAllPartsForInput(false))
			{
				// Animation and curved smile meshes are never picked here, only remembered as a
				// fallback. In the strict pass, when the start part has the same type, only that
				// exact part is remembered; otherwise the last one seen wins.
				if (allPartsForInput.PartType == ToothPartType.AnimationMesh)
				{
					if (i == 0 || toothPart == null || toothPart.PartType != ToothPartType.AnimationMesh || object.ReferenceEquals(allPartsForInput, toothPart))
					{
						toothPart3 = allPartsForInput;
					}
					continue;
				}
				if (allPartsForInput.PartType == ToothPartType.SmileCurvedMesh)
				{
					if (i == 0 || toothPart == null || toothPart.PartType != ToothPartType.SmileCurvedMesh || object.ReferenceEquals(allPartsForInput, toothPart))
					{
						toothPart3 = allPartsForInput;
					}
					continue;
				}
				bool isFromPart;
				if (i != 0)
				{
					isFromPart = allPartsForInput.IsUnregistered.GetValueOrDefault() || (toothPart != null && object.ReferenceEquals(allPartsForInput, toothPart));
				}
				else
				{
					isFromPart = allPartsForInput.IsUnregistered.HasValue || allPartsForInput.PartType == ToothPartType.InitialToothMesh;
				}
				// The first qualifying part in input order becomes the only from part.
				if (isFromPart)
				{
					fromPart = allPartsForInput;
					break;
				}
			}
			if (fromPart != null)
			{
				_CurrentFromParts.Add(fromPart);
				// A SmileMesh gets no reference scans; its to parts come from the smile design
				// parts further down.
				if (fromPart.PartType != ToothPartType.SmileMesh)
				{
					Jaw jaw = GetJaw();
					bool? upper;
					// A RegistrationScan is looked up with a null side; every other part uses its
					// own IsUpper.
					if (fromPart.PartType != ToothPartType.RegistrationScan)
					{
						upper = fromPart.IsUpper;
					}
					else
					{
						upper = null;
					}
					ToothPartTypeCollection toothPartTypes;
					if (fromPart.PartType == ToothPartType.ExtraBiteRegistrationMatrix)
					{
						toothPartTypes = partToModifyJawLevel;
					}
					else
					{
						toothPartTypes = partToModifyToothLevel;
					}
					foreach (ToothPart item in jaw.AllPartsOfType(toothPartTypes, upper))
					{
						_CurrentToParts.Add(item);
					}
				}
				// For each tooth of a waxup scan, the first waxup stage found is taken, checked in
				// the order Initial, Processed, Adapted, Merged. Failing that, the Metal part is
				// taken, and failing that, all reduced parts with waxups first. The Contains
				// checks keep parts shared by several teeth from being added twice.
				if (fromPart.PartType == ToothPartType.WaxupScan)
				{
					foreach (Tooth tooth in fromPart.Teeth)
					{
						ToothPart toothPart4 = tooth[ToothPartType.WaxupInitial];
						if ((object)toothPart4 == null)
						{
							toothPart4 = tooth[ToothPartType.WaxupProcessed];
						}
						if ((object)toothPart4 == null)
						{
							toothPart4 = tooth[ToothPartType.WaxupAdapted];
						}
						if ((object)toothPart4 == null)
						{
							toothPart4 = tooth[ToothPartType.WaxupMerged];
						}
						if ((object)toothPart4 != null)
						{
							if (!_CurrentToParts.Contains(toothPart4))
							{
								_CurrentToParts.Add(toothPart4);
							}
							continue;
						}
						ToothPart part2 = tooth[ToothPartType.Metal];
						if ((object)part2 != null)
						{
							if (!_CurrentToParts.Contains(part2))
							{
								_CurrentToParts.Add(part2);
							}
						}
						else
						{
							foreach (ToothPart partsOfSameTooth in tooth.GetAllPartsByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst))
							{
								if (!_CurrentToParts.Contains(partsOfSameTooth))
								{
									_CurrentToParts.Add(partsOfSameTooth);
								}
							}
						}
						// Bar parts are reached only when the tooth has no waxup stage, because a
						// found stage continues straight to the next tooth.
						foreach (ToothPart partsOfSameTooth2 in tooth.GetAllPartsByType(ToothPartTypeCollection.BarParts))
						{
							if (!_CurrentToParts.Contains(partsOfSameTooth2))
							{
								_CurrentToParts.Add(partsOfSameTooth2);
							}
						}
						// An artificial mesh (or, failing that, the artificial gingiva) is added
						// only when the tooth has no part of the WaxupsReducedFirst types.
						if (tooth.GetPartByType(ToothPartTypeCollection.WaxupsReducedFirst) != null)
						{
							continue;
						}
						ToothPart toothPart5 = tooth[ToothPartType.ArtificialMesh];
						if ((object)toothPart5 == null)
						{
							toothPart5 = tooth[ToothPartType.ArtificialGingiva];
							if ((object)toothPart5 == null)
							{
								continue;
							}
						}
						if (!_CurrentToParts.Contains(toothPart5))
						{
							_CurrentToParts.Add(toothPart5);
						}
					}
				}
				if (fromPart.PartType == ToothPartType.SmileMesh)
				{
					// For each tooth, SecondDesign is preferred over SmileDesign; teeth with
					// neither are skipped.
					foreach (Tooth tooth2 in fromPart.Teeth)
					{
						ToothPart toothPart6 = tooth2[ToothPartType.SecondDesign];
						if ((object)toothPart6 == null)
						{
							toothPart6 = tooth2[ToothPartType.SmileDesign];
							if ((object)toothPart6 == null)
							{
								continue;
							}
						}
						if (!_CurrentToParts.Contains(toothPart6))
						{
							_CurrentToParts.Add(toothPart6);
						}
					}
				}
			}
			if (_CurrentFromParts.Count > 0)
			{
				break;
			}
			// In the strict pass only: if nothing qualified, the first InitialToothMesh becomes
			// the from part, with the tooth-level scans of its side as to parts.
			if (i == 1)
			{
				foreach (ToothPart allPartsForInput2 in GetAllPartsForInput(false))
				{
					if (allPartsForInput2.PartType != ToothPartType.InitialToothMesh)
					{
						continue;
					}
					_CurrentFromParts.Add(allPartsForInput2);
					foreach (ToothPart item2 in GetJaw().AllPartsOfType(partToModifyToothLevel, (allPartsForInput2.PartType != ToothPartType.RegistrationScan) ? allPartsForInput2.IsUpper : ((bool?)null)))
					{
						_CurrentToParts.Add(item2);
					}
					break;
				}
			}
			if (_CurrentFromParts.Count > 0)
			{
				break;
			}
			// Last fallback: the remembered mesh becomes the from part, and its teeth's Smile
			// parts (for a curved smile mesh) or Waxup parts become the to parts. For example,
			// with animation meshes A1 and A2, nothing unregistered and A2 as the start part, A2
			// is taken together with the waxups of its teeth.
			if (toothPart3 != null && _CurrentFromParts.Count == 0)
			{
				_CurrentFromParts.Add(toothPart3);
				foreach (Tooth teeth in toothPart3.Teeth)
				{
					if (toothPart3.PartType == ToothPartType.SmileCurvedMesh)
					{
						foreach (ToothPart allPartsByType in teeth.GetAllPartsByType(ToothPartType.Smile))
						{
							if (!_CurrentToParts.Contains(allPartsByType))
							{
								_CurrentToParts.Add(allPartsByType);
							}
						}
						continue;
					}
					foreach (ToothPart allPartsByType2 in teeth.GetAllPartsByType(ToothPartType.Waxup))
					{
						if (!_CurrentToParts.Contains(allPartsByType2))
						{
							_CurrentToParts.Add(allPartsByType2);
						}
					}
				}
				if (_CurrentToParts.Count != 0)
				{
					break;
				}
				// If the fallback found no to parts, the from list is emptied again so that the
				// relaxed pass can try, or both lists end empty.
				_CurrentFromParts.Clear();
			}
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Marks every from part as used by this processor type and as registered. This runs before the
	/// matrix validity check.
	/// </summary>
	public override void FinalizeAction()
	{
		foreach (ToothPart currentFromPart in CurrentFromParts)
		{
			currentFromPart.SetProcessorsUsed(GetType());
			currentFromPart.IsUnregistered = false;
		}
		// The matrix must be finite and not all zero; otherwise ToothProcessorException is thrown
		// and no part is moved.
		if (!m_RegistrationMatrix.isNaN_Or_Infinity && !m_RegistrationMatrix.isZero)
		{
			foreach (ToothPart currentFromPart2 in CurrentFromParts)
			{
				currentFromPart2.MatrixToWorld = m_RegistrationMatrix;
				ResaveService.ReSaveFileIfUnregisteredToRegistered(currentFromPart2, false);
			}
			// The matrix is consumed here. A later call without a new matrix would pass the check
			// and apply identity.
			m_RegistrationMatrix = Matrix4.Identity;
			List<ToothPart> allPartsToModify = GetAllPartsToModify(false);
			foreach (ToothPart toothPart in allPartsToModify)
			{
				// Each part to modify bakes its transform into the mesh before its accelerators
				// are rebuilt and its colour and opacity are reset by type.
				toothPart.ApplyTransformationToMeshUsingJawMatrix();
				toothPart.InitMeshAccelerators();
				toothPart.SetColorAndOpacityByType();
			}
			GC.KeepAlive(this);
			return;
		}
		throw new ToothProcessorException("m_RegistrationMatrix is invalid");
	}

	public override void UndoAction()
	{
		base.UndoAction();
	}

	/// <summary>
	/// Starts from the base result and resets priority to 0. A tooth is kept when one of its input
	/// parts can be aligned to a registered reference scan on the jaw, or when a fallback mesh has
	/// a registered design part. Otherwise the tooth is removed.
	/// </summary>
	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (applicableTeeth != null && applicableTeeth.Count != 0)
		{
			priority = 0;
			// The jaw of the first tooth is used for every tooth, both for the bite checks and for
			// the reference scan lookup.
			Jaw jaw = applicableTeeth[0].Jaw;
			bool biteRegistrationRequired = jaw.BiteRegistrationRequired;
			// When bite registration is required and an extra bite scan already exists, no tooth
			// is applicable.
			if (biteRegistrationRequired && jaw.AllPartsOfType(ToothPartType.ExtraBiteScan).Count > 0)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			for (int i = 0; i < applicableTeeth.Count; i++)
			{
				Tooth tooth = applicableTeeth[i];
				bool flag = false;
				ToothPart toothPart = null;
				foreach (ToothPart allPartsForInput in GetAllPartsForInput(tooth, false))
				{
					// Parts marked DuplicateDentureJawCreated with a value above 0 are ignored as
					// inputs.
					if (allPartsForInput.GetMeshData_Int("DuplicateDentureJawCreated") != null && allPartsForInput.GetMeshData_Int("DuplicateDentureJawCreated") > 0)
					{
						continue;
					}
					bool flag2 = allPartsForInput.PartType == ToothPartType.InitialToothMesh;
					if (allPartsForInput.PartType == ToothPartType.AnimationMesh)
					{
						toothPart = allPartsForInput;
					}
					else if (allPartsForInput.PartType == ToothPartType.SmileCurvedMesh && tooth[ToothPartType.Smile] != null)
					{
						toothPart = allPartsForInput;
					}
					else
					{
						if (!allPartsForInput.IsUnregistered.HasValue && !flag2)
						{
							continue;
						}
						// A RegistrationScan is skipped once the tooth's jaw has an extra bite
						// scan. While bite registration is required, only a RegistrationScan can
						// qualify.
						if (allPartsForInput.PartType == ToothPartType.RegistrationScan && tooth.Jaw.AllPartsOfType(ToothPartType.ExtraBiteScan).Count > 0)
						{
							continue;
						}
						if (allPartsForInput.PartType != ToothPartType.RegistrationScan && biteRegistrationRequired)
						{
							continue;
						}
						ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.PreparationScan, ToothPartType.SituationScan, ToothPartType.GingivaScan);
						bool? isUpper;
						if (allPartsForInput.PartType != ToothPartType.RegistrationScan)
						{
							isUpper = allPartsForInput.IsUpper;
						}
						else
						{
							isUpper = null;
						}
						foreach (ToothPart item in jaw.AllPartsOfType(toothPartTypeCollection, isUpper))
						{
							// A reference scan counts when IsUnregistered is null or false and it
							// does not come from a duplicated denture jaw. HighPriority is set
							// only when the input part is actually unregistered or is an
							// InitialToothMesh.
							if (item.IsUnregistered != true && (item.GetMeshData_Int("DuplicateDentureJawCreated") ?? 0) <= 0)
							{
								if (allPartsForInput.IsUnregistered == true || flag2)
								{
									priority = HighPriority;
								}
								flag = true;
								break;
							}
						}
					}
				}
				// The fallback keeps the tooth at HighPriority when its Waxup part (or its Smile
				// part, for a curved smile mesh) exists and is not flagged unregistered. The
				// continue skips the removal below.
				if (toothPart != null && (!flag || priority < HighPriority))
				{
					ToothPart toothPart2 = tooth[(toothPart.PartType == ToothPartType.SmileCurvedMesh) ? ToothPartType.Smile : ToothPartType.Waxup];
					if (toothPart2 != null && toothPart2.IsUnregistered != true)
					{
						priority = HighPriority;
						continue;
					}
				}
				if (!flag)
				{
					// Stepping i back keeps the next tooth from being skipped. For example, in
					// [T1, T2] with T1 removed at i = 0, i becomes -1 and then 0, so T2 is
					// checked.
					applicableTeeth.RemoveAt(i);
					i--;
				}
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}
		GC.KeepAlive(this);
		return applicableTeeth;
	}

	/// <summary>
	/// Returns true only when both lists are filled and one of these holds: the registration is an
	/// extra bite scan registration, a from part is an animation, initial tooth, waxup, denture
	/// scan or curved smile mesh, or a to part is a Waxup or Smile part.
	/// </summary>
	public override bool? WouldReattachExistingProcessorCallUndoAction()
	{
		if (_CurrentFromParts.Count != 0 && _CurrentToParts.Count != 0)
		{
			if (IsExtraBiteScanRegistration)
			{
				return true;
			}
			foreach (ToothPart currentFromPart in CurrentFromParts)
			{
				switch (currentFromPart.PartType)
				{
				case ToothPartType.AnimationMesh:
				case ToothPartType.InitialToothMesh:
				case ToothPartType.Waxup:
				case ToothPartType.DentureScan:
					GC.KeepAlive(this);
					return true;
				}
				if (currentFromPart.PartType == ToothPartType.SmileCurvedMesh)
				{
					GC.KeepAlive(this);
					return true;
				}
			}
			foreach (ToothPart currentToPart in CurrentToParts)
			{
				if (currentToPart.PartType != ToothPartType.Waxup && currentToPart.PartType != ToothPartType.Smile)
				{
					continue;
				}
				GC.KeepAlive(this);
				return true;
			}
			return false;
		}
		GC.KeepAlive(this);
		return false;
	}

	/// <summary>
	/// A true flag routes through OnDestruct, which calls the empty OnFinalize; a false flag calls
	/// OnFinalize directly. The base Dispose always runs with the same flag, even if the hook
	/// throws.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
	{
		if (A_0)
		{
			try
			{
				OnDestruct();
			}
			finally
			{
				base.Dispose(A_0);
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
				base.Dispose(A_0);
			}
		}
	}
}
/// <summary>
/// Registers jaw-movement matrices, tilts the jaw using the result, and on undo restores the
/// earlier tilt and moves the jaw-wide helper objects back by the difference.
/// </summary>
public class JawMovementRegistrationProcessor : AdditionalScanRegistrationProcessor
{
	/// <summary>
	/// The jaw's tilt matrix as it was when PrepareAction last rebuilt the lists; UndoAction
	/// restores it.
	/// </summary>
	private Matrix4 _jawTiltProjectMatrixBeforeProcessorStart;

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection parts = new ToothPartTypeCollection(ToothPartType.ExtraBiteRegistrationMatrix, ToothPartType.JawMovementRegistrationMatrix);
		GC.KeepAlive(this);
		return parts;
	}

	/// <summary>
	/// Every part type is reported as indirectly modified, in line with the jaw-wide tilt applied
	/// in FinalizeAction and reversed in UndoAction.
	/// </summary>
	public override ToothPartTypeCollection GetModifiedPartsIndirectly()
	{
		ToothPartTypeCollection all = ToothPartTypeCollection.All;
		GC.KeepAlive(this);
		return all;
	}

	public override ToothPartTypeCollection GetRequiredParts()
	{
		return new ToothPartTypeCollection();
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		return new ToothPartTypeCollection(ToothPartType.ExtraBiteRegistrationMatrix);
	}

	/// <summary>
	/// Both the from list and the to list are filled here, with all input parts. The
	/// early return still needs both lists to be non-empty.
	/// </summary>
	public override void PrepareAction()
	{
		LogPrepareActionCall();
		StoreIsUnregisteredBackup(false);
		if (_CurrentToParts.Count > 0 && _CurrentFromParts.Count > 0)
		{
			GC.KeepAlive(this);
			return;
		}
		base.UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;
		_CurrentFromParts.Clear();
		_CurrentToParts.Clear();
		_CurrentFromParts.AddRange(GetAllPartsForInput(false));
		_CurrentToParts.AddRange(GetAllPartsForInput(false));
		// The snapshot is taken only on the rebuilding path, so a repeated call that returns early
		// keeps the first snapshot.
		_jawTiltProjectMatrixBeforeProcessorStart = GetJaw().TiltProjectMatrix;
		GC.KeepAlive(this);
	}

	public override void FinalizeAction()
	{
		// The same finite, non-zero check as the base applies. Each from part, and the tooth's
		// JawMovementRegistrationMatrix part, receive the matrix and are marked registered.
		if (!m_RegistrationMatrix.isNaN_Or_Infinity && !m_RegistrationMatrix.isZero)
		{
			foreach (ToothPart currentFromPart in CurrentFromParts)
			{
				currentFromPart.SetProcessorsUsed(GetType());
				currentFromPart.MatrixToWorld = m_RegistrationMatrix;
				currentFromPart.IsUnregistered = false;
				if (currentFromPart != null)
				{
					ToothPart toothPart = currentFromPart.Tooth[ToothPartType.JawMovementRegistrationMatrix];
					if ((object)toothPart != null)
					{
						toothPart.SetProcessorsUsed(GetType());
						toothPart.MatrixToWorld = m_RegistrationMatrix;
						toothPart.IsUnregistered = false;
					}
				}
			}
			foreach (ToothPart currentToPart in CurrentToParts)
			{
				currentToPart.SetProcessorsUsed(GetType());
			}
			m_RegistrationMatrix = Matrix4.Identity;
			// Leveling runs only when the jaw asks for it. The first from part whose stored
			// library-to-standard matrix times its world matrix is valid drives the tilt. A
			// missing stored matrix falls back to Zero, which makes the product zero, so that part
			// is skipped.
			if (GetJaw().TiltProjectRequired == true)
			{
				foreach (ToothPart currentFromPart2 in CurrentFromParts)
				{
					Matrix4 matrix4 = currentFromPart2.MatrixToWorld;
					Matrix4 inverseRegistrationMatrix = (currentFromPart2.GetMeshData_Matrix4("JawMovementRegistrationMatrixLibraryToStandardCoordinateSystem") ?? Matrix4.Zero) * matrix4;
					if (!inverseRegistrationMatrix.isNaN_Or_Infinity && !inverseRegistrationMatrix.isZero)
					{
						// Tilts by the inverse of that product, clears the request flag, and then
						// recomputes the occlusal axis for the new orientation.
						GetJaw().TiltProject(inverseRegistrationMatrix.Inverse(), "JawMovementRegistrationProcessor");
						GetJaw().TiltProjectRequired = false;
						GetJaw().SetAxisOcclusalAfterTiltProject();
						break;
					}
				}
			}
			GC.KeepAlive(this);
			return;
		}
		throw new ToothProcessorException("m_RegistrationMatrix is invalid");
	}

	public override void UndoAction()
	{
		// The tilt matrix is read before the snapshot is restored, then compared with the value
		// found after base.UndoAction.
		Matrix4 tiltProjectMatrix = GetJaw().TiltProjectMatrix;
		GetJaw().TiltProjectMatrix = _jawTiltProjectMatrixBeforeProcessorStart;
		base.UndoAction();
		Matrix4 tiltProjectMatrix2 = GetJaw().TiltProjectMatrix;
		// When the two differ, the difference inverse(before) * after is applied to markups, DICOM
		// head scans, the nasal axis, the cut view, custom views and smile helpers.
		// TiltProjectRequired is then set again so leveling can be repeated. When the two match,
		// nothing moves and the flag keeps its value.
		if (!tiltProjectMatrix.isAlmostEqual(tiltProjectMatrix2))
		{
			Matrix4 matrix4 = tiltProjectMatrix.Inverse() * tiltProjectMatrix2;
			if (!matrix4.isNaN_Or_Infinity && !matrix4.isZero)
			{
				GetJaw().MarkupObjectsTransformAllToothRelated(matrix4, null);
				GetJaw().TransformDicomHeadScans(matrix4);
				GetJaw().TransformAxisNasalIfStored(matrix4);
				if (GetJaw().CutViewController != null)
				{
					GetJaw().CutViewController.TransformCut(matrix4);
				}
				if (GetScene() != null)
				{
					GetScene().CustomViewsTransformByMatrix(matrix4);
				}
				GetJaw().SmileDesignHelpersTransformAllToothRelated(matrix4, false);
			}
			GetJaw().TiltProjectRequired = true;
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Any unregistered input part or unregistered jaw scan data on a tooth makes the whole result
	/// empty. Teeth without an input part are removed.
	/// </summary>
	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (applicableTeeth != null && applicableTeeth.Count != 0)
		{
			priority = 0;
			for (int i = 0; i < applicableTeeth.Count; i++)
			{
				Tooth tooth = applicableTeeth[i];
				bool flag = false;
				foreach (ToothPart item in tooth.GetAllPartsByType(GetInputParts()))
				{
					flag = true;
					if (item.IsUnregistered == true)
					{
						GC.KeepAlive(this);
						return new List<Tooth>();
					}
					foreach (ToothPart allPartsByType in tooth.GetAllPartsByType(ToothPartTypeCollection.ScanDataOfJaw))
					{
						if (allPartsByType.IsUnregistered == true)
						{
							GC.KeepAlive(this);
							return new List<Tooth>();
						}
					}
					// Because a true flag has already returned, this raises priority when
					// IsUnregistered is null or when this processor type has not yet been used on
					// the part.
					if (item.IsUnregistered != false || !item.GetProcessorsUsed(GetType()))
					{
						priority = HighPriority;
					}
				}
				if (!flag)
				{
					applicableTeeth.RemoveAt(i);
					i--;
				}
			}
			GC.KeepAlive(this);
			return applicableTeeth;
		}
		GC.KeepAlive(this);
		return applicableTeeth;
	}
}
