/*
 * Loads a second DICOM dataset for the prosthesis of the planning jaw, shows it in a secondary
 * scene and turns it into a surface mesh that is stored as an addendum_thin_normal part on the
 * applicable teeth. PrepareAction reads the DICOM info file, backs up the current secondary series
 * selection, puts the scan into the secondary scene and copies any mesh already present in the
 * main viewer. ExtractProsthesisMeshFromSecondaryDicomScan builds, simplifies and stores the mesh,
 * while the threshold highlighting methods drive the look of every open implant planning view.
 * FinalizeAction publishes the mesh and reconciles the used series UIDs; UndoAction restores the
 * backup or removes the dataset, then rewrites or deletes the DICOM info file. Every assignment to
 * CurrentProcessorState raises OnProcessorChangedEvent.
 */
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;
using DicomInfoFileXML;
using solveren;
using solveren.threading;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using DicomInfo = DicomInfoFileXML.DicomInfo;

namespace DentalProcessors
{
	public partial class LoadSecondDicomDatasetAndExtractMeshProcessor : ImplantPlanningProcessorBase
	{
		/// <summary>
		/// Mesh metadata key for the isosurface threshold used during extraction;
		/// UpdateExtractedMeshProperties writes the same literal text rather than this constant.
		/// </summary>
		public const string MeshDataExtractedProsthesisMeshIsoThresholdLabel = "ExtractedProsthesisMeshUsedIsoThreshold";

		/// <summary>
		/// Mesh metadata key for the mesh checksum; PrepareAction reads it back to seed
		/// _meshChecksumAfterExtraction, so the manual-edit flag compares against the stored
		/// extraction hash.
		/// </summary>
		public const string MeshDataExtractedProsthesisMeshHashLabel = "ExtractedDualScanMeshHash";

		/// <summary>
		/// Mesh metadata key under which UpdateExtractedMeshProperties stores an identity matrix.
		/// </summary>
		public const string MeshDataExtractedProsthesisMeshLoadToothPartMatrixLabel = "LoadToothPartMatrix";

		/// <summary>
		/// Mesh metadata key for the manual-edit flag: 1 when the current checksum differs from
		/// _meshChecksumAfterExtraction, otherwise 0.
		/// </summary>
		public const string MeshDataExtractedProsthesisMeshWasManuallyEditedLabel = "ExtractedProsthesisMeshWasManuallyEdited";

		/// <summary>
		/// Root directory of the secondary DICOM info, captured by MakeBackupOfSecondaryDicomData
		/// and used by RestoreBackup to rebuild the info.
		/// </summary>
		private string _secondaryDicomInfoRootDirectoryBackup;

		/// <summary>
		/// Copy of the secondary DICOM file names, taken as a new list so later edits to the live
		/// list do not reach the backup.
		/// </summary>
		private List<string> _secondaryDicomInfoFilenamesBackup;

		/// <summary>
		/// Series UID selected when the processor started; FinalizeAction and RestoreBackup compare
		/// it with the current selection to detect a series switch.
		/// </summary>
		private string _selectedDicomSeriesUIDBackup;

		/// <summary>
		/// Copy of the selected series' image UIDs, which RestoreBackup puts back when a reload is
		/// needed.
		/// </summary>
		private List<string> _secondaryDicomSeriesImageUIDsBackup;

		/// <summary>
		/// Mesh living in the secondary scene, exposed through
		/// ExtractedProsthesisMeshInSceneSecondary.
		/// </summary>
		private ToothPart _extractedDualScanMeshInHelpingViewer;

		/// <summary>
		/// When true, PrepareAction keeps the earlier answer for
		/// _dicomFileExistsBeforeAnyProcessorStart, and UndoAction deletes the dataset instead of
		/// restoring the backup.
		/// </summary>
		private bool _processorWasReattached;

		/// <summary>
		/// Set by RestoreBackup when the selected series changed during the run; PrepareAction
		/// resets it.
		/// </summary>
		private bool _isReloadOfSecondaryDICOMDataRequired;

		/// <summary>
		/// A zero vector counts as unset: the ApproximatedGravityCenterPointOfProsthesis getter
		/// then falls back to the center of the scan's oriented bounding box.
		/// </summary>
		private Vec3 _approximatedGravityCenterPointOfProsthesis;

		/// <summary>
		/// DICOM info file contents as loaded in PrepareAction; UndoAction edits this object and
		/// writes it back to disk.
		/// </summary>
		private DicomInfo _dicomInfoObjectBackup;

		/// <summary>
		/// Whether the DICOM info file could be loaded when the processor first started; UndoAction
		/// decides on this flag whether to rewrite or to delete the file.
		/// </summary>
		private bool _dicomFileExistsBeforeAnyProcessorStart;

		/// <summary>
		/// Checked by both highlight update methods, so it must be set before they are called.
		/// </summary>
		private bool _isThresholdHighlightingOn;

		/// <summary>
		/// Last threshold applied through UpdateThresholdHighlightingForImplantPlanningView;
		/// FinalizeAction passes it on for the oriented box calculation.
		/// </summary>
		private double _defaultThreshold;

		/// <summary>
		/// Raw voxel pointer handed to UpdateMinimalEnclosingOBoxThresholdedSecondaryDicomData; it
		/// is null after construction.
		/// </summary>
		private unsafe VoxelationShort* _imageDataCopy;

		/// <summary>
		/// Read through MinimalEnclosingOBoxOfThresholdedSecondaryDicomData.
		/// </summary>
		private OBox3 _minimalEnclosingOBoxOfThresholdedSecondaryDicomData;

		/// <summary>
		/// Checksum of the mesh right after extraction or load; it is the reference for the
		/// manual-edit flag.
		/// </summary>
		private string _meshChecksumAfterExtraction;

		private LoadSecondaryDicomDatasetAndExtractMeshState _currentProcessorState;

		/// <summary>
		/// Starts at float.MaxValue so that any finite data value compares smaller; MinDataValue
		/// exposes it.
		/// </summary>
		private float _minDataValue;

