/*
 * Runs one planning step that loads a second CT scan of a prosthesis into a secondary scene,
 * highlights voxels above a chosen threshold, and extracts a simplified prosthesis mesh from that
 * scan. PrepareAction backs up the scan's series selection and the on-disk DICOM info file, then
 * copies any mesh already in the main viewer into the secondary scene as the working copy. The
 * extraction and highlighting methods work on that copy and on the open planning views.
 * FinalizeAction copies the result to the main viewer and updates the used series UIDs. UndoAction
 * either restores the backed-up series or drops the loaded scan, and then restores or deletes the
 * info file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors;

public partial class LoadSecondDicomDatasetAndExtractMeshProcessor : ImplantPlanningProcessorBase
{
	/// <summary>
	/// Signature for listeners of state changes; the CurrentProcessorState setter raises it through
	/// OnProcessorStateChanged.
	/// </summary>
	public delegate void OnProcessorChangedEventHandler(LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments args);

	/// <summary>
	/// Static, so it is shared by every instance for the life of the process: 0 means not yet
	/// checked, 1 means a check is running or has failed, and 2 means it passed. Because 1 is
	/// stored before the check runs, a failed check is never repeated and every later call returns
	/// an empty list.
	/// </summary>
	private static int _applicableTeethLicenseState;

	/// <summary>
	/// Same tri-state cache as the teeth check, but kept separately for GetForbiddenParts, so each
	/// method runs its own check once.
	/// </summary>
	private static int _forbiddenPartsLicenseState;

	public const string MeshDataExtractedProsthesisMeshIsoThresholdLabel = "ExtractedProsthesisMeshUsedIsoThreshold";

	public const string MeshDataExtractedProsthesisMeshHashLabel = "ExtractedDualScanMeshHash";

	public const string MeshDataExtractedProsthesisMeshLoadToothPartMatrixLabel = "LoadToothPartMatrix";

	public const string MeshDataExtractedProsthesisMeshWasManuallyEditedLabel = "ExtractedProsthesisMeshWasManuallyEdited";

	private OnProcessorChangedEventHandler _onProcessorChanged;

	/// <summary>
	/// MakeBackupOfSecondaryDicomData fills this field and the next three during PrepareAction.
	/// RestoreBackup reads them back on undo, and FinalizeAction compares the backed-up series UID
	/// with the current one.
	/// </summary>
	private string _secondaryDicomInfoRootDirectoryBackup;

	private List<string> _secondaryDicomInfoFilenamesBackup;

	private string _selectedDicomSeriesUIDBackup;

	private List<string> _secondaryDicomSeriesImageUIDsBackup;

	/// <summary>
	/// Working copy of the prosthesis mesh in the secondary scene; FinalizeAction copies it into
	/// the main viewer.
	/// </summary>
	private ToothPart _extractedDualScanMeshInHelpingViewer;

	/// <summary>
	/// When true, PrepareAction keeps the earlier value of _dicomFileExistsBeforeAnyProcessorStart,
	/// and UndoAction removes the loaded scan instead of restoring the backup.
	/// </summary>
	private bool _processorWasReattached;

	/// <summary>
	/// RestoreBackup sets this when the backed-up series UID differs from the current one.
	/// PrepareAction resets it to false.
	/// </summary>
	private bool _isReloadOfSecondaryDICOMDataRequired;

	private Vec3 _approximatedGravityCenterPointOfProsthesis;

	/// <summary>
	/// Contents of the DICOM info file as read in PrepareAction. UndoAction writes this object
	/// back, after it may have removed the current series from it.
	/// </summary>
	private DicomInfoFileXML.DicomInfo _dicomInfoObjectBackup;

	/// <summary>
	/// Records whether the info file existed at the first start, so an undo after a reattach can
	/// still tell whether to rewrite or delete the file.
	/// </summary>
	private bool _dicomFileExistsBeforeAnyProcessorStart;

	private bool _isThresholdHighlightingOn;

	/// <summary>
	/// Last threshold pushed to a view by UpdateThresholdHighlightingForImplantPlanningView;
	/// FinalizeAction reuses it for the enclosing-box update.
	/// </summary>
	private double _defaultThreshold;

	/// <summary>
	/// Native voxel pointer passed to the enclosing-box update in FinalizeAction.
	/// </summary>
	private unsafe VoxelationShort* _imageDataCopy;

	private OBox3 _minimalEnclosingOBoxOfThresholdedSecondaryDicomData;

	/// <summary>
	/// Checksum taken when the mesh was extracted or loaded. UpdateExtractedMeshProperties compares
	/// it with the current checksum to flag manual edits.
	/// </summary>
	private string _meshChecksumAfterExtraction;

	private LoadSecondaryDicomDatasetAndExtractMeshState _currentProcessorState;

	/// <summary>
	/// The constructor starts this at float.MaxValue and MaxDataValue at float.MinValue, so Min is
	/// greater than Max until real data narrows them.
	/// </summary>
	private float _minDataValue;

	private float _maxDataValue;

	/// <summary>
	/// True only when the jaw, its planning data, the prosthesis info and a populated scan all
	/// exist.
	/// </summary>
	public bool IsDicomScanInSecondarySceneAvailable
	{
		get
		{
			if (GetJaw() != null && GetJaw().ImplantPlanningData != null && ProsthesisDICOMInfo != null)
			{
				DicomScan dicomScan = ProsthesisDICOMInfo.DicomScan;
				if (dicomScan != null && dicomScan.IsPopulated)
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Requires the main-viewer mesh to be undisposed and attached to at least one tooth.
	/// </summary>
	public bool IsExtractedDualScanMeshInMainViewerAvailable
	{
		get
		{
			if (ExtractedProsthesisMeshInMainViewer != null && !ExtractedProsthesisMeshInMainViewer.IsDisposedViewerObject && ExtractedProsthesisMeshInMainViewer.Teeth.Count > 0)
			{
				return true;
			}
			return false;
		}
	}

	public bool IsExtractedProsthesisMeshInSecondarySceneAvailable
	{
		get
		{
			if (ExtractedProsthesisMeshInSceneSecondary != null && !ExtractedProsthesisMeshInSceneSecondary.IsDisposedViewerObject)
			{
				return true;
			}
			return false;
		}
	}

	public DicomScan DicomScanInSecondaryScene
	{
		get
		{
			if (ProsthesisDICOMInfo == null)
			{
				return null;
			}
			return ProsthesisDICOMInfo.DicomScan;
		}
	}

	/// <summary>
	/// Scans the applicable teeth on every read and returns the first prosthesis part it finds, or
	/// null if no tooth has one.
	/// </summary>
	public ToothPart ExtractedProsthesisMeshInMainViewer
	{
		get
		{
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				ToothPart toothPart = applicableTooth[ToothPartType.DualScanExtractedProsthesis];
				if (toothPart != null)
				{
					return toothPart;
				}
			}
			return null;
		}
	}

	public ToothPart ExtractedProsthesisMeshInSceneSecondary
	{
		get
		{
			return _extractedDualScanMeshInHelpingViewer;
		}
		set
		{
			_extractedDualScanMeshInHelpingViewer = value;
		}
	}

	public bool ProcessorWasReattached
	{
		get
		{
			return _processorWasReattached;
		}
		set
		{
			_processorWasReattached = value;
		}
	}

	/// <summary>
	/// Returns null when the jaw has no planning data.
	/// </summary>
	public virtual DicomRegistrationInformation RegInfo
	{
		get
		{
			if (GetJaw().ImplantPlanningData == null)
			{
				return null;
			}
			DicomRegistrationInformation registrationInformation = GetJaw().ImplantPlanningData.RegistrationInformation;
			GC.KeepAlive(this);
			return registrationInformation;
		}
	}

	/// <summary>
	/// Stored on the jaw's planning data and not in this object. The setter does nothing when no
	/// planning data exists.
	/// </summary>
	public virtual SecondDICOMObjectInformation ProsthesisDICOMInfo
	{
		get
		{
			if (GetJaw().ImplantPlanningData == null)
			{
				return null;
			}
			SecondDICOMObjectInformation prosthesisDICOMInfoForStaticJaw = GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw;
			GC.KeepAlive(this);
			return prosthesisDICOMInfoForStaticJaw;
		}
		set
		{
			if (GetJaw().ImplantPlanningData != null)
			{
				GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw = value;
			}
			GC.KeepAlive(this);
		}
	}

	public bool IsReloadOfSecondaryDICOMDataRequired
	{
		get
		{
			return _isReloadOfSecondaryDICOMDataRequired;
		}
		set
		{
			_isReloadOfSecondaryDICOMDataRequired = value;
		}
	}

	public bool IsThresholdHighlightingOn
	{
		get
		{
			return _isThresholdHighlightingOn;
		}
		set
		{
			_isThresholdHighlightingOn = value;
		}
	}

	public OBox3 MinimalEnclosingOBoxOfThresholdedSecondaryDicomData => _minimalEnclosingOBoxOfThresholdedSecondaryDicomData;

	/// <summary>
	/// While the stored point is the zero vector and a scan is loaded, returns the centre of the
	/// scan's oriented bounding box. For example, a box centred at (10, 20, 5) yields (10, 20, 5).
	/// </summary>
	public Vec3 ApproximatedGravityCenterPointOfProsthesis
	{
		get
		{
			if (_approximatedGravityCenterPointOfProsthesis.isZeroVector && DicomScanInSecondaryScene != null)
			{
				Vec3 center = DicomScanInSecondaryScene.BoundingBoxO.Center;
				GC.KeepAlive(this);
				return center;
			}
			GC.KeepAlive(this);
			return _approximatedGravityCenterPointOfProsthesis;
		}
	}

	/// <summary>
	/// The setter raises OnProcessorChangedEvent on every assignment, even when the value has not
	/// changed.
	/// </summary>
	public LoadSecondaryDicomDatasetAndExtractMeshState CurrentProcessorState
	{
		get
		{
			return _currentProcessorState;
		}
		set
		{
			_currentProcessorState = value;
			OnProcessorStateChanged(value);
		}
	}

	public string ExtractedProsthesisMeshChecksumAfterExtraction => _meshChecksumAfterExtraction;

	public float MinDataValue => _minDataValue;

	public float MaxDataValue => _maxDataValue;

	protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
	{
		get
		{
			ImplantPlanningVisualizationPreset loadSecondDicomDatasetAndExtractMeshProcessorDefault = ImplantPlanningVisualizationPreset.LoadSecondDicomDatasetAndExtractMeshProcessorDefault;
			GC.KeepAlive(this);
			return loadSecondDicomDatasetAndExtractMeshProcessorDefault;
		}
	}

	protected override ToothPartTypeCollection DefaultToothPartVisibilities
	{
		get
		{
			ToothPartTypeCollection visibleInSelectDICOMAlignmentWorkflowProcessor = ToothPartTypeCollection.VisibleInSelectDICOMAlignmentWorkflowProcessor;
			GC.KeepAlive(this);
			return visibleInSelectDICOMAlignmentWorkflowProcessor;
		}
	}

	protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
	{
		get
		{
			ViewerObjectVisibilities visibleInSelectDICOMAlignmentWorkflowProcessor = ViewerObjectVisibilities.VisibleInSelectDICOMAlignmentWorkflowProcessor;
			GC.KeepAlive(this);
			return visibleInSelectDICOMAlignmentWorkflowProcessor;
		}
	}

	/// <summary>
	/// True if any one of the three backup fields is set; the image UID list is not checked.
	/// </summary>
	protected bool IsBackupOfSecondaryDICOMInfoCreated
	{
		get
		{
			if (_secondaryDicomInfoRootDirectoryBackup == null && _secondaryDicomInfoFilenamesBackup == null && _selectedDicomSeriesUIDBackup == null)
			{
				return false;
			}
			return true;
		}
	}

	protected override bool ProcessorNeedsToRunOnSingleJaw => true;

	/// <summary>
	/// If setup in the try block throws, the base is disposed before the exception is rethrown, so
	/// no half-built instance keeps base resources.
	/// </summary>
	public unsafe LoadSecondDicomDatasetAndExtractMeshProcessor()
	{
		_secondaryDicomInfoRootDirectoryBackup = null;
		_secondaryDicomInfoFilenamesBackup = null;
		_selectedDicomSeriesUIDBackup = null;
		_secondaryDicomSeriesImageUIDsBackup = null;
		_extractedDualScanMeshInHelpingViewer = null;
		_processorWasReattached = false;
		_isReloadOfSecondaryDICOMDataRequired = false;
		_approximatedGravityCenterPointOfProsthesis = Vec3.Zero;
		_dicomInfoObjectBackup = null;
		_dicomFileExistsBeforeAnyProcessorStart = false;
		_imageDataCopy = null;
		_meshChecksumAfterExtraction = string.Empty;
		_minDataValue = float.MaxValue;
		_maxDataValue = float.MinValue;
		try
		{
			ControlTypeName = "DentalProcessorControls.LoadSecondDicomDatasetAndExtractMeshProcessorControl";
			m_DongleModuleID = 11;
			MultithreadAction = false;
			_processorWasReattached = false;
			_dicomInfoObjectBackup = null;
			_isThresholdHighlightingOn = false;
			_currentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.NoDicomDataLoaded;
		}
		catch
		{
			base.Dispose(true);
			throw;
		}
	}

	public event OnProcessorChangedEventHandler OnProcessorChangedEvent
	{
		// Synchronized accessors, so concurrent subscribe and unsubscribe calls cannot lose a
		// handler in the combine or remove step.
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			_onProcessorChanged = (OnProcessorChangedEventHandler)Delegate.Combine(_onProcessorChanged, value);
			GC.KeepAlive(this);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			_onProcessorChanged = (OnProcessorChangedEventHandler)Delegate.Remove(_onProcessorChanged, value);
			GC.KeepAlive(this);
		}
	}

	protected void raise_OnProcessorChangedEvent(LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments args)
	{
		// Copying the delegate to a local means an unsubscribe between the null check and the call
		// cannot null it out mid-invoke.
		OnProcessorChangedEventHandler handler = _onProcessorChanged;
		if (handler != null)
		{
			handler(args);
		}
	}

	public void OnProcessorStateChanged(LoadSecondaryDicomDatasetAndExtractMeshState newState)
	{
		LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments loadSecondaryDicomDatasetAndExtractMeshStateChangedArguments = new LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments();
		loadSecondaryDicomDatasetAndExtractMeshStateChangedArguments.NewState = newState;
		raise_OnProcessorChangedEvent(loadSecondaryDicomDatasetAndExtractMeshStateChangedArguments);
	}

	/// <summary>
	/// Backs up the on-disk info and the series selection first, then sets up the secondary scene
	/// so that undo can return to the state before the step started.
	/// </summary>
	public override void PrepareAction()
	{
		base.PrepareAction();
		IsReloadOfSecondaryDICOMDataRequired = false;
		string memFileToRead = "";
		// Reads the info file synchronously through .Result; the loaded object becomes the undo
		// backup.
		DicomInfoFileXML.DicomInfo dicomInfo = DicomInfoFileXML.DicomInfo.Load(DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(GetJaw(), memFileToRead)).Result;
		_dicomInfoObjectBackup = dicomInfo;
		// Only the first start records whether the file existed; a reattached run keeps the
		// earlier answer.
		if (!_processorWasReattached)
		{
			_dicomFileExistsBeforeAnyProcessorStart = dicomInfo != null;
		}
		// The scan is added to the secondary scene hidden; the histogram and backup are taken
		// before it is added.
		if (IsDicomScanInSecondarySceneAvailable)
		{
			UpdateHistogramInformation();
			MakeBackupOfSecondaryDicomData();
			Scene secondaryScene = GetSecondaryScene();
			DicomScan dicomScanInSecondaryScene = DicomScanInSecondaryScene;
			secondaryScene.AddObject(dicomScanInSecondaryScene);
			DicomScanInSecondaryScene.Visible = false;
		}
		// With no earlier extracted mesh there is nothing to copy, so setup ends here.
		if (!IsExtractedDualScanMeshInMainViewerAvailable)
		{
			return;
		}
		// Copies the main-viewer mesh into the secondary scene. The stored checksum is read from
		// the mesh data instead of being recomputed, so a mesh that was edited earlier keeps its
		// edited flag.
		ExtractedProsthesisMeshInSceneSecondary = new ToothPart(ToothPartType.DualScanExtractedProsthesis, GetSecondaryScene());
		ExtractedProsthesisMeshInSceneSecondary.SetMeshFrom(ExtractedProsthesisMeshInMainViewer, true);
		ToothPart extractedProsthesisMeshInMainViewer = ExtractedProsthesisMeshInMainViewer;
		string memName = "CurrentChecksumOfProsthesisMesh";
		_meshChecksumAfterExtraction = extractedProsthesisMeshInMainViewer.GetMeshData_String(memName);
		UpdateExtractedMeshProperties(ExtractedProsthesisMeshInSceneSecondary);
		// Moves the first prosthesis bottom mesh, if one exists, out of the main viewer and into
		// the secondary scene.
		List<ToothPart> prosthesisBottoms = GetJaw().AllPartsOfType(ToothPartType.ExtractedProsthesisMeshBottom);
		if (prosthesisBottoms.Count > 0)
		{
			Viewer viewer = GetScene().Viewer;
			Scene secondaryScene = GetSecondaryScene();
			ToothPart extractedProsthesisBottom = prosthesisBottoms[0];
			MoveExtractedProsthesisBottomMeshBetweenViews(extractedProsthesisBottom, secondaryScene, viewer);
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Returns the base teeth only when the once-per-process check passes and the jaw has
	/// registration info, at least one head scan, loaded DICOM objects, and an inspection mode
	/// other than mesh inspection. Otherwise it returns an empty list.
	/// </summary>
	public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
	{
		List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
		if (_applicableTeethLicenseState == 0)
		{
			_applicableTeethLicenseState = 1;
			// On failure it reports and returns no teeth. State stays 1, so later calls return
			// empty without checking again.
			if (!NativeModule.DongleActivatorCheckSyncT(11, 0))
			{
				NativeModule.ReportMissingLicense();
				GC.KeepAlive(this);
				return new List<Tooth>();
			}
			_applicableTeethLicenseState = 2;
		}
		else if (_applicableTeethLicenseState == 1)
		{
			return new List<Tooth>();
		}
		if (applicableTeeth.Count > 0)
		{
			if (applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && applicableTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null && applicableTeeth[0].Jaw.DicomHeadScans.Count > 0 && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() && GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.InspectMesh)
			{
				// Jaws with imported, precisely registered planning info are excluded.
				if (applicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true)
				{
					GC.KeepAlive(this);
					return new List<Tooth>();
				}
				Jaw jaw = applicableTeeth[0].Jaw;
				{
					// Any head scan already handled by either registration processor excludes the
					// step.
					foreach (DicomScan dicomHeadScan in jaw.DicomHeadScans)
					{
						if (dicomHeadScan.GetProcessorUsed(typeof(RegisterDicomProcessor)))
						{
							GC.KeepAlive(this);
							return new List<Tooth>();
						}
						if (dicomHeadScan.GetProcessorUsed(typeof(RegisterDicomToDicomProcessor)))
						{
							GC.KeepAlive(this);
							return new List<Tooth>();
						}
					}
				}
				// Priority drops to 0 when the user chose a both-scans workflow, or when a
				// prosthesis part was already made by this processor type.
				if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.SimpleAlignmentBothDICOMScansLoaded || jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ExactAlignmentBothDICOMScansLoaded)
				{
					priority = 0;
				}
				foreach (ToothPart item in jaw.AllPartsOfType(ToothPartType.DualScanExtractedProsthesis))
				{
					if (item.GetProcessorsUsed(GetType()))
					{
						priority = 0;
						break;
					}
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

	/// <summary>
	/// Plug teeth and teeth outside the selected planning jaw give false. For example, MandibleOnly
	/// with a lower tooth returns the base result, which may be null, while MaxillaOnly with that
	/// same tooth returns false. A base result of false is returned as is.
	/// </summary>
	public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
	{
		bool? baseResult = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
		if (baseResult.HasValue && !baseResult.GetValueOrDefault())
		{
			GC.KeepAlive(this);
			return baseResult;
		}
		if (t.ReconstructionType != ReconstructionType.Plug && t.Jaw.ImplantPlanningData != null)
		{
			if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.MandibleOnly && t.IsLower == true)
			{
				GC.KeepAlive(this);
				return baseResult;
			}
			if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.MaxillaOnly && t.IsUpper == true)
			{
				GC.KeepAlive(this);
				return baseResult;
			}
		}
		return false;
	}

	/// <summary>
	/// Forbids every part type when the once-per-process check fails; otherwise forbids none.
	/// </summary>
	public override ToothPartTypeCollection GetForbiddenParts()
	{
		if (_forbiddenPartsLicenseState == 0)
		{
			_forbiddenPartsLicenseState = 1;
			if (!NativeModule.DongleActivatorCheckSyncT(11, 0))
			{
				NativeModule.ReportMissingLicense();
				ToothPartTypeCollection all = ToothPartTypeCollection.All;
				GC.KeepAlive(this);
				return all;
			}
			_forbiddenPartsLicenseState = 2;
		}
		else if (_forbiddenPartsLicenseState == 1)
		{
			ToothPartTypeCollection all2 = ToothPartTypeCollection.All;
			GC.KeepAlive(this);
			return all2;
		}
		ToothPartTypeCollection none = ToothPartTypeCollection.None;
		GC.KeepAlive(this);
		return none;
	}

	public override ToothPartTypeCollection GetModifiedParts()
	{
		ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.DualScanExtractedProsthesis, ToothPartType.ExtractedProsthesisMeshBottom, ToothPartType.DicomIsosurface);
		GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// The step is accepted automatically on wizard close whenever a working mesh exists in the
	/// secondary scene.
	/// </summary>
	public override bool? GetAutoAcceptOnWizardClose()
	{
		return IsExtractedProsthesisMeshInSecondarySceneAvailable;
	}

	/// <summary>
	/// Copies the working mesh to the main viewer first, then updates the series bookkeeping, and
	/// CleanUp always runs last.
	/// </summary>
	public override unsafe void FinalizeAction()
	{
		base.FinalizeAction();
		UpdateExtractedMeshInMainViewer(ExtractedProsthesisMeshInSceneSecondary);
		if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
		{
			// If the user switched series, the old series' entry is removed from the info file and
			// the file is saved again.
			if (_selectedDicomSeriesUIDBackup != null && ProsthesisDICOMInfo != null && !_selectedDicomSeriesUIDBackup.Equals(ProsthesisDICOMInfo.SelectedDicomSeriesUID))
			{
				string memFileToRead = "";
				string fullPathOfDicomInfoFile = DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(GetJaw(), memFileToRead);
				DicomInfoFileXML.DicomInfo dicomInfo = DicomInfoFileXML.DicomInfo.Load(fullPathOfDicomInfoFile).Result;
				DicomInfoFileXML.DicomInfo.RemoveDicomDatasetInformationBySeriesUID(dicomInfo, _selectedDicomSeriesUIDBackup);
				DicomInfoFileXMLWriter.SaveDicomInfoToFile(fullPathOfDicomInfoFile, dicomInfo);
			}
			// The old UID leaves UsedDicomSeriesUID unless it is the loaded patient dataset. In
			// that case it stays, and a debugger or unit-test run throws.
			if (IsBackupOfSecondaryDICOMInfoCreated && GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Contains(_selectedDicomSeriesUIDBackup))
			{
				if (base.DicomObject != null && _selectedDicomSeriesUIDBackup.Equals(base.DicomObject.LoadedSeriesUID))
				{
					if (Debugger.IsAttached || Config.ApplicationSettings.UnitTestMode)
					{
						throw new Exception("Dear developer: You try to remove the series UID of the patient dataset to UsedDicomSeriesUID. This should not happened at this point!");
					}
				}
				else
				{
					GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Remove(_selectedDicomSeriesUIDBackup);
				}
			}
			// Adds the current series UID once, with no duplicates.
			if (ProsthesisDICOMInfo != null && !GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Contains(ProsthesisDICOMInfo.SelectedDicomSeriesUID))
			{
				GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Add(ProsthesisDICOMInfo.SelectedDicomSeriesUID);
			}
			if (RegInfo != null)
			{
				RegInfo.SelectedDICOMAlignmentWorkflowByUser = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.SecondScanLoadedMeshExtracted;
			}
			UpdateMinimalEnclosingOBoxThresholdedSecondaryDicomData(_imageDataCopy, (float)_defaultThreshold);
		}
		CleanUp();
	}

	/// <summary>
	/// A first run with a backup restores the earlier series. A reattached run, or one with no
	/// backup, deletes the working mesh and unloads the prosthesis scan completely.
	/// </summary>
	public override void UndoAction()
	{
		base.UndoAction();
		if (!_processorWasReattached && IsBackupOfSecondaryDICOMInfoCreated)
		{
			RestoreBackup();
		}
		else
		{
			if (IsExtractedProsthesisMeshInSecondarySceneAvailable)
			{
				DeleteMesh(ExtractedProsthesisMeshInSceneSecondary);
			}
			if (IsDicomScanInSecondarySceneAvailable)
			{
				string selectedDicomSeriesUID = ProsthesisDICOMInfo.SelectedDicomSeriesUID;
				// The current series is removed from the in-memory backup before that backup may
				// be written back to disk below.
				DicomInfoFileXML.DicomInfo.RemoveDicomDatasetInformationBySeriesUID(_dicomInfoObjectBackup, selectedDicomSeriesUID);
				if (GetJaw() != null && GetJaw().ImplantPlanningData != null && GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Contains(ProsthesisDICOMInfo.SelectedDicomSeriesUID))
				{
					// Under a debugger or in unit tests, removing the UID of the loaded patient
					// dataset throws instead.
					if ((Debugger.IsAttached || Config.ApplicationSettings.UnitTestMode) && base.DicomObject != null && ProsthesisDICOMInfo.SelectedDicomSeriesUID.Equals(base.DicomObject.LoadedSeriesUID))
					{
						throw new Exception("Dear developer: You try to remove the series UID of the patient dataset from UsedDicomSeriesUID. This should not happened at this point!");
					}
					GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Remove(ProsthesisDICOMInfo.SelectedDicomSeriesUID);
				}
				GetSecondaryScene().RemoveObject(DicomScanInSecondaryScene, true);
				ProsthesisDICOMInfo.CleanUp();
				// The info object is cleaned up, disposed if disposable, and then detached from
				// the planning data.
				IDisposable disposable = ProsthesisDICOMInfo as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
				ProsthesisDICOMInfo = null;
			}
		}
		// Rewrites the file only if it existed before the first start; otherwise the file this
		// step created is deleted.
		DicomInfoFileXML.DicomInfo dicomInfoObjectBackup = _dicomInfoObjectBackup;
		if (dicomInfoObjectBackup != null && _dicomFileExistsBeforeAnyProcessorStart)
		{
			string memFileToWrite = "";
			DicomInfoFileXMLWriter.SaveDicomInfoToFile(DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(GetJaw(), memFileToWrite), dicomInfoObjectBackup);
		}
		else
		{
			string memFileToDelete = "";
			DicomInfoFileXMLWriter.DeleteDicomInfoFile(DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(GetJaw(), memFileToDelete));
		}
		CleanUp();
	}

	/// <summary>
	/// Returns the new secondary-scene mesh, or null on cancellation, on failure, or when the
	/// preconditions are missing. Failures that the code detects also set the FailedMeshExtraction
	/// state, except for a nonzero simplification result.
	/// </summary>
	public unsafe ToothPart ExtractProsthesisMeshFromSecondaryDicomScan(AsyncOperationWatchDog watchDog)
	{
		if (watchDog != null && IsDicomScanInSecondarySceneAvailable && GetSecondaryScene() != null)
		{
			// A scratch part in the main scene receives the raw isosurface; the finally block
			// always deletes it.
			ToothPart toothPart = new ToothPart(ToothPartType.DiskNumber, GetScene());
			try
			{
				// The previous working mesh is dropped before a new extraction starts.
				if (ExtractedProsthesisMeshInSceneSecondary != null)
				{
					DeleteMesh(ExtractedProsthesisMeshInSceneSecondary);
					GetSecondaryScene().EnforceDrawSoon();
				}
				DicomScan dicomScanInSecondaryScene = DicomScanInSecondaryScene;
				int removeMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices = ApplicationSettingsProviderImplantPlanning.Instance.RemoveMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices;
				RetVal isosurfaceResult = dicomScanInSecondaryScene.GenerateIsosurfaceMesh(toothPart, watchDog, removeMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices, 0.1f, 0.5f);
				if (watchDog.CancellationPending)
				{
					return null;
				}
				if (isosurfaceResult == 0 && toothPart != null)
				{
					ABox3 boundingBox = toothPart.BoundingBox;
					// Rejects meshes whose smallest bounding-box extent is under 5.0. For example,
					// extents of 40 by 30 by 4 give a minimum of 4, so the code falls through to
					// the failure state.
					if (!(boundingBox.Extends.Min < 5.0))
					{
						// The transform is baked into the vertices, which is why the copy made
						// below can use the identity matrix.
						toothPart.ApplyTransformationToMesh();
						if (!watchDog.CancellationPending && toothPart.TriangleCount != 0L)
						{
							// The simplification tolerance is the smallest voxel spacing. For
							// example, a spacing of (0.3, 0.3, 0.5) gives 0.3.
							Vec3 spacing = DicomScanInSecondaryScene.LoadedSeries.Images[0].Spacing;
							double z = spacing.z;
							double min = Math.Min(spacing.x, spacing.y);
							float simplificationTolerance = (float)Math.Min(min, z);
							solveren.threading.ProgressTracker* progressTracker = NativeModule.CreateProgressTracker((solveren.threading.Supervisor*)watchDog.getNative());
							int minimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh = ApplicationSettingsProviderImplantPlanning.Instance.MinimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh;
							// A nonzero simplifier result returns null without changing the
							// processor state.
							if (NativeModule.SimplifyMesh(toothPart.GetMesh(), simplificationTolerance, minimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh, (solveren.threading.IProgressTracker*)progressTracker) != 0)
							{
								return null;
							}
							ExtractedProsthesisMeshInSceneSecondary = new ToothPart(ToothPartType.DualScanExtractedProsthesis, GetSecondaryScene());
							ExtractedProsthesisMeshInSceneSecondary.SetMeshFrom(toothPart, true);
							ExtractedProsthesisMeshInSceneSecondary.MatrixToWorld = Matrix4.Identity;
							// The checksum is stored before the properties update, so a new mesh
							// gets an edited flag of 0.
							_meshChecksumAfterExtraction = ImplantPlanningHelper.GetChecksumOfMesh(ExtractedProsthesisMeshInSceneSecondary);
							UpdateExtractedMeshProperties(ExtractedProsthesisMeshInSceneSecondary);
							GetSecondaryScene().EnforceDrawSoon();
							return ExtractedProsthesisMeshInSceneSecondary;
						}
						CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
						return null;
					}
				}
				CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
				DeleteMesh(toothPart);
			}
			catch (OutOfMemoryException ex)
			{
				CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
				throw ex;
			}
			catch (Exception ex)
			{
				CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
				throw ex;
			}
			finally
			{
				// Runs on every exit path. Calling DeleteMesh again on the already deleted scratch
				// part does nothing, because DeleteMesh skips disposed objects.
				DeleteMesh(toothPart);
				// A cancellation discards any new working mesh.
				if (watchDog.CancellationPending && ExtractedProsthesisMeshInSceneSecondary != null)
				{
					DeleteMesh(ExtractedProsthesisMeshInSceneSecondary);
				}
			}
			return null;
		}
		return null;
	}

	/// <summary>
	/// Disposed or null objects are ignored. The working mesh is removed from the secondary scene,
	/// while other tooth parts detach themselves. Every open planning view then drops the object.
	/// Non-tooth objects are removed only when they belong to the secondary scene.
	/// </summary>
	public void DeleteMesh(ViewerObject vo)
	{
		if (vo != null && !vo.IsDisposedViewerObject)
		{
			ToothPart toothPart = vo as ToothPart;
			if (toothPart != null)
			{
				if (toothPart == ExtractedProsthesisMeshInSceneSecondary && GetSecondaryScene() != null)
				{
					GetSecondaryScene().RemoveObject(toothPart, true);
				}
				else
				{
					toothPart.RemovePart();
				}
				foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
				{
					openedImplantPlanningView.RemoveObject(vo);
					openedImplantPlanningView.SceneSecondary.EnforceDrawSoon();
				}
			}
			else if (GetSecondaryScene() != null && vo.Viewer == GetSecondaryScene())
			{
				GetSecondaryScene().RemoveObject(vo, true);
			}
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// The flag is set before the update because
	/// UpdateThresholdHighlightingForOpenImplantPlanningViews does nothing while it is off.
	/// </summary>
	public void TurnOnThresholdHighlighting(float threshold)
	{
		if (DicomScanInSecondaryScene == null)
		{
			return;
		}
		IsThresholdHighlightingOn = true;
		foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
		{
			openedImplantPlanningView.DicomVisualizationMode = VoxelationObject.VisualizationMode.SolidResult;
		}
		UpdateThresholdHighlightingForOpenImplantPlanningViews(threshold);
	}

	/// <summary>
	/// Sets the highlight value to float.MaxValue on the scan and on every view, and returns the
	/// views to X-ray colour mode.
	/// </summary>
	public void TurnOffThresholdHighlighting()
	{
		if (DicomScanInSecondaryScene != null)
		{
			IsThresholdHighlightingOn = false;
			DicomScanInSecondaryScene.SolidHighlightValue = float.MaxValue;
			foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
			{
				openedImplantPlanningView.DicomObject.SolidHighlightValue = float.MaxValue;
				openedImplantPlanningView.DicomVisualizationMode = VoxelationObject.VisualizationMode.XRayColorHighlighting;
			}
			GC.KeepAlive(this);
		}
	}

	public void UpdateThresholdHighlightingForOpenImplantPlanningViews(float threshold)
	{
		if (!IsThresholdHighlightingOn || DicomScanInSecondaryScene == null)
		{
			return;
		}
		foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
		{
			UpdateThresholdHighlightingForImplantPlanningView(openedImplantPlanningView, threshold);
		}
	}

	/// <summary>
	/// A NaN threshold or a view with no scan is ignored. Otherwise the threshold is stored for
	/// FinalizeAction and applied to both scans with a highlight width of 50, and a redraw is
	/// requested.
	/// </summary>
	public void UpdateThresholdHighlightingForImplantPlanningView(ImplantPlanningView ipv, float threshold)
	{
		if (IsThresholdHighlightingOn && ipv != null && ipv.DicomObject != null && !double.IsNaN(threshold))
		{
			_defaultThreshold = threshold;
			DicomScanInSecondaryScene.SolidHighlightValue = threshold;
			DicomScanInSecondaryScene.InvokeVisualizationParameterChangedEvent();
			ipv.DicomObject.SolidHighlightValue = threshold;
			ipv.DicomObject.SolidHighlightWidth = 50f;
			ipv.DicomObject.InvokeVisualizationParameterChangedEvent();
			ipv.SceneSecondary.EnforceDrawSoon();
			GC.KeepAlive(this);
		}
		else
		{
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Applies the same three-colour highlight scheme to the secondary scan and to the view's scan,
	/// and gives the view the solid and X-ray modes.
	/// </summary>
	public void SetVisualizationModes(ImplantPlanningView ipv, float threshold)
	{
		if (ipv != null && DicomScanInSecondaryScene != null)
		{
			List<VoxelationObject.VisualizationMode> visualizationModes = new List<VoxelationObject.VisualizationMode>();
			visualizationModes.Add(VoxelationObject.VisualizationMode.SolidResult);
			visualizationModes.Add(VoxelationObject.VisualizationMode.XRayColorHighlighting);
			DicomScan dicomScanInSecondaryScene = DicomScanInSecondaryScene;
			Color sceneWhiteColor = Config.ColorParams.GetColor("Dicom.ProsthesisSegmentationWhite.Color");
			Color sceneSegmentationColor = Config.ColorParams.GetColor("Dicom.ProsthesisSegmentation.Color");
			Color sceneBlackColor = Config.ColorParams.GetColor("XRayHighlightBlackColor");
			dicomScanInSecondaryScene.SetXRayHighlightColorScheme(sceneBlackColor, sceneSegmentationColor, sceneWhiteColor);
			DicomScanInSecondaryScene.InvokeVisualizationParameterChangedEvent();
			ipv.SetVisualizationModes(visualizationModes);
			DicomScan dicomObject = ipv.DicomObject;
			Color viewWhiteColor = Config.ColorParams.GetColor("Dicom.ProsthesisSegmentationWhite.Color");
			Color viewSegmentationColor = Config.ColorParams.GetColor("Dicom.ProsthesisSegmentation.Color");
			Color viewBlackColor = Config.ColorParams.GetColor("XRayHighlightBlackColor");
			dicomObject.SetXRayHighlightColorScheme(viewBlackColor, viewSegmentationColor, viewWhiteColor);
			ipv.DicomObject.InvokeVisualizationParameterChangedEvent();
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Copies the mesh into a new part in targetScene, moves every owning tooth from the old part
	/// to the new one, and then removes the old part from fromViewer.
	/// </summary>
	public void MoveExtractedProsthesisBottomMeshBetweenViews(ToothPart extractedProsthesisBottom, Scene targetScene, Viewer fromViewer)
	{
		ToothPart toothPart = new ToothPart(targetScene);
		toothPart.PartType = extractedProsthesisBottom.PartType;
		toothPart.RenderDepthOffset = extractedProsthesisBottom.RenderDepthOffset;
		toothPart.CopyMeshFrom(extractedProsthesisBottom);
		foreach (Tooth team in extractedProsthesisBottom.Teeth.ToList())
		{
			team.AddPart(toothPart);
			team.RemovePart(extractedProsthesisBottom);
		}
		fromViewer.RemoveObject(extractedProsthesisBottom, true);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Returns null when the second 3D view or its scene is missing, so callers must check.
	/// </summary>
	public Scene GetSecondaryScene()
	{
		if (ImplantPlanningHelper.Second3DViewControlWithDICOMData != null && ImplantPlanningHelper.Second3DViewControlWithDICOMData.SceneSecondary != null)
		{
			Scene sceneSecondary = ImplantPlanningHelper.Second3DViewControlWithDICOMData.SceneSecondary;
			GC.KeepAlive(this);
			return sceneSecondary;
		}
		GC.KeepAlive(this);
		return null;
	}

	/// <summary>
	/// Adds the current working mesh to every open planning view and requests a redraw.
	/// </summary>
	public void AddMeshToOpenImplantPlanningViews(ToothPart tp)
	{
		foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
		{
			openedImplantPlanningView.AddObject(ExtractedProsthesisMeshInSceneSecondary);
			openedImplantPlanningView.SceneSecondary.EnforceDrawSoon();
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Creates the main-viewer part if none exists; otherwise overwrites its mesh and resets its
	/// processor marks. Either way it ends tagged with this processor type.
	/// </summary>
	private void UpdateExtractedMeshInMainViewer(ToothPart newMesh)
	{
		if (ProsthesisDICOMInfo == null || newMesh == null)
		{
			return;
		}
		if (ExtractedProsthesisMeshInMainViewer == null)
		{
			ToothPart toothPart = new ToothPart(ToothPartType.DualScanExtractedProsthesis, GetScene());
			toothPart.IsAddedToViewer = true;
			toothPart.SetMeshFrom(newMesh, true);
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				applicableTooth.AddPart(toothPart);
			}
		}
		else
		{
			ExtractedProsthesisMeshInMainViewer.SetMeshFrom(newMesh, true);
			ExtractedProsthesisMeshInMainViewer.ClearProcessorsUsed();
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				if (!applicableTooth.IsPart(ExtractedProsthesisMeshInMainViewer))
				{
					applicableTooth.AddPart(ExtractedProsthesisMeshInMainViewer);
				}
			}
			List<Tooth> applicableTeeth = ApplicableTeeth;
			// ToList copies the set of teeth to remove, so the loop does not enumerate the same
			// Teeth collection that RemovePart changes.
			foreach (Tooth unrelatedTooth in ExtractedProsthesisMeshInMainViewer.Teeth.Except(applicableTeeth).ToList())
			{
				unrelatedTooth.RemovePart(ExtractedProsthesisMeshInMainViewer);
			}
		}
		ExtractedProsthesisMeshInMainViewer.SetProcessorsUsed(GetType());
		UpdateExtractedMeshProperties(ExtractedProsthesisMeshInMainViewer);
	}

	/// <summary>
	/// Sets colour, display name and visibility, and stores the checksum, the iso threshold used,
	/// the identity load matrix, and an edited flag. The flag is 0 when the current checksum equals
	/// the stored extraction checksum, and 1 otherwise.
	/// </summary>
	private void UpdateExtractedMeshProperties(ToothPart tp)
	{
		if (tp != null && DicomScanInSecondaryScene != null)
		{
			RenderMaterial renderMaterial = tp.RenderMaterial;
			renderMaterial.ColorDiffuse = Config.ColorParams.GetColorFromXamlOrConfig("DualScanExtractedProsthesisMesh");
			tp.RenderMaterial = renderMaterial;
			tp.IsAddedToViewer = true;
			tp.SerializationDisabled = false;
			tp.Visible = true;
			tp.NameOverrideForDisplay = ConfigBase.Translation["DualScanExtractedProsthesisMesh"];
			string checksumOfMesh = ImplantPlanningHelper.GetChecksumOfMesh(tp);
			tp.SetMeshData_String("CurrentChecksumOfProsthesisMesh", checksumOfMesh);
			tp.SetMeshData_Double("ExtractedProsthesisMeshUsedIsoThreshold", (double)DicomScanInSecondaryScene.IsoInnerThreshold);
			tp.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
			tp.SetMeshData_Int("ExtractedProsthesisMeshWasManuallyEdited", _meshChecksumAfterExtraction.Equals(checksumOfMesh) ? 0 : 1);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// The lists are copied, so later changes to the live info object do not alter the backup.
	/// </summary>
	private void MakeBackupOfSecondaryDicomData()
	{
		_secondaryDicomInfoRootDirectoryBackup = ProsthesisDICOMInfo.DicomInfo.RootDirectory;
		_secondaryDicomInfoFilenamesBackup = new List<string>(ProsthesisDICOMInfo.DicomInfo.Filenames);
		_selectedDicomSeriesUIDBackup = ProsthesisDICOMInfo.SelectedDicomSeriesUID;
		_secondaryDicomSeriesImageUIDsBackup = new List<string>(ProsthesisDICOMInfo.SelectedDicomSeriesImageUIDs);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Reloads only when the series UID changed. If ReadInfo fails, the series stays unset, but the
	/// image UIDs are still restored.
	/// </summary>
	private void RestoreBackup()
	{
		IsReloadOfSecondaryDICOMDataRequired = !ProsthesisDICOMInfo.SelectedDicomSeriesUID.Equals(_selectedDicomSeriesUIDBackup);
		if (IsReloadOfSecondaryDICOMDataRequired)
		{
			ProsthesisDICOMInfo.CleanUp();
			ProsthesisDICOMInfo.DicomInfo = new DentalBaseDotNet.DicomInfo(_secondaryDicomInfoRootDirectoryBackup, _secondaryDicomInfoFilenamesBackup);
			if (ProsthesisDICOMInfo.DicomInfo.ReadInfo())
			{
				ProsthesisDICOMInfo.SelectedDicomSeries = ProsthesisDICOMInfo.DicomInfo.FindSeriesByUID(_selectedDicomSeriesUIDBackup);
				ProsthesisDICOMInfo.SelectedDicomSeriesUID = _selectedDicomSeriesUIDBackup;
			}
			ProsthesisDICOMInfo.SelectedDicomSeriesImageUIDs = _secondaryDicomSeriesImageUIDsBackup;
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Both branches forward the disposing flag to the base class unchanged.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			base.Dispose(true);
		}
		else
		{
			base.Dispose(false);
		}
	}
}
