/*
 * Runs the implant planning step that defines reference directions and planes, shown as cylinders
 * between two handle points. PrepareAction saves each direction object's handle pair, keyed by
 * part. After the base undo, UndoAction rebuilds the jaw's reference lists from the surviving
 * parts and replaces each direction object with a fresh cylinder made from its saved handles.
 * AddReferenceObject builds that cylinder and registers it in the jaw's direction list.
 * FinalizeAction marks every DICOM head scan as having used this processor, and GetApplicableTeeth
 * reads that mark to lower the step's priority to 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalData;
using static DentalData.ImplantPlanning;

namespace DentalProcessors;

public partial class DefineReferenceObjectsForImplantPlanningProcessor : ImplantPlanningProcessorBase, INotifyPropertyChanged
{
	/// <summary>
	/// Filled in PrepareAction; UndoAction reads it for every direction object still present after
	/// the base undo.
	/// </summary>
	public Dictionary<ToothPart, List<Vec3>> handles_backup;

	public DefineReferenceObjectsForImplantPlanningProcessor()
	{
		bool constructed = false;
		try
		{
			this.ControlTypeName = "DentalProcessorControls.DefineReferenceObjectsForImplantPlanningProcessorControl";
			this.m_DongleModuleID = 11;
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

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		// The state works like the bone reduction gate: 0 unchecked, 1 checking or failed, 2
		// licensed. A failure is reported only once.
		if (Module1.ReferenceObjectsLicenseCheckState == 0)
		{
			Module1.ReferenceObjectsLicenseCheckState = 1;
			if (!Module1.DongleActivatorCheckSyncT(11, 0))
			{
				Module1.ReportMissingLicense();
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			Module1.ReferenceObjectsLicenseCheckState = 2;
		}
		else if (Module1.ReferenceObjectsLicenseCheckState == 1)
		{
			return new List<Tooth>();
		}
		if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
		{
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		if (applicableTeeth.Count != 0 && (object)applicableTeeth[0].Jaw != null && (object)applicableTeeth[0].Jaw.ImplantPlanningData != null && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() && base.GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.InspectionModeIsCurrentlyActive)
		{
			DentalData.Jaw jaw = applicableTeeth[0].Jaw;
			if (jaw.ImplantPlanningData.JawPlane.IsValid && !jaw.ImplantPlanningData.JawAxisTop.isNaN_Or_Infinity && !jaw.ImplantPlanningData.JawAxisLeft.isNaN_Or_Infinity && !jaw.ImplantPlanningData.JawAxisFront.isNaN_Or_Infinity && jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
			{
				// This reads the use count that FinalizeAction writes, so after one finished run
				// on a scan the step no longer raises its priority.
				foreach (DicomScan dicomHeadScan in jaw.DicomHeadScans)
				{
					if (dicomHeadScan.GetProcessorUsed(GetType()))
					{
						priority = 0;
					}
				}
				if (!ApplicationSettingsProviderImplantPlanning.Instance.ShowDefineReferenceObjectsInWizard)
				{
					priority = 0;
				}
				GC.KeepAlive(this);
				// Returns the caller's tryTeeth, not the filtered list from the base class.
				return tryTeeth;
			}
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.ImplantPlanningSlicingPlane, ToothPartType.ImplantPlanningSlicingPolyline);
		GC.KeepAlive(this);
		return result;
	}

	public override void FinalizeAction()
	{
		base.FinalizeAction();
		foreach (DicomScan dicomHeadScan in GetJaw().DicomHeadScans)
		{
			dicomHeadScan.SetProcessorUseCount(GetType(), 1);
		}
		GC.KeepAlive(this);
	}

	public virtual event PropertyChangedEventHandler PropertyChanged;

	protected virtual void raise_PropertyChanged(object value0, PropertyChangedEventArgs value1)
	{
		PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
		if (propertyChanged != null)
		{
			propertyChanged.Invoke(value0, value1);
		}
	}

	public override void UndoAction()
	{
		// Only axis[0] is hidden before the base undo; null entries are skipped.
		foreach (ToothPart part in ImplantPlanningHelper.Jaw.AllPartsOfType(ToothPartType.ImplantPlanningSlicingPlane))
		{
			if (part is ImplantPlanningReferenceDirectionObject directionObject)
			{
				CanvasObject axis = directionObject.axis[0];
				if (axis != null)
				{
					((ViewerObject)axis).IsAddedToViewer = false;
				}
			}
		}
		base.UndoAction();
		// The lists are rebuilt from the parts present after the undo, so objects removed by the
		// undo drop out of them.
		ImplantPlanningHelper.Jaw.ImplantPlanningData.ReferenceDirectionObjects.Clear();
		ImplantPlanningHelper.Jaw.ImplantPlanningData.GeneralReferencePlaneObjects.Clear();
		foreach (ToothPart part in ImplantPlanningHelper.Jaw.AllPartsOfTypes(new ToothPartTypeCollection(ToothPartType.ImplantPlanningSlicingPlane, ToothPartType.ImplantPlanningSlicingPolyline)))
		{
			if (part is ImplantPlanningReferenceDirectionObject directionObject)
			{
				ImplantPlanningHelper.Jaw.ImplantPlanningData.ReferenceDirectionObjects.Add(directionObject);
			}
			if (part is ImplantPlanningGeneralReferencePlane referencePlane)
			{
				ImplantPlanningHelper.Jaw.ImplantPlanningData.GeneralReferencePlaneObjects.Add(referencePlane);
			}
		}
		foreach (ToothPart part in ImplantPlanningHelper.Jaw.AllPartsOfType(ToothPartType.ImplantPlanningSlicingPlane))
		{
			// The lookup throws if this part was not recorded by PrepareAction.
			if (part is ImplantPlanningReferenceDirectionObject directionObject)
			{
				List<Vec3> handles = handles_backup[part];
				Vec3 handleEnd = handles[1];
				Vec3 handleStart = handles[0];
				KeyValuePair<Vec3, Vec3> value = new KeyValuePair<Vec3, Vec3>(handleStart, handleEnd);
				directionObject.Handles = value;
				directionObject.axis.Add(ImplantPlanningHelper.CreateDirectionAxis(directionObject, directionObject.Handles.Key, directionObject.Handles.Value));
				double radius = directionObject.radius;
				Vec3 end = handles[1];
				Vec3 start = handles[0];
				ScaleDirectionObject(directionObject, start, end, radius);
				Color colorAmbient = directionObject.ColorAmbient;
				Vec3 copyEnd = handles[1];
				Vec3 copyStart = handles[0];
				// AddReferenceObject already adds the replacement to ReferenceDirectionObjects.
				// The old object is then removed from that list, hidden and detached, and the
				// replacement is attached to each planned tooth only once.
				ImplantPlanningReferenceDirectionObject replacement = AddReferenceObject(directionObject.radius, copyStart, copyEnd, colorAmbient);
				replacement.ReferenceDirectionName = directionObject.ReferenceDirectionName;
				replacement.axis.Add(ImplantPlanningHelper.CreateDirectionAxis(replacement, replacement.Handles.Key, replacement.Handles.Value));
				directionObject.RemovePart();
				ImplantPlanningHelper.Jaw.ImplantPlanningData.ReferenceDirectionObjects.Remove(directionObject);
				((ViewerObject)directionObject).IsAddedToViewer = false;
				foreach (Tooth tooth in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
				{
					if (!tooth.Parts.Contains(replacement))
					{
						tooth.AddPart(replacement);
					}
				}
			}
		}
		GC.KeepAlive(this);
	}

	public override void PrepareAction()
	{
		base.PrepareAction();
		handles_backup = new Dictionary<ToothPart, List<Vec3>>();
		foreach (ToothPart part in ImplantPlanningHelper.Jaw.AllPartsOfType(ToothPartType.ImplantPlanningSlicingPlane))
		{
			// Each slicing plane part is dereferenced as a direction object. Index 0 of the saved
			// list holds the handle key (start) and index 1 holds the value (end).
			ImplantPlanningReferenceDirectionObject directionObject = part as ImplantPlanningReferenceDirectionObject;
			List<Vec3> handles = new List<Vec3>();
			Vec3 key = directionObject.Handles.Key;
			handles.Add(key);
			Vec3 value = directionObject.Handles.Value;
			handles.Add(value);
			handles_backup.Add(part, handles);
		}
		GC.KeepAlive(this);
	}

	public static ImplantPlanningReferenceDirectionObject AddReferenceObject(double radius, Vec3 start, Vec3 end, Color color)
	{
		int addRemoveMeshCreateCylinderStacks = DentalData.Config.ApplicationSettings.AddRemoveMeshCreateCylinderStacks;
		int addRemoveMeshCreateCylinderSlices = DentalData.Config.ApplicationSettings.AddRemoveMeshCreateCylinderSlices;
		// Example: start (0,0,0) and end (0,0,10) give height 10, dir (0,0,10) and centre pos
		// (0,0,5).
		float height = (float)start.distanceTo(end);
		Vec3 dir = end - start;
		Vec3 pos = (end - start) * 0.5;
		pos += start;
		// The cylinder's slice and stack counts come from application settings.
		ViewerObject mesh = MeshFactoryDotNet.CreateCylinder(ImplantPlanningHelper.ScenePrimary, pos, dir, (float)radius, height, addRemoveMeshCreateCylinderSlices, addRemoveMeshCreateCylinderStacks, 1, FeatureLabel.FloatingNoLabel, FeatureLabel.FloatingNoLabel, FeatureLabel.FloatingNoLabel);
		ImplantPlanningReferenceDirectionObject referenceObject = new ImplantPlanningReferenceDirectionObject(mesh, ImplantPlanningHelper.ScenePrimary);
		((ViewerObject)referenceObject).ColorAmbient = color;
		((ViewerObject)referenceObject).SetColorDiffuseAndSpecular(color);
		KeyValuePair<Vec3, Vec3> value = new KeyValuePair<Vec3, Vec3>(start, end);
		referenceObject.Handles = value;
		referenceObject.radius = radius;
		ImplantPlanningHelper.Jaw.ImplantPlanningData.ReferenceDirectionObjects.Add(referenceObject);
		((ViewerObject)referenceObject).VisibilityGroupName = "ImplantPlanningAdditionalItemsVisibilityGroupName\\ImplantPlanning.ReferenceObjects.GroupSelectorDescription";
		((Viewer)ImplantPlanningHelper.ScenePrimary).RemoveObject(mesh, true);
		return referenceObject;
	}

	/// <summary>
	/// Always false for this processor.
	/// </summary>
	public override bool IsCriticallyInfluencingOutputData
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return false;
		}
	}

	protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
	{
		get
		{
			ImplantPlanningVisualizationPreset result = ImplantPlanningVisualizationPreset.DirectionalViewsDefault;
			GC.KeepAlive(this);
			return result;
		}
	}
}