		/// <summary>
		/// Starts at the most negative float so that any finite data value compares larger;
		/// MaxDataValue exposes it.
		/// </summary>
		private float _maxDataValue;

		/// <summary>
		/// Raised through OnProcessorStateChanged each time CurrentProcessorState is assigned.
		/// </summary>
		public event LoadSecondDicomDatasetAndExtractMeshProcessor.OnProcessorChangedEventHandler OnProcessorChangedEvent;

		protected void raise_OnProcessorChangedEvent(LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments value0)
		{
			// The delegate is copied into a local first, so an unsubscribe between the null check
			// and the call cannot turn it into null.
			OnProcessorChangedEventHandler onProcessorChangedEvent = this.OnProcessorChangedEvent;
			if (onProcessorChangedEvent != null)
			{
				onProcessorChangedEvent(value0);
			}
		}

		/// <summary>
		/// The field defaults are set first. If anything inside the try throws, flag stays false
		/// and the finally block calls base.Dispose(true) before the exception propagates.
		/// </summary>
		public unsafe LoadSecondDicomDatasetAndExtractMeshProcessor()
		{
			this._secondaryDicomInfoRootDirectoryBackup = null;
			this._secondaryDicomInfoFilenamesBackup = null;
			this._selectedDicomSeriesUIDBackup = null;
			this._secondaryDicomSeriesImageUIDsBackup = null;
			this._extractedDualScanMeshInHelpingViewer = null;
			this._processorWasReattached = false;
			this._isReloadOfSecondaryDICOMDataRequired = false;
			this._approximatedGravityCenterPointOfProsthesis = Vec3.Zero;
			this._dicomInfoObjectBackup = null;
			this._dicomFileExistsBeforeAnyProcessorStart = false;
			this._imageDataCopy = (VoxelationShort*)(void*)IntPtr.Zero;
			this._meshChecksumAfterExtraction = string.Empty;
			this._minDataValue = 3.40282347E+38f;
			this._maxDataValue = -3.40282347E+38f;
			bool flag = false;
			try
			{
				base.ControlTypeName = "DentalProcessorControls.LoadSecondDicomDatasetAndExtractMeshProcessorControl";
				// The same module ID is passed to DongleActivatorCheckSyncT in GetApplicableTeeth
				// and GetForbiddenParts.
				base.m_DongleModuleID = 11;
				base.MultithreadAction = false;
				this._processorWasReattached = false;
				this._dicomInfoObjectBackup = null;
				this._isThresholdHighlightingOn = false;
				// A new processor always starts with no secondary dataset loaded.
				this._currentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.NoDicomDataLoaded;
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

		private void ReleaseUnmanagedResources()
		{
		}

		private void ReleaseManagedResources()
		{
			this.ReleaseUnmanagedResources();
		}

		/// <summary>
		/// Wraps the new state in event arguments and raises OnProcessorChangedEvent; the
		/// CurrentProcessorState setter calls this.
		/// </summary>
		public void OnProcessorStateChanged(LoadSecondaryDicomDatasetAndExtractMeshState newState)
		{
			LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments args = new LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments();
			args.NewState = newState;
			this.raise_OnProcessorChangedEvent(args);
		}

		/// <summary>
		/// The order of steps matters: the DICOM info snapshot and the series backup must be taken
		/// before the user changes anything, because UndoAction and FinalizeAction compare against
		/// them.
		/// </summary>
		public override void PrepareAction()
		{
			base.PrepareAction();
			this.IsReloadOfSecondaryDICOMDataRequired = false;
			string text = "";
			// The file path comes from the jaw and an empty second argument; Result is read at
			// once, so this call waits for the load to finish.
			DicomInfo dicomInfo = DicomInfo.Load(DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(base.GetJaw(), text)).Result;
			this._dicomInfoObjectBackup = dicomInfo;
			// The existence of the file is recorded only on the first start. A reattached
			// processor keeps the earlier value, so a file created during an earlier run is not
			// taken as pre-existing.
			if (!this._processorWasReattached)
			{
				this._dicomFileExistsBeforeAnyProcessorStart = (dicomInfo != null);
			}
			if (this.IsDicomScanInSecondarySceneAvailable)
			{
				this.UpdateHistogramInformation();
				// The backup is taken before the scan is added to the scene and before any user
				// change, so it reflects the selection at the start of the run.
				this.MakeBackupOfSecondaryDicomData();
				Scene secondaryScene = this.GetSecondaryScene();
				// The scan is added to the secondary scene but hidden right after being added.
				DicomScan dicomScanInSecondaryScene = this.DicomScanInSecondaryScene;
				((Viewer)secondaryScene).AddObject(dicomScanInSecondaryScene);
				((ViewerObject)this.DicomScanInSecondaryScene).Visible = false;
			}
			if (this.IsExtractedDualScanMeshInMainViewerAvailable)
			{
				// An existing main-viewer mesh is copied into a new part in the secondary scene.
				// Its stored hash becomes the reference checksum, so earlier manual edits are
				// judged against the original extraction.
				this.ExtractedProsthesisMeshInSceneSecondary = new ToothPart(ToothPartType.addendum_thin_normal, this.GetSecondaryScene());
				((ViewerObject)this.ExtractedProsthesisMeshInSceneSecondary).SetMeshFrom((ViewerObject)this.ExtractedProsthesisMeshInMainViewer, true);
				this._meshChecksumAfterExtraction = ((ViewerObject)this.ExtractedProsthesisMeshInMainViewer).GetMeshData_String("ExtractedDualScanMeshHash");
				this.UpdateExtractedMeshProperties(this.ExtractedProsthesisMeshInSceneSecondary);
			}
		}

		/// <summary>
		/// A dongle gate runs once through Module1.wno: at 0 the check runs and stores 1 on failure
		/// or 2 on success, and at 1 an empty list is returned without checking again. The teeth
		/// are then kept only if the jaw has planning data with registration information, at least
		/// one head scan, loaded DICOM objects and inspection mode not enabled.
		/// </summary>
		public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
		{
			List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
			if (Module1.wno == 0)
			{
				Module1.wno = 1;
				if (!Module1.DongleActivatorCheckSyncT(11, 0))
				{
					Module1.anit();
					return new List<Tooth>();
				}
				else
				{
					Module1.wno = 2;
				}
			}
			else
			{
				if (Module1.wno == 1)
				{
					return new List<Tooth>();
				}
			}
			if (applicableTeeth.Count > 0 && applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && applicableTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null && applicableTeeth[0].Jaw.DicomHeadScans.Count > 0 && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() && base.GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.IsEnabled)
			{
				bool? hasImportedImplantPlanningInformationWithPreciseRegistration = applicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration;
				bool value = true;
				// True only when the nullable holds true, so null and false both continue into the
				// checks below; a precisely registered import falls through to the empty list.
				if (!(hasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault() == value & hasImportedImplantPlanningInformationWithPreciseRegistration != null))
				{
					Jaw jaw = applicableTeeth[0].Jaw;
					using (List<DicomScan>.Enumerator enumerator = jaw.DicomHeadScans.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							DicomScan dicomScan = enumerator.Current;
							// Any head scan already processed by either DICOM registration
							// processor makes this processor inapplicable.
							if (dicomScan.GetProcessorUsed(typeof(RegisterDicomProcessor)) || dicomScan.GetProcessorUsed(typeof(RegisterDicomToDicomProcessor)))
							{
								return new List<Tooth>();
							}
						}
					}
					// Priority 0 once the user has finished the model surface or DICOM alignment
					// step.
					if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ModelSurfaceIsDone || jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.DICOMAlignmentIsDone)
					{
						priority = 0;
					}
					// Priority also drops to 0 if any addendum_thin_normal part of the jaw was
					// already touched by this processor type; the loop stops at the first match.
					using (List<ToothPart>.Enumerator enumerator2 = jaw.AllPartsOfType(ToothPartType.addendum_thin_normal).GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							if (enumerator2.Current.GetProcessorsUsed(base.GetType()))
							{
								priority = 0;
								break;
							}
						}
					}
					return applicableTeeth;
				}
			}
			return new List<Tooth>();
		}

