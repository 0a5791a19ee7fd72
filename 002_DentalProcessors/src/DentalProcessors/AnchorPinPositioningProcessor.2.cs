/*
 * Runs the anchor pin positioning step of implant planning: it decides which teeth it applies to
 * and at what priority, snapshots state, lets the caller change the anchor pin safety distance,
 * and then either commits or undoes the work. PrepareAction must run first, because it fills the
 * safety distance backup, the undo information, the fixation parent map and the timer that the
 * other methods use. SetSafetyDistance restarts a 50 ms DispatcherTimer whose tick reruns
 * collision detection and recolors parts. FinalizeAction marks scans and pins as used by this
 * processor type, while UndoAction restores the distance and fixation parents and refocuses views.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors;

public class AnchorPinPositioningProcessor : ImplantPlanningProcessorBase
{
	/// <summary>
	/// Created fresh in PrepareAction, and each anchor pin present at that point is registered with
	/// AddPart.
	/// </summary>
	public UndoRedoControlInformation m_UndoRedoControlInformation;

	/// <summary>
	/// Copied from the jaw's SafetyDistanceAnchorPins in PrepareAction and written back in
	/// UndoAction.
	/// </summary>
	public double m_safetyDistanceBackupAtProcessorStart;

	/// <summary>
	/// Created lazily in PrepareAction with a 50 ms interval; it is stopped and nulled only by
	/// FinalizeAction or Dispose.
	/// </summary>
	public System.Windows.Threading.DispatcherTimer m_volumeMeshesDelayTimer = null;

	/// <summary>
	/// Maps a fixation part to the part it must be reattached to on undo; PrepareAction fills it,
	/// and UndoAction consumes it and sets it to null.
	/// </summary>
	private Dictionary<ToothPart, ToothPart> FixationParentChildBackup;

	public AnchorPinPositioningProcessor()
	{
		// If either assignment throws, flag stays false and base.Dispose(true) runs before the
		// exception propagates.
		bool flag = false;
		try
		{
			base.ControlTypeName = "DentalProcessorControls.AnchorPinPositioningProcessorControl";
			// GetApplicableTeeth passes the same value, 11, to DongleActivatorCheckSyncT.
			base.m_DongleModuleID = 11;
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				base.Dispose(true);
			}
		}
	}

	private void StopVolumeMeshesDelayTimer()
	{
		if (m_volumeMeshesDelayTimer != null)
		{
			m_volumeMeshesDelayTimer.Stop();
			m_volumeMeshesDelayTimer = null;
		}
	}

	private void DisposeManagedResources()
	{
		StopVolumeMeshesDelayTimer();
	}

	/// <summary>
	/// Both branches stop the timer first, and finally guarantees the base Dispose still runs if
	/// stopping throws.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			try
			{
				DisposeManagedResources();
			}
			finally
			{
				base.Dispose(true);
			}
			return;
		}
		try
		{
			StopVolumeMeshesDelayTimer();
		}
		finally
		{
			base.Dispose(false);
		}
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		// Module1.wfl has three states. At 0 the check runs once, with wfl set to 1 during it and
		// to 2 on success. A failed check leaves it at 1, so later calls return an empty list, and
		// at 2 the block is skipped.
		if (Module1.wfl == 0)
		{
			Module1.wfl = 1;
			if (!Module1.DongleActivatorCheckSyncT(11, 0))
			{
				Module1.anit();
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			Module1.wfl = 2;
		}
		else if (Module1.wfl == 1)
		{
			return new List<Tooth>();
		}
		// Outside implant planning mode, or when the base returns no candidates, the processor
		// does not apply.
		if (!ApplicationSettings.ImplantPlanningMode || applicableTeeth.Count == 0)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		// Priority starts high and may be lowered to 0 below; every path that returns an empty
		// list ignores it.
		priority = base.HighPriority;
		// Only the first tooth's jaw is examined for plane, spline, registration and scans.
		Jaw jaw = applicableTeeth[0].Jaw;
		if (jaw != null)
		{
			if (applicableTeeth.Count != 0 && jaw.ImplantPlanningData != null)
			{
				CPlane jawPlane = jaw.ImplantPlanningData.JawPlane;
				if (jawPlane.IsValid && jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
				{
					foreach (Tooth item in applicableTeeth)
					{
						// A single tooth that still needs a nerve definition hides the processor,
						// unless it is already the active processor.
						if (ImplantPlanningHelper.NerveDefinitionRequired(item) && !IsActiveProcessor)
						{
							GC.KeepAlive(this);
							return new List<Tooth>();
						}
					}
					// Priority drops to 0 when registration info exists, the chosen workflow is
					// not the manual preparation tip/foot option, and registration was not done on
					// an externally loaded prosthesis mesh.
					if (jaw.ImplantPlanningData.RegistrationInformation != null && jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ManuallyTeethPreparationTipFootAlreadyPerformed && !jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase)
					{
						priority = 0;
					}
					// Priority also drops to 0 once any head scan records a use by this processor
					// type, which FinalizeAction sets.
					foreach (DicomScan dicomHeadScan in jaw.DicomHeadScans)
					{
						if (dicomHeadScan.GetProcessorUseCount(GetType()) > 0)
						{
							priority = 0;
							break;
						}
					}
					GC.KeepAlive(this);
					return applicableTeeth;
				}
			}
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override void FinalizeAction()
	{
		if (GetJaw() == null)
		{
			return;
		}
		foreach (DicomScan dicomHeadScan in GetJaw().DicomHeadScans)
		{
			dicomHeadScan.SetProcessorUsed(GetType());
		}
		foreach (ToothPart item in GetJaw().AllPartsOfType(ToothPartType.AnchorPin))
		{
			if (!(item is AnchorPin { } anchorPin))
			{
				continue;
			}
			anchorPin.SetProcessorsUsed(GetType());
			// The transformation is applied before the mesh modified events for the pin and its
			// direct PlanningImplant children are enqueued.
			anchorPin.ApplyTransformationToMeshAndToothPartAxes();
			EnqueueToothPartMeshModifiedEvent(anchorPin, new OnToothPartChangedEventArgs());
			foreach (ViewerObject childObject in anchorPin.ChildObjects)
			{
				if (childObject is PlanningImplant { } toothPart)
				{
					EnqueueToothPartMeshModifiedEvent(toothPart, new OnToothPartChangedEventArgs());
				}
			}
		}
		if (m_volumeMeshesDelayTimer != null)
		{
			m_volumeMeshesDelayTimer.Stop();
			m_volumeMeshesDelayTimer = null;
		}
	}

	public override void UndoAction()
	{
		base.UndoAction();
		GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins = m_safetyDistanceBackupAtProcessorStart;
		foreach (ToothPart item in GetJaw().AllPartsOfType(ToothPartType.AnchorPin))
		{
			AnchorPin anchorPin = item as AnchorPin;
			// Each pin's descendants and the pin itself leave the open views, then its collision
			// hull and safety distance object are rebuilt.
			foreach (ViewerObject item2 in anchorPin.ChildObjectsRecursive)
			{
				ImplantPlanningHelper.RemoveObjectFromViews(item2, ImplantPlanningViewTypeCollection.CurrentlyOpen);
			}
			ImplantPlanningHelper.RemoveObjectFromViews(anchorPin, ImplantPlanningViewTypeCollection.CurrentlyOpen);
			AnchorPinSafetyDistanceObject safetyDistanceObject = anchorPin.SafetyDistanceObject;
			ViewerObject collisionHullObject_InternalForCollisionDetection = anchorPin.CollisionHullObject_InternalForCollisionDetection;
			ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(anchorPin, collisionHullObject_InternalForCollisionDetection, safetyDistanceObject);
		}
		ImplantPlanningHelper.ResynchronizeToothPartsInOpenedSecondaryViews();
		// Focus goes to the first applicable tooth with a live anchor pin, and that pin's
		// secondary is refreshed in every opened view; break stops after one.
		foreach (Tooth applicableTooth in base.ApplicableTeeth)
		{
			if (applicableTooth[ToothPartType.AnchorPin] == null || applicableTooth[ToothPartType.AnchorPin].IsDisposedViewerObject)
			{
				continue;
			}
			ImplantPlanningHelper.FocusedImplant = applicableTooth.GetPartByType(ToothPartType.AnchorPin) as AnchorPin;
			foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
			{
				if (openedImplantPlanningView.GetSecondary(ImplantPlanningHelper.FocusedImplant) is ToothPart { } baseObject)
				{
					baseObject.Refresh(true, false, true, true);
				}
			}
			break;
		}
		// Clearing and nulling the map afterwards makes a repeated undo skip reattachment.
		if (FixationParentChildBackup != null)
		{
			foreach (Tooth applicableTooth2 in base.ApplicableTeeth)
			{
				foreach (ToothPart item3 in applicableTooth2.GetPartsOfTypes(ToothPartTypeCollection.FixationParts))
				{
					if (FixationParentChildBackup.ContainsKey(item3))
					{
						FixationParentChildBackup[item3].AttachViewerObject(item3);
					}
				}
			}
			FixationParentChildBackup.Clear();
			FixationParentChildBackup = null;
		}
		// If the focused part was disposed or lost its tooth, another planning part is picked.
		if (ImplantPlanningHelper.FocusedImplant != null && (ImplantPlanningHelper.FocusedImplant.IsDisposedViewerObject || ImplantPlanningHelper.FocusedImplant.Tooth == null))
		{
			ImplantPlanningHelper.FocusedImplant = ImplantPlanningHelper.GetArbitraryImplantPlanningPartToFocus();
		}
		ImplantPositioningProcessor.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, GetJaw());
		GC.KeepAlive(this);
	}

	public override void PrepareAction()
	{
		base.PrepareAction();
		if (m_volumeMeshesDelayTimer == null)
		{
			m_volumeMeshesDelayTimer = new System.Windows.Threading.DispatcherTimer();
			m_volumeMeshesDelayTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			m_volumeMeshesDelayTimer.Tick += SafetyDistanceChangedDelayTimerElapsed;
		}
		// GetJaw must return a jaw with ImplantPlanningData here, or this line throws.
		m_safetyDistanceBackupAtProcessorStart = GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins;
		m_UndoRedoControlInformation = new UndoRedoControlInformation();
		FixationParentChildBackup = new Dictionary<ToothPart, ToothPart>();
		// Head and connection tube map to the pin, while tube2 and blocker2 map to the head only
		// when all three exist. Dictionary.Add throws if a part is already a key, for example a
		// head reached through two pins.
		foreach (AnchorPin anchorPin in ImplantPlanningHelper.AnchorPins)
		{
			ToothPart associatedPartOfType = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinFixationConnectionTube2);
			ToothPart associatedPartOfType2 = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinFixationHead);
			ToothPart associatedPartOfType3 = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinFixationHeadBlocker2);
			ToothPart associatedPartOfType4 = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinFixationConnectionTube);
			if (associatedPartOfType2 != null && anchorPin != null)
			{
				FixationParentChildBackup.Add(associatedPartOfType2, anchorPin);
			}
			if (associatedPartOfType4 != null && anchorPin != null)
			{
				FixationParentChildBackup.Add(associatedPartOfType4, anchorPin);
			}
			if (associatedPartOfType != null && associatedPartOfType3 != null && associatedPartOfType2 != null)
			{
				FixationParentChildBackup.Add(associatedPartOfType, associatedPartOfType2);
				FixationParentChildBackup.Add(associatedPartOfType3, associatedPartOfType2);
			}
			m_UndoRedoControlInformation.AddPart(anchorPin, true);
		}
		GC.KeepAlive(this);
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		// These six types include AnchorPinFixationHeadBlocker, which has no entry in the fixation
		// map built in PrepareAction.
		return new ToothPartTypeCollection(ToothPartType.AnchorPin, ToothPartType.AnchorPinFixationHead, ToothPartType.AnchorPinFixationHeadBlocker, ToothPartType.AnchorPinFixationConnectionTube, ToothPartType.AnchorPinFixationHeadBlocker2, ToothPartType.AnchorPinFixationConnectionTube2);
	}

	public void SetSafetyDistance(double newSafetyDistance)
	{
		// Stop then Start restarts the 50 ms countdown, so rapid calls give collision detection
		// only after the latest one. Before PrepareAction or after FinalizeAction the timer is
		// null and no run is scheduled.
		m_volumeMeshesDelayTimer?.Stop();
		DentalData.DicomScan dicomObject = base.DicomObject;
		Jaw jaw = GetJaw();
		ToothPartTypeCollection implantPlanningToothPartsForSafetyDistance = new ToothPartTypeCollection(ToothPartType.AnchorPin);
		ImplantPlanningUtilities.SetSafetyDistanceForAllSafetyDistanceObjects(newSafetyDistance, jaw, dicomObject, implantPlanningToothPartsForSafetyDistance);
		m_volumeMeshesDelayTimer?.Start();
		GC.KeepAlive(this);
	}

	public void SafetyDistanceChangedDelayTimerElapsed(object sender, EventArgs e)
	{
		Jaw jaw = GetJaw();
		ImplantPositioningProcessor.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
		GC.KeepAlive(this);
	}

	public override bool? DicomDataIsInputPart => true;

	protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
	{
		get
		{
			ImplantPlanningVisualizationPreset anchorPinProcessorDefault = ImplantPlanningVisualizationPreset.AnchorPinProcessorDefault;
			GC.KeepAlive(this);
			return anchorPinProcessorDefault;
		}
	}

	protected override ToothPartTypeCollection DefaultToothPartVisibilities
	{
		get
		{
			ToothPartTypeCollection visibleInAnchorPinPositioningProcessor = ToothPartTypeCollection.VisibleInAnchorPinPositioningProcessor;
			GC.KeepAlive(this);
			return visibleInAnchorPinPositioningProcessor;
		}
	}
}
