/*
 * Runs the bone reduction step of implant planning: it decides when the step is offered, creates
 * the reduction profile controller, and reruns collision detection after the step is finalized or
 * undone. GetApplicableTeeth gates the step on a once-per-session dongle license check, implant
 * planning mode, loaded DICOM data and a valid jaw frame with a ridge curve. PrepareAction creates
 * the controller that FinalizeAction, UndoAction and ProfileController use, so it must run before
 * them. Removing a reduction means deleting the jaw's bone pillar part, and collision checks
 * exclude nerve parts depending on the jaw.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DentalProcessors;

public partial class BoneReductionProfileProcessor : ImplantPlanningProcessorBase, IReductionProfileProcessor, INotifyPropertyChanged
{
	/// <summary>
	/// Created in PrepareAction; stays null until then.
	/// </summary>
	private ReductionProfileController rpc;

	private CollisionDetectionService m_collisionDetectionService;

	private bool m_UserDecidedToDoBoneReduction;

	/// <summary>
	/// If any step below throws, the finally block disposes the base before the exception leaves
	/// the constructor.
	/// </summary>
	public BoneReductionProfileProcessor()
	{
		this.m_UserDecidedToDoBoneReduction = false;
		bool constructed = false;
		try
		{
			this.ControlTypeName = "DentalProcessorControls.BoneReductionProfileProcessorControl";
			this.m_DongleModuleID = 11;
			// The service is built from the jaw and scene current at construction time.
			this.m_collisionDetectionService = new CollisionDetectionService(this.GetJaw(), this.GetScene(), false, true, true, true);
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

	/// <summary>
	/// The managed path returns inside try, but the finally still runs base.Dispose(true).
	/// ReleaseManagedResources also calls ReleaseUnmanagedResources, so both paths release
	/// unmanaged state.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				this.ReleaseManagedResources();
				return;
			}
			finally
			{
				base.Dispose(true);
			}
		}
		try
		{
			this.ReleaseUnmanagedResources();
		}
		finally
		{
			base.Dispose(false);
		}
	}

	private void ReleaseManagedResources()
	{
		this.ReleaseUnmanagedResources();
	}

	private void ReleaseUnmanagedResources()
	{
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		// The shared state is 0 before any check and 1 while a check runs or after it fails. It
		// becomes 2 only after success, so later calls after a failure return empty without
		// reporting the missing license again.
		if (Module1.BoneReductionLicenseCheckState == 0)
		{
			Module1.BoneReductionLicenseCheckState = 1;
			if (!Module1.DongleActivatorCheckSyncT(11, 0))
			{
				Module1.ReportMissingLicense();
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			Module1.BoneReductionLicenseCheckState = 2;
		}
		else if (Module1.BoneReductionLicenseCheckState == 1)
		{
			return new List<Tooth>();
		}
		if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		// Only the first tooth's jaw is inspected; the step is hidden while inspection mode is
		// active or when no DICOM objects are loaded.
		if (applicableTeeth.Count != 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() && base.GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.InspectionModeIsCurrentlyActive)
		{
			DentalData.Jaw jaw = applicableTeeth[0].Jaw;
			ImplantPlanningData implantPlanningData = jaw.ImplantPlanningData;
			if (implantPlanningData.JawPlane.IsValid && !implantPlanningData.JawAxisTop.isNaN_Or_Infinity && !implantPlanningData.JawAxisLeft.isNaN_Or_Infinity && !implantPlanningData.JawAxisFront.isNaN_Or_Infinity && implantPlanningData.JawRidgeSplineCurveAvailable && jaw.AllPartsOfType(ToothPartType.ImplantPlanningRidgeCurveSplineToothPart).Count != 0)
			{
				List<ToothPart> ridgeCurves = jaw.AllPartsOfType(ToothPartType.ImplantPlanningRidgeCurveSplineToothPart);
				List<ToothPart> bonePillars = jaw.AllPartsOfType(ToothPartType.ImplantPlanningBonePillarObject);
				bool upperRidgeFound = false;
				bool lowerRidgeFound = false;
				bool upperPillarFound = false;
				bool lowerPillarFound = false;
				// A null skip flag counts as not skipped.
				bool lowerSkipped = implantPlanningData.LowerJawBoneReductionWasSkippedByUser.GetValueOrDefault(defaultValue: false);
				bool upperSkipped = implantPlanningData.UpperJawBoneReductionWasSkippedByUser.GetValueOrDefault(defaultValue: false);
				foreach (ToothPart ridgeCurve in ridgeCurves)
				{
					// Parts flagged neither lower nor upper count for neither jaw.
					if (ridgeCurve.IsLower == true)
					{
						lowerRidgeFound = true;
					}
					else if (ridgeCurve.IsUpper == true)
					{
						upperRidgeFound = true;
					}
				}
				foreach (ToothPart bonePillar in bonePillars)
				{
					if (bonePillar.IsLower == true)
					{
						lowerPillarFound = true;
					}
					else if (bonePillar.IsUpper == true)
					{
						upperPillarFound = true;
					}
				}
				// Priority drops to 0 when every jaw needs no more work, meaning it was skipped,
				// has no ridge curve, or already has a pillar. Example: a lower ridge with no
				// lower pillar and no skip makes the first group false, so priority is left as the
				// base set it.
				if ((lowerSkipped || !lowerRidgeFound || lowerPillarFound) && (upperSkipped || !upperRidgeFound || upperPillarFound))
				{
					priority = 0;
				}
				GC.KeepAlive(this);
				return applicableTeeth;
			}
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.ImplantPlanningBonePillarObject, ToothPartType.ImplantPlanningReductionBlockingObject);
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// Masks are cleared first, then collision colouring is recomputed before the accepted
	/// collisions are restored from backup.
	/// </summary>
	public override void FinalizeAction()
	{
		rpc.RemoveAllMasks();
		_ = CollisionDetection;
		DentalData.Jaw jaw = this.GetJaw();
		DentalData.Scene scene = this.GetScene();
		CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
		CollisionDetection.RestoreAcceptedCollisionsBackup();
		base.FinalizeAction();
	}

	public override void PrepareAction()
	{
		base.PrepareAction();
		rpc = new ReductionProfileController(this);
		base.AsyncSettings.EnableCancel = true;
		base.AsyncSettings.ShowBusyControlWhileRunning = false;
		GC.KeepAlive(this);
	}

	public override void UndoAction()
	{
		// The base undo runs first so that collision detection sees the parts as they were
		// restored.
		base.UndoAction();
		_ = CollisionDetection;
		DentalData.Jaw jaw = this.GetJaw();
		DentalData.Scene scene = this.GetScene();
		CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
		CollisionDetection.RestoreAcceptedCollisionsBackup();
		rpc.RemoveAllMasks();
		GC.KeepAlive(this);
	}

	public List<ToothPart> GetRiskStructures()
	{
		DentalData.Jaw jaw = this.GetJaw();
		ToothPartTypeCollection parts = ToothPartTypeCollection.BlockingPartsForBoneReduction;
		List<ToothPart> allPartsByTypeOrderedByTypeList = jaw.GetAllPartsByTypeOrderedByTypeList(parts);
		GC.KeepAlive(this);
		return allPartsByTypeOrderedByTypeList;
	}

	/// <summary>
	/// Removes the pillar from both the jaw and the views; the reduction input parts are left in
	/// place.
	/// </summary>
	public virtual void RevertReduction(JawType jawToWorkOn)
	{
		ToothPart part = this.GetJaw().SurgicalGuideData.GetPartForWorkingJaw(jawToWorkOn, ToothPartType.ImplantPlanningBonePillarObject);
		this.GetJaw().RemovePart(part);
		ImplantPlanningHelper.RemoveObjectFromViews(part);
		GC.KeepAlive(this);
	}

	public virtual unsafe void ExtractClearanceMesh(JawType jawToWorkOn, ToothPartType part1, IMesh* part2, AsyncOperationWatchDog watch_dog)
	{
	}

	public List<ToothPart> RunCollisionDetection(bool isUpperJaw)
	{
		ToothPartTypeCollection parts = ToothPartTypeCollection.BlockingPartsForBoneReduction;
		// The upper jaw excludes every nerve part type, while the lower jaw excludes only the
		// inferior nerve object.
		if (isUpperJaw)
		{
			parts = parts.Minus(ToothPartTypeCollection.ImplantPlanningNerveToothParts);
		}
		else
		{
			parts = parts.Minus(ToothPartType.ImplantPlanningInferiorNerveObject);
		}
		DentalData.Jaw jaw = this.GetJaw();
		DentalData.Scene scene = this.GetScene();
		List<ToothPart> result = CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(parts, jaw, scene);
		GC.KeepAlive(this);
		return result;
	}

	public virtual Enum ReductionInputToothPartType => ToothPartType.ImplantPlanningRidgeCurveSplineToothPart;

	public virtual ReductionProfileController ProfileController => rpc;

	public CollisionDetectionService CollisionDetection => m_collisionDetectionService;

	public virtual event PropertyChangedEventHandler PropertyChanged;

	protected virtual void raise_PropertyChanged(object value0, PropertyChangedEventArgs value1)
	{
		PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
		if (propertyChanged != null)
		{
			propertyChanged.Invoke(value0, value1);
		}
	}

	public bool UserDecidedToDoBoneReduction
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return m_UserDecidedToDoBoneReduction;
		}
		[param: MarshalAs(UnmanagedType.U1)]
		set
		{
			m_UserDecidedToDoBoneReduction = value;
		}
	}

	/// <summary>
	/// Returns the flag as a non-null value, which is false until UserDecidedToDoBoneReduction is
	/// set.
	/// </summary>
	public override Nullable<bool> GetAutoAcceptOnWizardClose()
	{
		return UserDecidedToDoBoneReduction;
	}
}