		/// <summary>
		/// A base result of false is passed on unchanged. Otherwise the tooth must not be a
		/// reference tooth and must lie in the jaw selected for planning, and then the base result
		/// (null or true) is returned.
		/// </summary>
		public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
		{
			bool? flag = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			if (flag != null && flag == false)
			{
				return flag;
			}
			if (t.ReconstructionType != ReconstructionType.ReferenceTooth && t.Jaw.ImplantPlanningData != null)
			{
				JawType selectedJawForPlanning = t.Jaw.ImplantPlanningData.SelectedJawForPlanning;
				if ((selectedJawForPlanning == JawType.LowerJaw && (bool)t.IsLower) || (selectedJawForPlanning == JawType.UpperJaw && (bool)t.IsUpper))
				{
					return flag;
				}
			}
			return new bool?(false);
		}

		/// <summary>
		/// Uses the same one-time dongle gate as GetApplicableTeeth, but with its own Module1.wng
		/// state. On failure every part type is forbidden; after a passed check none is.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
		{
			if (Module1.wng == 0)
			{
				Module1.wng = 1;
				if (!Module1.DongleActivatorCheckSyncT(11, 0))
				{
					Module1.anit();
					return ToothPartTypeCollection.All;
				}
				else
				{
					Module1.wng = 2;
				}
			}
			else
			{
				if (Module1.wng == 1)
				{
					return ToothPartTypeCollection.All;
				}
			}
			return ToothPartTypeCollection.None;
		}

		/// <summary>
		/// The only part type this processor changes is the addendum_thin_normal mesh.
		/// </summary>
		public override ToothPartTypeCollection GetModifiedParts()
		{
			return new ToothPartTypeCollection(ToothPartType.addendum_thin_normal);
		}

		/// <summary>
		/// The wizard auto-accepts only when a mesh that has not been disposed exists in the
		/// secondary scene.
		/// </summary>
		public override bool? GetAutoAcceptOnWizardClose()
		{
			return (bool?)this.IsExtractedProsthesisMeshInSecondarySceneAvailable;
		}

		/// <summary>
		/// The mesh is published to the main viewer first, then the series UIDs are reconciled and
		/// the workflow step is marked. The oriented box is computed with the last highlight
		/// threshold, and CleanUp runs last.
		/// </summary>
		public override unsafe void FinalizeAction()
		{
			base.FinalizeAction();
			this.UpdateExtractedMeshInMainViewer(this.ExtractedProsthesisMeshInSceneSecondary);
			if (base.GetJaw() != null && base.GetJaw().ImplantPlanningData != null)
			{
				// When the user switched to another series, the old series is removed from the
				// DICOM info file and the file is saved.
				if (this._selectedDicomSeriesUIDBackup != null && this.ProsthesisDICOMInfo != null && !this._selectedDicomSeriesUIDBackup.Equals(this.ProsthesisDICOMInfo.SelectedDicomSeriesUID))
				{
					string text = "";
					string fullPathOfDicomInfoFile = DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(base.GetJaw(), text);
					DicomInfo dicomInfo = DicomInfo.Load(fullPathOfDicomInfoFile).Result;
					DicomInfo.RemoveDicomDatasetInformationBySeriesUID(dicomInfo, this._selectedDicomSeriesUIDBackup);
					DicomInfoFileXMLWriter.SaveDicomInfoToFile(fullPathOfDicomInfoFile, dicomInfo);
				}
				// The previous series UID is dropped from the used list unless it is the series
				// loaded as the main patient dataset. In that case a debugger session or unit test
				// mode throws, and otherwise the UID is kept.
				if (this.IsBackupOfSecondaryDICOMInfoCreated && base.GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Contains(this._selectedDicomSeriesUIDBackup))
				{
					if (base.DicomObject != null && this._selectedDicomSeriesUIDBackup.Equals(base.DicomObject.LoadedSeriesUID))
					{
						if (Debugger.IsAttached || Config.ApplicationSettings.UnitTestMode)
						{
							throw new Exception("Dear developer: You try to remove the series UID of the patient dataset to UsedDicomSeriesUID. This should not happened at this point!");
						}
					}
					else
					{
						base.GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Remove(this._selectedDicomSeriesUIDBackup);
					}
				}
				// The new series UID is added only when missing, so the list holds no duplicates.
				if (this.ProsthesisDICOMInfo != null && !base.GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Contains(this.ProsthesisDICOMInfo.SelectedDicomSeriesUID))
				{
					base.GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Add(this.ProsthesisDICOMInfo.SelectedDicomSeriesUID);
				}
				if (this.RegInfo != null)
				{
					this.RegInfo.SelectedDICOMAlignmentWorkflowByUser = DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.ProsthesisSurfaceIsDone;
				}
				// _defaultThreshold holds whatever value highlighting last applied; it stays zero
				// if highlighting never ran.
				this.UpdateMinimalEnclosingOBoxThresholdedSecondaryDicomData(this._imageDataCopy, (float)this._defaultThreshold);
			}
			this.CleanUp();
		}

