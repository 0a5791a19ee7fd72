/*
 * Finds the next bridge of teeth to get tooth models during backward implant planning, and lets
 * the user place it by clicking in the secondary implant-planning views as well as the primary
 * scene. GetApplicableTeeth gates on Module1 state and DICOM/jaw-axis prerequisites, builds
 * candidate bridges, filters them and hands them to FindNextBridge, which picks one and sets the
 * priority. PrepareAction configures visibility, DICOM display and camera, then
 * TurnOnPlacementInSecondaryViews subscribes mouse handlers on every open view and follows views
 * opening or closing. The handlers share NumLeftButtonClicks from the base class and two sphere
 * markers: the first marks the first click point and the second the hover point after it, until
 * the second click turns placement off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalData.ToothPartTypeCollection;

namespace DentalProcessors;

/// <summary>
/// Extends LoadBridgeModelsProcessor with DICOM-based prerequisites and secondary-view placement;
/// the placement state lives in the fields below.
/// </summary>
public class LoadBridgeModelsForBackwardPlanningProcessor : LoadBridgeModelsProcessor
{
	/// <summary>
	/// Marker sphere that follows the pointer while NumLeftButtonClicks is 0, and stays as the
	/// first click point once that click is made.
	/// </summary>
	private SphereObject _currentMouseIndicatorInSecondaryView01 = null;

	/// <summary>
	/// Marker sphere used only while NumLeftButtonClicks is 1, tracking the candidate second point;
	/// removed on leave so the first marker survives.
	/// </summary>
	private SphereObject _currentMouseIndicatorInSecondaryView02 = null;

	/// <summary>
	/// Filled by RestrictDicomVisualizationMode through its ref parameter in PrepareAction; stays
	/// Undefined until then.
	/// </summary>
	private DentalBaseDotNet.VoxelationObject.VisualizationMode _priorDicomVisualizationMode = DentalBaseDotNet.VoxelationObject.VisualizationMode.Undefined;

	/// <summary>
	/// Last primary cut-texture object the pointer was over; it is set on move and leave, not on
	/// click, and detects when the pointer switches to another view's slice.
	/// </summary>
	private ViewerObject _previousClickedCutTextureObjectInPrimaryView = null;

	public LoadBridgeModelsForBackwardPlanningProcessor()
	{
		// The same value 11 is passed to Module1.DongleActivatorCheckSyncT in GetApplicableTeeth
		// and GetForbiddenParts.
		m_DongleModuleID = 11;
		// Type name of the UI control used for this processor, given as a string rather than a
		// type reference.
		ControlTypeName = "DentalProcessorControls.LoadBridgeModelsProcessorControl";
		IgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem = DentalData.Config.ApplicationSettings.LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem;
		GC.KeepAlive(this);
	}

	public override bool IsAvailableInImplantPlanning => true;

	public override bool IsAvailableInSurgicalGuideStandaloneMode => false;

	/// <returns>true if the viewerObject is a clickable object</returns>
	public override bool IsClickableObject(ViewerObject vo)
	{
		// Base clickable objects keep precedence; primary-scene cut-texture objects are added so
		// the Scene_OnMouse handlers receive events for them.
		bool val = base.IsClickableObject(vo);
		if (!val)
		{
			val = ImplantPlanningHelper.IsCutTextureObjectInPrimaryScene(vo);
		}
		GC.KeepAlive(this);
		return val;
	}

	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		// Module1.wmr is a three-state gate: 0 runs the check once, 1 means the check failed (or
		// has not finished) and blocks, 2 lets every later call through without checking again.
		if (Module1.wmr == 0)
		{
			Module1.wmr = 1;
			if (!Module1.DongleActivatorCheckSyncT(11, 0))
			{
				// On failure wmr stays 1, so all later calls take the early empty return below.
				Module1.anit();
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			Module1.wmr = 2;
		}
		else if (Module1.wmr == 1)
		{
			return new List<Tooth>();
		}
		// A null input gives null, unlike every other rejection here, which gives an empty list.
		if (tryTeeth == null)
		{
			return null;
		}
		// Only the first tooth is inspected; it must reach a jaw with teeth, an available DICOM
		// scan, a defined jaw top axis and planning data that is past the
		// AskForVirtualJawAndImplantArrangements state.
		if (tryTeeth.Count > 0 && tryTeeth[0] != null && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.Teeth != null && IsDicomScanAvailable(tryTeeth[0]) && IsJawAxisTopDefined(tryTeeth[0]) && tryTeeth[0].Jaw.ImplantPlanningData != null && tryTeeth[0].Jaw.ImplantPlanningData.CurrentInspectionModeState != InspectionModeState.AskForVirtualJawAndImplantArrangements)
		{
			if (DentalData.Config.ApplicationSettings != null && DentalData.Config.ApplicationSettings.ImplantPlanningMode && !IsAvailableInImplantPlanning && !IsAvailableInSurgicalGuideStandaloneMode)
			{
				return new List<Tooth>();
			}
			// Candidate bridges come from the whole jaw, not just tryTeeth; FindNextBridge later
			// restricts them to bridges that lie in tryTeeth.
			List<Tooth> list = FilterOutForbiddenTeeth(tryTeeth[0].Jaw.Teeth);
			foreach (Tooth item in list)
			{
				// An undo backup is stored for every allowed tooth before any bridge is chosen, so
				// undo covers whichever bridge gets modified.
				UndoActionStoreBackup(item, true);
			}
			// Bridges are found without regard to connector flags or reconstruction types, then
			// only those with at least one tooth needing an implant type are kept.
			List<List<Tooth>> list2 = FilterOutInvalidBridges(ToothSorter.FindPossibleBridgesIgnoringAnyConnectorFlagsOrReconstructionTypes(list, true));
			if (list2.Count == 0)
			{
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			ToothSorter.SortTeethAlongJaw(list2);
			List<Tooth> list3 = FindNextBridge(list2, tryTeeth, ref priority);
			if (list3 != null && list3.Count != 0 && list3[0] != null)
			{
				// Priority drops to 0 only when the jaw reports explicitly that no tooth model
				// libraries are installed; a null value leaves the priority from FindNextBridge.
				if (tryTeeth[0].Jaw.HasInstalledToothModelLibraries.HasValue)
				{
					bool? hasInstalledToothModelLibraries = tryTeeth[0].Jaw.HasInstalledToothModelLibraries;
					if (!hasInstalledToothModelLibraries.Value)
					{
						priority = 0;
					}
				}
				// Priority is also zeroed for the JawsHaveAnalogousRelationToTeeth alignment
				// workflow, or when DICOM registration was done on an externally loaded prosthesis
				// mesh.
				if (tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null && (tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.JawsHaveAnalogousRelationToTeeth || tryTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase))
				{
					priority = 0;
				}
				GC.KeepAlive(this);
				return list3;
			}
			GC.KeepAlive(this);
			return new List<Tooth>();
		}
		GC.KeepAlive(this);
		return new List<Tooth>();
	}

	public override void PrepareAction()
	{
		// Without a jaw or a DICOM object nothing is prepared, including the secondary-view
		// placement hooks at the end.
		if (GetJaw() == null || DicomObject == null)
		{
			return;
		}
		ImplantPlanningVisualizationPreset preset = ImplantPlanningVisualizationPreset.StandardCAD;
		// The StandardCAD view arrangement is applied before base.PrepareAction, and the
		// processor-specific visibilities after it, so they are not overwritten by the base step.
		ImplantPlanningProcessorBase.SetImplantPlanningViewUserArrangementsFromFile(ProcessorName, preset);
		base.PrepareAction();
		DentalData.ImplantPlanning.ViewerObjectVisibilities lookUpVisibilitiesForProcessor = DentalData.ImplantPlanning.ViewerObjectVisibilities.LoadBridgeModelsForBackwardPlanningProcessorVisibilities;
		ToothPartTypeCollection lookUpVisibilitiesPartTypes = ToothPartTypeCollection.VisibleInLoadBridgeModelsForBackwardPlanningProcessor;
		ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), lookUpVisibilitiesPartTypes, lookUpVisibilitiesForProcessor);
		if (GetJaw() != null && GetJaw().DicomHeadScans.Count > 0 && GetJaw().DicomHeadScans[0] != null)
		{
			DicomScan dicomScan = GetJaw().DicomHeadScans[0];
			// Keeps the head scan from being unloaded while this processor needs it.
			dicomScan.DisableUnloadingThisObject = true;
			if (dicomScan.GetDensityReferenceValue(VoxelationObject.density_t.BONE).HasValue)
			{
				// When a bone density reference exists, the iso threshold is set to it; otherwise
				// the current threshold is kept.
				dicomScan.IsoInnerThreshold = dicomScan.GetDensityReferenceValue(VoxelationObject.density_t.BONE).GetValueOrDefault();
			}
			// Limits the scan's display modes to this processor's allowed set with SurfaceFilled
			// as the chosen mode, and stores the mode it had before in
			// _priorDicomVisualizationMode.
			ImplantPlanningProcessorBase.RestrictDicomVisualizationMode(dicomScan, DicomVisualizationRestrictions.LoadBridgeModelsForBackwardPlanningProcessorRestrictions, DentalBaseDotNet.VoxelationObject.VisualizationMode.SurfaceFilled, ref _priorDicomVisualizationMode);
			// The scan is shown only when the applicable teeth still lack required parts for
			// backward planning (DICOM aside); once they are complete it is hidden.
			byte b = (byte)((!ImplantPlanningHelper.HasRequiredToothPartsForBackwardPlanningExceptDicomObject(ApplicableTeeth)) ? 1 : 0);
			dicomScan.Visible = b != 0;
		}
		// Starts empty and becomes the union of the bounding boxes of the visible scan and the
		// visible tooth parts of the allowed types, which the camera then frames.
		OBox3 oBox = OBox3.EmptyBox;
		foreach (ViewerObject viewerObject in ((Viewer)GetScene()).ViewerObjects)
		{
			if (viewerObject.Equals((object)GetJaw().DicomHeadScans[0]) && GetJaw().DicomHeadScans[0].Visible)
			{
				OBox3 boundingBoxO = viewerObject.BoundingBoxO;
				oBox.ExtendBy(boundingBoxO, extendedBoxesMustBeConvex: false);
			}
			else if (viewerObject.GetType().Equals(typeof(ToothPart)) && viewerObject is ToothPart toothPart)
			{
				ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.VisibleInLoadBridgeModelsForBackwardPlanningProcessor;
				ToothPartType partType = toothPart.PartType;
				if (toothPartTypeCollection.Contains(partType) && toothPart.Visible)
				{
					OBox3 boundingBoxO2 = viewerObject.BoundingBoxO;
					oBox.ExtendBy(boundingBoxO2, extendedBoxesMustBeConvex: false);
				}
			}
		}
		// If nothing visible was found the camera is left unchanged.
		if (!oBox.IsEmpty)
		{
			// The union box is scaled by 1.3 before zooming, so the view frames somewhat more than
			// the objects themselves, and rotation is centered on the box.
			oBox = oBox.GetScaled(1.3);
			((Viewer)GetScene()).ZoomToBox(oBox);
			((Viewer)GetScene()).SetRotationCenter(oBox.Center, false);
		}
		// Secondary-view placement is offered only while the bridge has not yet been placed by
		// this processor.
		if (!IsBridgeAlreadyPlacedByProcessor())
		{
			TurnOnPlacementInSecondaryViews();
		}
	}

	public override ToothPartTypeCollection GetForbiddenParts()
	{
		// Same three-state gate as GetApplicableTeeth, but on its own variable Module1.wms; a
		// failed check makes every part type forbidden.
		if (Module1.wms == 0)
		{
			Module1.wms = 1;
			if (!Module1.DongleActivatorCheckSyncT(11, 0))
			{
				Module1.anit();
				ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return result;
			}
			Module1.wms = 2;
		}
		else if (Module1.wms == 1)
		{
			ToothPartTypeCollection result2 = DentalData.ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return result2;
		}
		// Outside implant planning mode every part type is forbidden.
		if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
		{
			ToothPartTypeCollection result3 = DentalData.ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return result3;
		}
		// In implant planning mode merged parts are forbidden except the virtual opposing jaw and
		// the physical antagonist plate, so those two stay usable as input.
		ToothPartTypeCollection result4 = DentalData.ToothPartTypeCollection.MergedParts.Minus(DentalData.ToothPartType.OpposingJawVirtual).Minus(DentalData.ToothPartType.OpposingJawPhysicalAntagonistPlateMadeFromMolarOrNaturalTeethAntagonist);
		GC.KeepAlive(this);
		return result4;
	}

	public override Vec3 GetReferenceOcclusalAxis(Tooth tooth)
	{
		// The jaw top axis is flipped for quadrants 1 and 2: with a top axis of (0,0,1), a
		// quadrant 2 tooth gets (0,0,-1) and a quadrant 3 tooth keeps (0,0,1).
		Vec3 jawAxisTop = tooth.Jaw.ImplantPlanningData.JawAxisTop;
		if (tooth.Quadrant <= 2)
		{
			jawAxisTop *= -1.0;
		}
		GC.KeepAlive(this);
		return jawAxisTop;
	}

	public override void UndoAction()
	{
		// Adds no behaviour; undo here is only the base class's.
		base.UndoAction();
	}

	public override ToothPartTypeCollection GetInputParts()
	{
		// Input parts are the full set required for backward planning, the same set PrepareAction
		// uses to decide whether the DICOM scan is shown.
		ToothPartTypeCollection requiredToothPartsForBackwardPlanning = DentalData.ToothPartTypeCollection.RequiredToothPartsForBackwardPlanning;
		GC.KeepAlive(this);
		return requiredToothPartsForBackwardPlanning;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection toothModelToothPartTypes = DentalData.ToothPartTypeCollection.ToothModelToothPartTypes;
		GC.KeepAlive(this);
		return toothModelToothPartTypes;
	}

	public override void FinalizeAction()
	{
		base.FinalizeAction();
		// After the base finalization, a lingual connector is removed from each applicable tooth
		// whose reconstruction type is pre-manufactured.
		foreach (Tooth item in ApplicableTeeth)
		{
			if (DentalData.ReconstructionTypeCollection.PreManufactured.Contains(item.ReconstructionType) && item[ToothPartType.LingualConnector] != null)
			{
				item.RemovePartByType(ToothPartType.LingualConnector);
			}
		}
		GC.KeepAlive(this);
	}

	/// <param name="newPlacementRequested"></param>
	public override void Reset(bool newPlacementRequested)
	{
		base.Reset(newPlacementRequested);
		// Markers are always cleared first, so a new placement starts with no leftover click
		// points.
		DeleteAllMouseIndicatorsInSecondaryView();
		if (newPlacementRequested)
		{
			TurnOnPlacementInSecondaryViews();
		}
		else
		{
			TurnOffPlacementInSecondaryViews();
		}
	}

	public void TurnOnPlacementInSecondaryViews()
	{
		// Unsubscribing first keeps the handlers from being attached twice when this is called
		// again, for example from both PrepareAction and Reset.
		TurnOffPlacementInSecondaryViews();
		// Views opened later get handlers through these events; views already open are handled
		// right away by the next call.
		ImplantPlanningHelper.OpenImplantPlanningViewEvent += OnOpenImplantPlanningView;
		ImplantPlanningHelper.CloseImplantPlanningViewEvent += OnCloseImplantPlanningView;
		AddRemoveProcessorEventsForAllOpenSecondaryScenes(addEvent: true);
	}

	public void TurnOffPlacementInSecondaryViews()
	{
		ImplantPlanningHelper.OpenImplantPlanningViewEvent -= OnOpenImplantPlanningView;
		ImplantPlanningHelper.CloseImplantPlanningViewEvent -= OnCloseImplantPlanningView;
		AddRemoveProcessorEventsForAllOpenSecondaryScenes(addEvent: false);
	}

	protected override List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> list = null;
		List<Tooth> list2 = null;
		// An already chosen bridge wins outright, with priority 0, and no other bridge is
		// considered.
		if (CurrentBridgeTeeth != null && CurrentBridgeTeeth.Count > 0 && CurrentBridgeTeeth[0] != null)
		{
			priority = 0;
			GC.KeepAlive(this);
			return CurrentBridgeTeeth;
		}
		// Candidates come in the order given by SortTeethAlongJaw; the first match in each
		// category below wins.
		foreach (List<Tooth> allBridge in allBridges)
		{
			if (!IsBridgeInToothList(allBridge, tryTeeth))
			{
				continue;
			}
			// The first bridge inside tryTeeth is kept as the last fallback, even if it is then
			// skipped for having parts that need no tooth models.
			if (list2 == null)
			{
				list2 = allBridge;
			}
			if (HasToothPartsWhereNoToothModelsAreNecessaryToPlace(allBridge))
			{
				continue;
			}
			foreach (Tooth item in allBridge)
			{
				// A single tooth still needing its model loaded at high priority makes its bridge
				// the result, with HighPriority.
				if (IsToothModelLoadingStillHighPriority(item))
				{
					priority = HighPriority;
					GC.KeepAlive(this);
					return allBridge;
				}
			}
			// The first bridge whose first tooth has NumberOfConnectorToLoad equal to 0 becomes
			// the preferred fallback.
			if (allBridge[0].GetConstructionParam(ConstructionParam.NumberOfConnectorToLoad, false) == 0.0 && list == null)
			{
				list = allBridge;
			}
			// When exactly one tooth was tried, the first eligible bridge containing it is
			// returned at once with priority 0.
			if (tryTeeth.Count == 1 && allBridge.Contains(tryTeeth[0]))
			{
				priority = 0;
				GC.KeepAlive(this);
				return allBridge;
			}
		}
		// Fallback order: the zero-connector bridge, then the first matching bridge, then an empty
		// list, all with priority 0.
		priority = 0;
		if (list != null)
		{
			return list;
		}
		if (list2 != null)
		{
			return list2;
		}
		return new List<Tooth>();
	}

	private bool IsJawAxisTopDefined(Tooth tooth)
	{
		bool result = false;
		// The axis counts as defined only if JawPlaneProcessor has been run on the first head scan
		// and JawAxisTop is neither NaN nor the zero vector.
		if (tooth != null && tooth.Jaw != null && IsDicomScanAvailable(tooth))
		{
			DicomScan dicomScan = tooth.Jaw.DicomHeadScans[0];
			Type type = typeof(JawPlaneProcessor);
			if (dicomScan.GetProcessorUsed(in type) && tooth.Jaw.ImplantPlanningData != null)
			{
				Vec3 jawAxisTop = tooth.Jaw.ImplantPlanningData.JawAxisTop;
				if (!jawAxisTop.isNaN)
				{
					Vec3 jawAxisTop2 = tooth.Jaw.ImplantPlanningData.JawAxisTop;
					result = !jawAxisTop2.isZeroVector;
				}
			}
		}
		GC.KeepAlive(this);
		return result;
	}

	private List<List<Tooth>> FilterOutInvalidBridges(List<List<Tooth>> allBridges)
	{
		List<List<Tooth>> list = new List<List<Tooth>>();
		foreach (List<Tooth> allBridge in allBridges)
		{
			foreach (Tooth item in allBridge)
			{
				// One qualifying tooth is enough; the break adds each bridge at most once.
				if (DentalHelperLib.ImplantPlanningHelper.ImplantTypesToBeSet.Contains(item.ImplantType))
				{
					list.Add(allBridge);
					break;
				}
			}
		}
		GC.KeepAlive(this);
		return list;
	}

	private void DeleteAllMouseIndicatorsInSecondaryView()
	{
		SphereObject currentMouseIndicatorInSecondaryView = _currentMouseIndicatorInSecondaryView01;
		if (currentMouseIndicatorInSecondaryView != null)
		{
			((ViewerObject)currentMouseIndicatorInSecondaryView).IsAddedToViewer = false;
			_currentMouseIndicatorInSecondaryView01 = null;
		}
		currentMouseIndicatorInSecondaryView = _currentMouseIndicatorInSecondaryView02;
		if (currentMouseIndicatorInSecondaryView != null)
		{
			((ViewerObject)currentMouseIndicatorInSecondaryView).IsAddedToViewer = false;
			_currentMouseIndicatorInSecondaryView02 = null;
		}
	}

	private void CreateOrUpdateMouseIndicatorInSecondaryView(Scene secondaryScene, Vec3 pos, LoadBridgeModelsProcessor.PlacementSettingsForSecondaryViews settings)
	{
		// The click count chooses the marker: the first one while no click was made, the second
		// after the first click; from two clicks on neither is touched.
		if (NumLeftButtonClicks == 0)
		{
			if (_currentMouseIndicatorInSecondaryView01 == null)
			{
				// Radius 1.0, with no animation and serialization off, so the marker is not stored
				// with the scene; the color and position are refreshed on every call below.
				_currentMouseIndicatorInSecondaryView01 = new SphereObject(secondaryScene, pos, 1.0, animate: false);
				_currentMouseIndicatorInSecondaryView01.IsAddedToViewer = true;
				_currentMouseIndicatorInSecondaryView01.SerializationDisabled = true;
				_currentMouseIndicatorInSecondaryView01.Visible = true;
			}
			_currentMouseIndicatorInSecondaryView01.ColorDiffuse = PlacementSettingsForSecondaryView.currentClickPointColor;
			_currentMouseIndicatorInSecondaryView01.Location = pos;
		}
		if (NumLeftButtonClicks == 1)
		{
			if (_currentMouseIndicatorInSecondaryView02 == null)
			{
				_currentMouseIndicatorInSecondaryView02 = new SphereObject(secondaryScene, pos, 1.0, animate: false);
				_currentMouseIndicatorInSecondaryView02.IsAddedToViewer = true;
				_currentMouseIndicatorInSecondaryView02.SerializationDisabled = true;
				_currentMouseIndicatorInSecondaryView02.Visible = true;
			}
			_currentMouseIndicatorInSecondaryView02.ColorDiffuse = PlacementSettingsForSecondaryView.currentClickPointColor;
			_currentMouseIndicatorInSecondaryView02.Location = pos;
		}
		GC.KeepAlive(this);
	}

	private bool HasToothPartsWhereNoToothModelsAreNecessaryToPlace(List<Tooth> bridge)
	{
		// Only the first tooth of the bridge is examined; an empty or null bridge gives false.
		if (bridge != null && bridge.Count != 0 && bridge[0] != null)
		{
			Tooth tooth = bridge[0];
			ToothPartTypeCollection partTypes = new ToothPartTypeCollection(DentalData.ToothPartType.ProstodonticAbutment, DentalData.ToothPartType.TotalReconstruction);
			// Prosthodontic abutment or total reconstruction parts alone make the bridge need no
			// tooth models.
			bool flag = tooth.GetAllPartsByType(partTypes).Count > 0;
			if (!flag)
			{
				foreach (ToothPart allPart in bridge[0].GetAllPartsByType(DentalData.ToothPartType.Indefinable))
				{
					// An indefinable part counts too unless its CreatedByCopyAndPaste mesh value
					// is nonzero; a missing value reads as 0, so such a part counts.
					if (allPart.GetMeshData_Int("CreatedByCopyAndPaste").GetValueOrDefault() == 0)
					{
						flag = true;
						break;
					}
				}
			}
			GC.KeepAlive(this);
			return flag;
		}
		GC.KeepAlive(this);
		return false;
	}

	private void OnOpenImplantPlanningView(object sender, ImplantPlanningEventArgs eventArgs)
	{
		if (eventArgs != null && eventArgs.ipv != null)
		{
			// In preview mode the view's own cursor indicator is hidden, since the processor shows
			// its own marker.
			eventArgs.ipv.HideCursorIndicator = IsPreviewMode;
			AddRemoveProcessorEventsForSecondaryScene(addEvents: true, eventArgs.ipv.SceneSecondary);
			GC.KeepAlive(this);
		}
	}

	private void OnCloseImplantPlanningView(object sender, ImplantPlanningEventArgs eventArgs)
	{
		// Unlike the open handler, this one does not check eventArgs itself for null before use.
		if (eventArgs.ipv != null)
		{
			eventArgs.ipv.HideCursorIndicator = false;
			// Removing the closed view's handlers also removes the primary scene handlers (see
			// AddRemoveProcessorEventsForSecondaryScene), so they are put back through any other
			// open view.
			AddRemoveProcessorEventsForSecondaryScene(addEvents: false, eventArgs.ipv.SceneSecondary);
			ImplantPlanningView remainingView = ImplantPlanningHelper.OpenedImplantPlanningViews.FirstOrDefault((ImplantPlanningView v) => v != null && v != eventArgs.ipv);
			if (remainingView != null)
			{
				AddRemoveProcessorEventsForSecondaryScene(addEvents: true, remainingView.SceneSecondary);
			}
			GC.KeepAlive(this);
		}
	}

	private void AddRemoveProcessorEventsForAllOpenSecondaryScenes(bool addEvent)
	{
		foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
		{
			AddRemoveProcessorEventsForSecondaryScene(addEvent, openedImplantPlanningView.SceneSecondary);
			// The cursor indicator is hidden only when adding handlers in preview mode; removing
			// always shows it again.
			openedImplantPlanningView.HideCursorIndicator = ((addEvent && IsPreviewMode) ? true : false);
			openedImplantPlanningView.SceneSecondary.EnforceDrawSoon();
		}
		GC.KeepAlive(this);
	}

	private void AddRemoveProcessorEventsForSecondaryScene(bool addEvents, Scene sceneSecondary)
	{
		// Every call first unsubscribes all six handlers, which does nothing for handlers not
		// attached, so repeated calls never double them; the primary scene handlers therefore stay
		// attached once however many secondary scenes are added.
		if (sceneSecondary != null && ImplantPlanningHelper.ScenePrimary != null)
		{
			((Viewer)sceneSecondary).OnMouseDownObject -= SecondaryView_OnMouseDownObject;
			((Viewer)sceneSecondary).OnMouseMoveOverObject -= SecondaryView_OnMouseMoveOverObject;
			((Viewer)sceneSecondary).OnMouseLeaveObject -= SecondaryView_OnMouseLeaveObject;
			((Viewer)GetScene()).OnMouseMoveOverObject -= Scene_OnMouseMoveOverObject;
			((Viewer)GetScene()).OnMouseLeaveObject -= Scene_OnMouseLeaveObject;
			((Viewer)GetScene()).OnMouseDownObject -= Scene_OnMouseDownObject;
			if (addEvents)
			{
				OnMouseDownObjectEvent value = SecondaryView_OnMouseDownObject;
				((Viewer)sceneSecondary).OnMouseDownObject += value;
				OnMouseMoveOverObjectEvent value2 = SecondaryView_OnMouseMoveOverObject;
				((Viewer)sceneSecondary).OnMouseMoveOverObject += value2;
				OnMouseLeaveObjectEvent value3 = SecondaryView_OnMouseLeaveObject;
				((Viewer)sceneSecondary).OnMouseLeaveObject += value3;
				((Viewer)GetScene()).OnMouseMoveOverObject += Scene_OnMouseMoveOverObject;
				((Viewer)GetScene()).OnMouseLeaveObject += Scene_OnMouseLeaveObject;
				((Viewer)GetScene()).OnMouseDownObject += Scene_OnMouseDownObject;
			}
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	private void SecondaryView_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
	{
		// Only an exclusive left button press on an actual object is handled.
		if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null && DentalGUIHelper.MouseHelper.IsMouseButtonPressedExclusively(System.Windows.Forms.MouseButtons.Left))
		{
			ImplantPlanningView implantPlanningViewOfSecondaryViewerObject = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(argsMayBeNull.ViewerObject);
			if (implantPlanningViewOfSecondaryViewerObject != null)
			{
				Vec3 locationGlobal = argsMayBeNull.ObjectPartInfo.LocationGlobal;
				// The click point in the secondary view is mapped by 3D projection into
				// primary-view coordinates, which is where the placement settings expect it.
				Vec3 primaryCoordinate = implantPlanningViewOfSecondaryViewerObject.GetPrimaryCoordinate(locationGlobal, ImplantPlanningView.ProjectionOption.Projection3d);
				PlacementSettingsForSecondaryView.currentMousePositionInPrimaryView = primaryCoordinate;
				if (IsPreviewMode)
				{
					// The placement event is raised on mouse down only in preview mode.
					raise_OnSecondaryViewMouseDownObjectForPlacementEvent(PlacementSettingsForSecondaryView);
					GetScene().EnforceDrawSoon();
				}
				// A first-click marker is created only if hovering has not already made one; an
				// existing marker is left where it is.
				if (_currentMouseIndicatorInSecondaryView01 == null)
				{
					_currentMouseIndicatorInSecondaryView01 = new SphereObject(implantPlanningViewOfSecondaryViewerObject.SceneSecondary, locationGlobal, 1.0, animate: false);
					_currentMouseIndicatorInSecondaryView01.IsAddedToViewer = true;
					_currentMouseIndicatorInSecondaryView01.SerializationDisabled = true;
					_currentMouseIndicatorInSecondaryView01.Visible = true;
					_currentMouseIndicatorInSecondaryView01.ColorDiffuse = PlacementSettingsForSecondaryView.currentClickPointColor;
				}
				// Once the base class counts two clicks, placement in the secondary views ends and
				// both markers are removed.
				if (NumLeftButtonClicks == 2)
				{
					TurnOffPlacementInSecondaryViews();
					DeleteAllMouseIndicatorsInSecondaryView();
				}
			}
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	private void SecondaryView_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
	{
		if (argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
		{
			ImplantPlanningView implantPlanningViewOfSecondaryViewerObject = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(argsMayBeNull.ViewerObject);
			if (implantPlanningViewOfSecondaryViewerObject != null)
			{
				Vec3 locationGlobal = argsMayBeNull.ObjectPartInfo.LocationGlobal;
				// The marker is drawn in secondary coordinates, while the settings get the
				// projected primary coordinate before the move event is raised.
				CreateOrUpdateMouseIndicatorInSecondaryView(implantPlanningViewOfSecondaryViewerObject.SceneSecondary, locationGlobal, PlacementSettingsForSecondaryView);
				PlacementSettingsForSecondaryView.currentMousePositionInPrimaryView = implantPlanningViewOfSecondaryViewerObject.GetPrimaryCoordinate(locationGlobal, ImplantPlanningView.ProjectionOption.Projection3d);
				raise_OnSecondaryViewMouseMoveOverObjectForPlacementEvent(PlacementSettingsForSecondaryView);
				GetScene().EnforceDrawSoon();
				// Both scenes are redrawn, because the marker lives in the secondary scene while
				// the placement preview lives in the primary one.
				implantPlanningViewOfSecondaryViewerObject.SceneSecondary.EnforceDrawSoon();
			}
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	private void SecondaryView_OnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
	{
		// Before any click both markers go; after one click only the hover marker goes, so the
		// first click point stays visible.
		if (NumLeftButtonClicks == 0)
		{
			DeleteAllMouseIndicatorsInSecondaryView();
		}
		if (NumLeftButtonClicks == 1)
		{
			SphereObject currentMouseIndicatorInSecondaryView = _currentMouseIndicatorInSecondaryView02;
			if (currentMouseIndicatorInSecondaryView != null)
			{
				((ViewerObject)currentMouseIndicatorInSecondaryView).IsAddedToViewer = false;
				_currentMouseIndicatorInSecondaryView02 = null;
			}
		}
	}

	private void Scene_OnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
	{
		if (GetScene() != null && argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
		{
			// Only primary objects that are cut-texture slices of an implant-planning view are
			// handled; their view links the primary scene to its secondary scene.
			ImplantPlanningView implantPlanningViewFromCutTextureObjectPrimary = ImplantPlanningHelper.GetImplantPlanningViewFromCutTextureObjectPrimary(argsMayBeNull.ViewerObject);
			if (implantPlanningViewFromCutTextureObjectPrimary != null)
			{
				if (_previousClickedCutTextureObjectInPrimaryView == null)
				{
					_previousClickedCutTextureObjectInPrimaryView = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
				}
				else
				{
					ViewerObject cutTextureObjectPrimary = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
					// Moving onto another view's slice clears the hover marker left in the
					// previous view, using the same click-count rules as leaving a secondary
					// object.
					if (!object.ReferenceEquals(_previousClickedCutTextureObjectInPrimaryView, cutTextureObjectPrimary))
					{
						if (NumLeftButtonClicks == 0)
						{
							DeleteAllMouseIndicatorsInSecondaryView();
						}
						else if (NumLeftButtonClicks == 1)
						{
							SphereObject currentMouseIndicatorInSecondaryView = _currentMouseIndicatorInSecondaryView02;
							if (currentMouseIndicatorInSecondaryView != null)
							{
								((ViewerObject)currentMouseIndicatorInSecondaryView).IsAddedToViewer = false;
								_currentMouseIndicatorInSecondaryView02 = null;
							}
						}
						_previousClickedCutTextureObjectInPrimaryView = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
					}
				}
				// The primary hit location is mapped into the secondary view, so the marker there
				// follows the pointer in the primary scene.
				CreateOrUpdateMouseIndicatorInSecondaryView(implantPlanningViewFromCutTextureObjectPrimary.SceneSecondary, implantPlanningViewFromCutTextureObjectPrimary.GetSecondaryCoordinate(argsMayBeNull.ObjectPartInfo.LocationGlobal), PlacementSettingsForSecondaryView);
				implantPlanningViewFromCutTextureObjectPrimary.SceneSecondary.EnforceDrawSoon();
			}
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	private void Scene_OnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
	{
		if (GetScene() != null && argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
		{
			ImplantPlanningView implantPlanningViewFromCutTextureObjectPrimary = ImplantPlanningHelper.GetImplantPlanningViewFromCutTextureObjectPrimary(argsMayBeNull.ViewerObject);
			if (implantPlanningViewFromCutTextureObjectPrimary != null)
			{
				// After one or more clicks the markers are kept when the pointer leaves the slice.
				if (NumLeftButtonClicks == 0)
				{
					DeleteAllMouseIndicatorsInSecondaryView();
				}
				// Recording the slice on leave lets the next move tell whether the pointer came
				// back to the same slice or to another one.
				_previousClickedCutTextureObjectInPrimaryView = implantPlanningViewFromCutTextureObjectPrimary.CutTextureObjectPrimary;
			}
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	private void Scene_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
	{
		if (GetScene() != null && argsMayBeNull != null && argsMayBeNull.ViewerObject != null)
		{
			// A click in the primary scene ends secondary-view placement in the same way once two
			// clicks are counted.
			if (NumLeftButtonClicks == 2)
			{
				TurnOffPlacementInSecondaryViews();
				DeleteAllMouseIndicatorsInSecondaryView();
			}
		}
		else
		{
			GC.KeepAlive(this);
		}
	}
}