		/// <summary>
		/// On a first run that has a backup, RestoreBackup puts the old selection back. When the
		/// processor was reattached, or no backup exists, the mesh is deleted and the loaded
		/// dataset is removed entirely.
		/// </summary>
		public override void UndoAction()
		{
			base.UndoAction();
			if (!this._processorWasReattached && this.IsBackupOfSecondaryDICOMInfoCreated)
			{
				this.RestoreBackup();
			}
			else
			{
				if (this.IsExtractedProsthesisMeshInSecondarySceneAvailable)
				{
					this.DeleteMesh(this.ExtractedProsthesisMeshInSceneSecondary);
				}
				if (this.IsDicomScanInSecondarySceneAvailable)
				{
					string selectedDicomSeriesUID = this.ProsthesisDICOMInfo.SelectedDicomSeriesUID;
					// The series is removed from the in-memory backup object, which is written to
					// disk further down when the file existed at first start.
					DicomInfo.RemoveDicomDatasetInformationBySeriesUID(this._dicomInfoObjectBackup, selectedDicomSeriesUID);
					if (base.GetJaw() != null && base.GetJaw().ImplantPlanningData != null && base.GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Contains(this.ProsthesisDICOMInfo.SelectedDicomSeriesUID))
					{
						// Removing the UID of the main patient dataset throws only in a debugger
						// session or unit test mode; otherwise the UID is removed anyway.
						if ((Debugger.IsAttached || Config.ApplicationSettings.UnitTestMode) && base.DicomObject != null && this.ProsthesisDICOMInfo.SelectedDicomSeriesUID.Equals(base.DicomObject.LoadedSeriesUID))
						{
							throw new Exception("Dear developer: You try to remove the series UID of the patient dataset from UsedDicomSeriesUID. This should not happened at this point!");
						}
						base.GetJaw().ImplantPlanningData.UsedDicomSeriesUID.Remove(this.ProsthesisDICOMInfo.SelectedDicomSeriesUID);
					}
					// The scan is taken out of the secondary scene before its info is cleaned up,
					// disposed and cleared.
					Scene secondaryScene = this.GetSecondaryScene();
					DicomScan dicomScanInSecondaryScene = this.DicomScanInSecondaryScene;
					((Viewer)secondaryScene).RemoveObject(dicomScanInSecondaryScene, true);
					this.ProsthesisDICOMInfo.CleanUp();
					IDisposable disposable = this.ProsthesisDICOMInfo as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
					this.ProsthesisDICOMInfo = null;
				}
			}
			// If the file existed before the first start, the edited backup is written back.
			// Otherwise the file is deleted, so undo leaves no DICOM info file behind.
			DicomInfo dicomInfoObjectBackup = this._dicomInfoObjectBackup;
			if (dicomInfoObjectBackup != null && this._dicomFileExistsBeforeAnyProcessorStart)
			{
				DicomInfo dicomInfo = dicomInfoObjectBackup;
				string text = "";
				DicomInfoFileXMLWriter.SaveDicomInfoToFile(DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(base.GetJaw(), text), dicomInfo);
			}
			else
			{
				string text = "";
				DicomInfoFileXMLWriter.DeleteDicomInfoFile(DicomInfoFileXMLWriter.GetFullPathOfDicomInfoFile(base.GetJaw(), text));
			}
			this.CleanUp();
		}

		/// <summary>
		/// Returns null unless a watchdog, a populated secondary scan and the secondary scene are
		/// all present. A temporary stump part in the main scene receives the isosurface; the
		/// finally block always deletes it, and on cancellation it also deletes any new secondary
		/// mesh.
		/// </summary>
		public unsafe ToothPart ExtractProsthesisMeshFromSecondaryDicomScan(AsyncOperationWatchDog watchDog)
		{
			if (watchDog != null && this.IsDicomScanInSecondarySceneAvailable && this.GetSecondaryScene() != null)
			{
				ToothPart toothPart = new ToothPart(ToothPartType.stump, base.GetScene());
				try
				{
					// The old mesh is removed before extraction starts, so a failed attempt leaves
					// no mesh in the secondary scene.
					if (this.ExtractedProsthesisMeshInSceneSecondary != null)
					{
						this.DeleteMesh(this.ExtractedProsthesisMeshInSceneSecondary);
						this.GetSecondaryScene().EnforceDrawSoon();
					}
					DentalBaseDotNet.RetVal retVal = this.DicomScanInSecondaryScene.GenerateIsosurfaceMesh(toothPart, watchDog, DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.RemoveMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices, 0.1f, 0.5f);
					if (watchDog.CancellationPending)
					{
						return null;
					}
					if (retVal == DentalBaseDotNet.RetVal.OK && toothPart != null)
					{
						ABox3 boundingBox = toothPart.BoundingBox;
						// The smallest bounding box extent must be at least 5.0: a 30 × 20 × 4 box
						// has a minimum of 4 and is rejected as a failed extraction.
						if (boundingBox.Extends.Min >= 5.0)
						{
							toothPart.ApplyTransformationToMesh();
							if (!watchDog.CancellationPending && toothPart.TriangleCount != 0)
							{
								// The simplification tolerance is the smallest voxel spacing of
								// the first image: a spacing of (0.3, 0.3, 0.5) gives 0.3.
								Vec3 vec = this.DicomScanInSecondaryScene.LoadedSeries.Images[0].Spacing;
								double num = vec.z;
								double num2 = Math.Min(vec.x, vec.y);
								float maxDeviation = (float)Math.Min(num2, num);
								// The watchdog's native pointer is turned by Module1.anhp into the
								// progress tracker pointer that Module1.aoze takes together with
								// the mesh.
								Supervisor* native = (Supervisor*)watchDog.getNative();
								Supervisor* ptr = native;
								ProgressTracker* ptr2 = Module1.anhp(ptr);
								int minimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh = DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.MinimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh;
								DentalBase.RetVal retVal2 = Module1.aoze((IMesh*)toothPart.GetMesh(), maxDeviation, minimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh, (IProgressTracker*)ptr2);
								// A simplification failure returns null without setting the
								// FailedMeshExtraction state.
								if (retVal2 != DentalBase.RetVal.OK)
								{
									return null;
								}
								this.ExtractedProsthesisMeshInSceneSecondary = new ToothPart(ToothPartType.addendum_thin_normal, this.GetSecondaryScene());
								this.ExtractedProsthesisMeshInSceneSecondary.SetMeshFrom(toothPart, true);
								this.ExtractedProsthesisMeshInSceneSecondary.MatrixToWorld = Matrix4.Identity;
								// The checksum is recorded before UpdateExtractedMeshProperties
								// runs, so a freshly extracted mesh gets the manual-edit flag 0.
								this._meshChecksumAfterExtraction = ImplantPlanningHelper.GetChecksumOfMesh(this.ExtractedProsthesisMeshInSceneSecondary);
								this.UpdateExtractedMeshProperties(this.ExtractedProsthesisMeshInSceneSecondary);
								this.GetSecondaryScene().EnforceDrawSoon();
								return this.ExtractedProsthesisMeshInSceneSecondary;
							}
							// Reached when cancellation occurs after the transform or when the
							// mesh has no triangles.
							this.CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
							return null;
						}
					}
					// Reached when isosurface generation does not return OK or when the bounding
					// box is too small.
					this.CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
					this.DeleteMesh(toothPart);
					return null;
				}
				catch (OutOfMemoryException ex)
				{
					// Both catch blocks mark the extraction as failed and rethrow, so callers
					// still see the exception.
					this.CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
					throw ex;
				}
				catch (Exception ex2)
				{
					this.CurrentProcessorState = LoadSecondaryDicomDatasetAndExtractMeshState.FailedMeshExtraction;
					throw ex2;
				}
				finally
				{
					this.DeleteMesh(toothPart);
					if (watchDog.CancellationPending && this.ExtractedProsthesisMeshInSceneSecondary != null)
					{
						this.DeleteMesh(this.ExtractedProsthesisMeshInSceneSecondary);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Null and disposed objects are ignored. A tooth part is removed from the secondary viewer
		/// if it is the secondary mesh and the scene exists, and otherwise through RemovePart; it
		/// is then removed from every open planning view. Any other object is removed only if it
		/// belongs to the secondary scene.
		/// </summary>
		public void DeleteMesh(ViewerObject vo)
		{
			if (vo != null && !vo.IsDisposedViewerObject)
			{
				ToothPart toothPart = vo as ToothPart;
				if (toothPart != null)
				{
					if (toothPart == this.ExtractedProsthesisMeshInSceneSecondary && this.GetSecondaryScene() != null)
					{
						((Viewer)this.GetSecondaryScene()).RemoveObject(toothPart, true);
					}
					else
					{
						toothPart.RemovePart();
					}
					foreach (ImplantPlanningView implantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
					{
						implantPlanningView.RemoveObject(vo);
						implantPlanningView.SceneSecondary.EnforceDrawSoon();
					}
				}
				else
				{
					if (this.GetSecondaryScene() != null && vo.Viewer == this.GetSecondaryScene())
					{
						((Viewer)this.GetSecondaryScene()).RemoveObject(vo, true);
					}
				}
			}
		}

		/// <summary>
		/// The flag is set before the update call, because
		/// UpdateThresholdHighlightingForOpenImplantPlanningViews does nothing while it is false.
		/// </summary>
		public void TurnOnThresholdHighlighting(float threshold)
		{
			if (this.DicomScanInSecondaryScene != null)
			{
				this.IsThresholdHighlightingOn = true;
				using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ImplantPlanningView implantPlanningView = enumerator.Current;
						implantPlanningView.DicomVisualizationMode = VoxelationObject.VisualizationMode.VIS_XRAY_HIGHLIGHT;
					}
				}
				this.UpdateThresholdHighlightingForOpenImplantPlanningViews(threshold);
			}
		}

		/// <summary>
		/// float.MaxValue as the highlight value on the secondary scan and on each view's DICOM
		/// object turns the highlight off, and every view goes back to standard X-ray mode;
		/// _defaultThreshold is left unchanged.
		/// </summary>
		public void TurnOffThresholdHighlighting()
		{
			if (this.DicomScanInSecondaryScene != null)
			{
				this.IsThresholdHighlightingOn = false;
				((VoxelationObject)this.DicomScanInSecondaryScene).SolidHighlightValue = float.MaxValue;
				using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ImplantPlanningView implantPlanningView = enumerator.Current;
						((VoxelationObject)implantPlanningView.DicomObject).SolidHighlightValue = float.MaxValue;
						implantPlanningView.DicomVisualizationMode = VoxelationObject.VisualizationMode.VIS_STANDARD_XRAY;
					}
				}
			}
		}

		/// <summary>
		/// Does nothing unless highlighting is on and a secondary scan exists; each open view is
		/// then updated with the same threshold.
		/// </summary>
		public void UpdateThresholdHighlightingForOpenImplantPlanningViews(float threshold)
		{
			if (this.IsThresholdHighlightingOn && this.DicomScanInSecondaryScene != null)
			{
				using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ImplantPlanningView implantPlanningView = enumerator.Current;
						this.UpdateThresholdHighlightingForImplantPlanningView(implantPlanningView, threshold);
					}
				}
			}
		}

		/// <summary>
		/// A NaN threshold is ignored. The threshold is stored in _defaultThreshold for
		/// FinalizeAction and applied to both the secondary scan and the view; the highlight width
		/// of 50 is set only on the view.
		/// </summary>
		public void UpdateThresholdHighlightingForImplantPlanningView(ImplantPlanningView ipv, float threshold)
		{
			if (this.IsThresholdHighlightingOn && ipv != null && ipv.DicomObject != null && !double.IsNaN((double)threshold))
			{
				this._defaultThreshold = (double)threshold;
				((VoxelationObject)this.DicomScanInSecondaryScene).SolidHighlightValue = threshold;
				this.DicomScanInSecondaryScene.InvokeVisualizationParameterChangedEvent();
				((VoxelationObject)ipv.DicomObject).SolidHighlightValue = threshold;
				((VoxelationObject)ipv.DicomObject).SolidHighlightWidth = 50f;
				ipv.DicomObject.InvokeVisualizationParameterChangedEvent();
				ipv.SceneSecondary.EnforceDrawSoon();
			}
		}

		/// <summary>
		/// The secondary scan and the view's DICOM object get the same three-color scheme, passed
		/// in the order black, segmentation, white. The view is offered highlight mode first and
		/// standard X-ray second.
		/// </summary>
		public void SetVisualizationModes(ImplantPlanningView ipv, float threshold)
		{
			if (ipv != null && this.DicomScanInSecondaryScene != null)
			{
				List<VoxelationObject.VisualizationMode> list = new List<VoxelationObject.VisualizationMode>();
				list.Add(VoxelationObject.VisualizationMode.VIS_XRAY_HIGHLIGHT);
				list.Add(VoxelationObject.VisualizationMode.VIS_STANDARD_XRAY);
				DicomScan dicomScanInSecondaryScene = this.DicomScanInSecondaryScene;
				Color colorFromXamlOrConfig = ((ColorProvider)Config.ColorParams).GetColor("Dicom.ProsthesisSegmentationWhite.Color");
				Color colorFromXamlOrConfig2 = ((ColorProvider)Config.ColorParams).GetColor("Dicom.ProsthesisSegmentation.Color");
				Color colorFromXamlOrConfig3 = ((ColorProvider)Config.ColorParams).GetColor("XRayHighlightBlackColor");
				((VoxelationObject)dicomScanInSecondaryScene).SetXRayHighlightColorScheme(colorFromXamlOrConfig3, colorFromXamlOrConfig2, colorFromXamlOrConfig);
				this.DicomScanInSecondaryScene.InvokeVisualizationParameterChangedEvent();
				ipv.SetVisualizationModes(list);
				DicomScan dicomObject = ipv.DicomObject;
				Color colorFromXamlOrConfig4 = ((ColorProvider)Config.ColorParams).GetColor("Dicom.ProsthesisSegmentationWhite.Color");
				Color colorFromXamlOrConfig5 = ((ColorProvider)Config.ColorParams).GetColor("Dicom.ProsthesisSegmentation.Color");
				Color colorFromXamlOrConfig6 = ((ColorProvider)Config.ColorParams).GetColor("XRayHighlightBlackColor");
				((VoxelationObject)dicomObject).SetXRayHighlightColorScheme(colorFromXamlOrConfig6, colorFromXamlOrConfig5, colorFromXamlOrConfig4);
				ipv.DicomObject.InvokeVisualizationParameterChangedEvent();
			}
		}

		/// <summary>
		/// Returns null when the helper has no second 3D view control or that control has no
		/// secondary scene; callers check for this.
		/// </summary>
		public Scene GetSecondaryScene()
		{
			if (ImplantPlanningHelper.Second3DViewControlWithDICOMData != null && ImplantPlanningHelper.Second3DViewControlWithDICOMData.SceneSecondary != null)
			{
				return ImplantPlanningHelper.Second3DViewControlWithDICOMData.SceneSecondary;
			}
			return null;
		}

		/// <summary>
		/// Adds the mesh held in ExtractedProsthesisMeshInSceneSecondary to every open implant
		/// planning view and asks each view to redraw.
		/// </summary>
		public void AddMeshToOpenImplantPlanningViews(ToothPart tp)
		{
			using (List<ImplantPlanningView>.Enumerator enumerator = ImplantPlanningHelper.OpenedImplantPlanningViews.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ImplantPlanningView implantPlanningView = enumerator.Current;
					implantPlanningView.AddObject(this.ExtractedProsthesisMeshInSceneSecondary);
					implantPlanningView.SceneSecondary.EnforceDrawSoon();
				}
			}
		}

		public bool IsDicomScanInSecondarySceneAvailable
		{
			get
			{
				// True only with a jaw, planning data, prosthesis DICOM info and a populated scan.
				return this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null && this.ProsthesisDICOMInfo != null && this.ProsthesisDICOMInfo.DicomScan != null && this.ProsthesisDICOMInfo.DicomScan.IsPopulated;
			}
		}

		public bool IsExtractedDualScanMeshInMainViewerAvailable
		{
			get
			{
				// The main-viewer mesh counts only if it is alive and attached to at least one
				// tooth.
				return this.ExtractedProsthesisMeshInMainViewer != null && !this.ExtractedProsthesisMeshInMainViewer.IsDisposedViewerObject && this.ExtractedProsthesisMeshInMainViewer.Teeth.Count > 0;
			}
		}

		public bool IsExtractedProsthesisMeshInSecondarySceneAvailable
		{
			get
			{
				return this.ExtractedProsthesisMeshInSceneSecondary != null && !this.ExtractedProsthesisMeshInSceneSecondary.IsDisposedViewerObject;
			}
		}

		public DicomScan DicomScanInSecondaryScene
		{
			get
			{
				if (this.ProsthesisDICOMInfo == null)
				{
					return null;
				}
				return this.ProsthesisDICOMInfo.DicomScan;
			}
		}

		/// <summary>
		/// Returns the first addendum_thin_normal part found among the applicable teeth, in their
		/// order, or null if none has one.
		/// </summary>
		public ToothPart ExtractedProsthesisMeshInMainViewer
		{
			get
			{
				using (List<Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ToothPart result;
						if ((result = enumerator.Current[ToothPartType.addendum_thin_normal]) != null)
						{
							return result;
						}
					}
				}
				return null;
			}
		}

		public ToothPart ExtractedProsthesisMeshInSceneSecondary
		{
			get
			{
				return this._extractedDualScanMeshInHelpingViewer;
			}
			set
			{
				this._extractedDualScanMeshInHelpingViewer = value;
			}
		}

		public bool ProcessorWasReattached
		{
			get
			{
				return this._processorWasReattached;
			}
			set
			{
				this._processorWasReattached = value;
			}
		}

		/// <summary>
		/// Assumes GetJaw returns a jaw; returns null when the jaw has no planning data.
		/// </summary>
		public virtual DicomRegistrationInformation RegInfo
		{
			get
			{
				if (base.GetJaw().ImplantPlanningData != null)
				{
					return base.GetJaw().ImplantPlanningData.RegistrationInformation;
				}
				return null;
			}
		}

		/// <summary>
		/// Reads and writes the jaw's ProsthesisDICOMInfoForStaticJaw; the setter silently does
		/// nothing when the jaw has no planning data.
		/// </summary>
		public virtual SecondDICOMObjectInformation ProsthesisDICOMInfo
		{
			get
			{
				if (base.GetJaw().ImplantPlanningData != null)
				{
					return base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw;
				}
				return null;
			}
			set
			{
				if (base.GetJaw().ImplantPlanningData != null)
				{
					base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw = value;
				}
			}
		}

		public bool IsReloadOfSecondaryDICOMDataRequired
		{
			get
			{
				return this._isReloadOfSecondaryDICOMDataRequired;
			}
			set
			{
				this._isReloadOfSecondaryDICOMDataRequired = value;
			}
		}

		public bool IsThresholdHighlightingOn
		{
			get
			{
				return this._isThresholdHighlightingOn;
			}
			set
			{
				this._isThresholdHighlightingOn = value;
			}
		}

		public OBox3 MinimalEnclosingOBoxOfThresholdedSecondaryDicomData
		{
			get
			{
				return this._minimalEnclosingOBoxOfThresholdedSecondaryDicomData;
			}
		}

		public Vec3 ApproximatedGravityCenterPointOfProsthesis
		{
			get
			{
				if (this._approximatedGravityCenterPointOfProsthesis.isZeroVector && this.DicomScanInSecondaryScene != null)
				{
					return this.DicomScanInSecondaryScene.BoundingBoxO.Center;
				}
				return this._approximatedGravityCenterPointOfProsthesis;
			}
		}

		/// <summary>
		/// The setter raises the change event on every assignment, even when the value is
		/// unchanged.
		/// </summary>
		public LoadSecondaryDicomDatasetAndExtractMeshState CurrentProcessorState
		{
			get
			{
				return this._currentProcessorState;
			}
			set
			{
				this._currentProcessorState = value;
				this.OnProcessorStateChanged(value);
			}
		}

		public string ExtractedProsthesisMeshChecksumAfterExtraction
		{
			get
			{
				return this._meshChecksumAfterExtraction;
			}
		}

		public float MinDataValue
		{
			get
			{
				return this._minDataValue;
			}
		}

		public float MaxDataValue
		{
			get
			{
				return this._maxDataValue;
			}
		}

		protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
		{
			get
			{
				return ImplantPlanningVisualizationPreset.LoadSecondDicomDatasetAndExtractMeshProcessorDefault;
			}
		}

		protected override ToothPartTypeCollection DefaultToothPartVisibilities
		{
			get
			{
				return ToothPartTypeCollection.VisibleInSelectDICOMAlignmentWorkflowProcessor;
			}
		}

		protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
		{
			get
			{
				return ViewerObjectVisibilities.VisibleInSelectDICOMAlignmentWorkflowProcessor;
			}
		}

		/// <summary>
		/// Any one of the three non-null backup fields counts; MakeBackupOfSecondaryDicomData sets
		/// all three together.
		/// </summary>
		protected bool IsBackupOfSecondaryDICOMInfoCreated
		{
			get
			{
				return this._secondaryDicomInfoRootDirectoryBackup != null || this._secondaryDicomInfoFilenamesBackup != null || this._selectedDicomSeriesUIDBackup != null;
			}
		}

		protected override bool ProcessorNeedsToRunOnSingleJaw
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Creates the main-viewer part if none exists, or otherwise overwrites its mesh and makes
		/// sure it is attached to exactly the applicable teeth. The list of processors used is
		/// cleared and then set to this type.
		/// </summary>
		private void UpdateExtractedMeshInMainViewer(ToothPart newMesh)
		{
			if (this.ProsthesisDICOMInfo != null && newMesh != null)
			{
				if (this.ExtractedProsthesisMeshInMainViewer == null)
				{
					ToothPart toothPart = new ToothPart(ToothPartType.addendum_thin_normal, this.GetScene());
					((ViewerObject)toothPart).IsAddedToViewer = true;
					((ViewerObject)toothPart).SetMeshFrom((ViewerObject)newMesh, true);
					using (List<Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							enumerator.Current.AddPart(toothPart);
						}
					}
				}
				else
				{
					((ViewerObject)this.ExtractedProsthesisMeshInMainViewer).SetMeshFrom((ViewerObject)newMesh, true);
					this.ExtractedProsthesisMeshInMainViewer.ClearProcessorsUsed();
					using (List<Tooth>.Enumerator enumerator2 = this.ApplicableTeeth.GetEnumerator())
					{
						while (enumerator2.MoveNext())
						{
							Tooth tooth = enumerator2.Current;
							if (!tooth.IsPart(this.ExtractedProsthesisMeshInMainViewer))
							{
								tooth.AddPart(this.ExtractedProsthesisMeshInMainViewer);
							}
						}
					}
					List<Tooth> applicableTeeth = this.ApplicableTeeth;
					// The teeth are materialized with ToList so the set of teeth to detach is
					// fixed before any RemovePart call runs.
					using (List<Tooth>.Enumerator enumerator3 = this.ExtractedProsthesisMeshInMainViewer.Teeth.Except(applicableTeeth).ToList<Tooth>().GetEnumerator())
					{
						while (enumerator3.MoveNext())
						{
							enumerator3.Current.RemovePart(this.ExtractedProsthesisMeshInMainViewer);
						}
					}
				}
				ToothPart extractedProsthesisMeshInMainViewer = this.ExtractedProsthesisMeshInMainViewer;
				Type type = base.GetType();
				extractedProsthesisMeshInMainViewer.SetProcessorsUsed(type);
				this.UpdateExtractedMeshProperties(this.ExtractedProsthesisMeshInMainViewer);
			}
		}

		/// <summary>
		/// Applies color, visibility and display name, then writes the checksum, the scan's
		/// IsoInnerThreshold, an identity matrix and the edit flag into the mesh metadata. The flag
		/// is 1 when the current checksum differs from the extraction checksum: 0 right after
		/// extraction, and 1 in FinalizeAction after the user edited the mesh.
		/// </summary>
		private void UpdateExtractedMeshProperties(ToothPart tp)
		{
			if (tp != null && this.DicomScanInSecondaryScene != null)
			{
				RenderMaterial renderMaterial = tp.RenderMaterial;
				renderMaterial.ColorDiffuse = ((ColorProvider)Config.ColorParams).GetColorFromXamlOrConfig("DualScanExtractedProsthesisMesh");
				tp.RenderMaterial = renderMaterial;
				tp.IsAddedToViewer = true;
				tp.SerializationDisabled = false;
				tp.Visible = true;
				tp.NameOverrideForDisplay = ConfigBase.Translation["DualScanExtractedProsthesisMesh"];
				string checksumOfMesh = ImplantPlanningHelper.GetChecksumOfMesh(tp);
				tp.SetMeshData_String("ExtractedDualScanMeshHash", checksumOfMesh);
				tp.SetMeshData_Double("ExtractedProsthesisMeshUsedIsoThreshold", (double?)(double)this.DicomScanInSecondaryScene.IsoInnerThreshold);
				tp.SetMeshData_Matrix4("LoadToothPartMatrix", Matrix4.Identity);
				tp.SetMeshData_Int("ExtractedProsthesisMeshWasManuallyEdited", (!this._meshChecksumAfterExtraction.Equals(checksumOfMesh)) ? new int?(1) : ((int?)0));
			}
		}

		/// <summary>
		/// Expects ProsthesisDICOMInfo to be set, which PrepareAction checks before calling this.
		/// The lists are copied so later changes to the live info do not change the backup.
		/// </summary>
		private void MakeBackupOfSecondaryDicomData()
		{
			this._secondaryDicomInfoRootDirectoryBackup = this.ProsthesisDICOMInfo.DicomInfo.RootDirectory;
			this._secondaryDicomInfoFilenamesBackup = new List<string>(this.ProsthesisDICOMInfo.DicomInfo.Filenames);
			this._selectedDicomSeriesUIDBackup = this.ProsthesisDICOMInfo.SelectedDicomSeriesUID;
			this._secondaryDicomSeriesImageUIDsBackup = new List<string>(this.ProsthesisDICOMInfo.SelectedDicomSeriesImageUIDs);
		}

		/// <summary>
		/// A reload happens only when the selected series differs from the backup. The info is
		/// rebuilt from the backed-up root and file names, and the series is restored only if
		/// ReadInfo succeeds; the image UIDs are restored in either case.
		/// </summary>
		private void RestoreBackup()
		{
			bool flag = !this.ProsthesisDICOMInfo.SelectedDicomSeriesUID.Equals(this._selectedDicomSeriesUIDBackup);
			this.IsReloadOfSecondaryDICOMDataRequired = flag;
			if (this.IsReloadOfSecondaryDICOMDataRequired)
			{
				this.ProsthesisDICOMInfo.CleanUp();
				DentalBaseDotNet.DicomInfo dicomInfo = new DentalBaseDotNet.DicomInfo(this._secondaryDicomInfoRootDirectoryBackup, this._secondaryDicomInfoFilenamesBackup);
				this.ProsthesisDICOMInfo.DicomInfo = dicomInfo;
				if (this.ProsthesisDICOMInfo.DicomInfo.ReadInfo())
				{
					this.ProsthesisDICOMInfo.SelectedDicomSeries = this.ProsthesisDICOMInfo.DicomInfo.FindSeriesByUID(this._selectedDicomSeriesUIDBackup);
					this.ProsthesisDICOMInfo.SelectedDicomSeriesUID = this._selectedDicomSeriesUIDBackup;
				}
				this.ProsthesisDICOMInfo.SelectedDicomSeriesImageUIDs = this._secondaryDicomSeriesImageUIDsBackup;
			}
		}

		/// <summary>
		/// With disposing set, managed resources are released and the return skips the unmanaged
		/// branch, while the finally block still calls base.Dispose(true).
		/// </summary>
		protected override void Dispose(bool disposing)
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

		/// <summary>
		/// Handler signature for OnProcessorChangedEvent; it receives the new processor state.
		/// </summary>
		public delegate void OnProcessorChangedEventHandler(LoadSecondaryDicomDatasetAndExtractMeshStateChangedArguments args);
	}
}
