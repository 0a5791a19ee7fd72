/*
 * Drives the design of a surgical guide bottom. It declares which parts it reads, changes and
 * forbids, tracks an insertion direction, and shows or hides undercut texturing on the base meshes
 * the bottom can be built from. The direction comes either from
 * GuessInitialInsertionDirectionBasedOnToothParts or from the edit interface through
 * OnInsertionDirectionEditInterfaceModificationDone. Assignments through InsertionDirection hide
 * the current design result and refresh the undercuts, and freeform deformations of a part are
 * also forwarded to the undercut visualization. A disappear lock on the edit interface decides
 * whether the direction may change and whether SetViewFromInsertionDirection acts at all.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalServices;
namespace DentalProcessors
{
	public partial class SurgicalGuideBottomProcessor : GuideDesignProcessorBase, IOnViewerFreeformDeformationHandlerManaged, IProcessorWithWatchDog
	{
		protected static string MetaDataKeyForUndercutVisualizationHelperMesh = "SurgicalGuideBottom_UndercutVisualizationHelperMesh";
		private UndoRedoControlInformation m_undoRedoControlInformation;
		/// <summary>
		/// Null until a direction is set; SetViewFromInsertionDirection does nothing while it is
		/// null.
		/// </summary>
		protected Vec3? m_insertionDirection;
		protected InsertionDirectionEditInterface m_insertionDirectionEditInterface;
		protected DistanceToAntagonistVisualizationLock m_DistanceToAntagonistVisualizationLock;
		/// <summary>
		/// Texture slot for undercut coloring; HideUndercuts removes the same slot number, 2,
		/// directly.
		/// </summary>
		protected const int UnderCutTexId = 2;
		protected unsafe IMesh* m_UndercutVisualizationHelperMesh;
		protected unsafe IMesh* m_JawScanMeshForCollisionDetection;
		protected unsafe OnViewerFreeformDeformationHandlerNative* m_OnViewerFreeformDeformationHandler;
		/// <summary>
		/// The lock held while direction edits are disallowed; it is created and disposed only
		/// through AllowInsertionDirectionModifications.
		/// </summary>
		protected ViewerObject.DisappearLock m_insertionDirectionEditInterfaceDisappearLock;
		protected AsyncOperationWatchDog m_WatchDog;
		private ToothPart _selectedBottomBaseMesh;
		private ToothPart _selectedBottomBaseMeshAtProcessorStart;
		public unsafe SurgicalGuideBottomProcessor()
		{
			m_WatchDog = null;
			_selectedBottomBaseMesh = null;
			_selectedBottomBaseMeshAtProcessorStart = null;
			// If any setup step throws, the finally block disposes the half-built base object
			// before the exception leaves.
			bool constructed = false;
			try
			{
				m_DongleModuleID = 34;
				ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideBottomProcessorControl";
				// The action runs single-threaded with jaw movement disabled. Cancellation is
				// allowed, but no busy control is shown and modified parts are not rendered as
				// copies.
				base.JawMovementAllowed = false;
				base.MultithreadAction = false;
				m_RunOnLowerJaw = null;
				m_insertionDirectionEditInterface = null;
				m_insertionDirectionEditInterfaceDisappearLock = null;
				m_DistanceToAntagonistVisualizationLock = null;
				m_UndercutVisualizationHelperMesh = null;
				m_JawScanMeshForCollisionDetection = null;
				UndoRedoControlInformation = null;
				m_OnViewerFreeformDeformationHandler = null;
				base.AsyncSettings.EnableCancel = true;
				base.AsyncSettings.ShowBusyControlWhileRunning = false;
				base.AsyncSettings.RenderCopiesForModifiedParts = false;
				System.GC.KeepAlive(this);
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

		private void DisposeManagedResources()
		{
			bdny();
		}

		public override ToothPartTypeCollection GetRequiredParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.LowerBiteScan, ToothPartType.LowerScan);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.LowerJawChewingSurface);
			toothPartTypeCollection.AddRange(ToothPartTypeCollection.DualScanProtocolParts);
			// Join's result replaces the local collection, and BaseMesh is then appended to that
			// joined result.
			toothPartTypeCollection = toothPartTypeCollection.Join(ToothPartTypeCollection.ScanDataOfJaw);
			toothPartTypeCollection.Add(ToothPartType.BaseMesh);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.SurgicalThreeLayeredGuideBottom, ToothPartType.SurgicalGuideBottom, ToothPartType.ExtractedBaseMesh, ToothPartType.ExtractedGingivaSurface);
			toothPartTypeCollection.AddRange(ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Module1.aanp caches the DongleActivatorCheckSyncT result: 0 means unchecked, 2
			// passed, 1 failed. While it is 1, every part type is reported as forbidden.
			if (Module1.aanp == 0)
			{
				Module1.aanp = 1;
				if (!Module1.DongleActivatorCheckSyncT(34, 0))
				{
					Module1.auog();
					ToothPartTypeCollection all = ToothPartTypeCollection.All;
					System.GC.KeepAlive(this);
					return all;
				}
				Module1.aanp = 2;
			}
			else if (Module1.aanp == 1)
			{
				ToothPartTypeCollection all2 = ToothPartTypeCollection.All;
				System.GC.KeepAlive(this);
				return all2;
			}
			// After a passed check, only these two part types are forbidden.
			ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.SurgicalGuide, ToothPartType.RemovedBoneAndGingivaPart);
			System.GC.KeepAlive(this);
			return toothPartTypeCollection;
		}

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			ConstructionParam[] modifiedParams = new ConstructionParam[6]
			{
				default(ConstructionParam),
				default(ConstructionParam),
				default(ConstructionParam),
				default(ConstructionParam),
				default(ConstructionParam),
				default(ConstructionParam)
			};
			modifiedParams[0] = ConstructionParam.GuideBottomThickness;
			modifiedParams[1] = ConstructionParam.GuideTopThickness;
			modifiedParams[2] = ConstructionParam.SurgicalGuideTopHoleDistance;
			modifiedParams[3] = ConstructionParam.SurgicalGuideTopHoleDistance2;
			modifiedParams[4] = ConstructionParam.SurgicalGuideLateralGap;
			modifiedParams[5] = ConstructionParam.SurgicalGuideColorsLayers;
			return new ConstructionParamCollection(modifiedParams);
		}

		public void SetViewFromInsertionDirection()
		{
			// Acts only when there is an edit interface, a scene, a set direction, edits are
			// allowed, and the selected bottom base mesh has a non-empty bounding box; otherwise
			// the view is left unchanged.
			if (m_insertionDirectionEditInterface != null && GetScene() != null)
			{
				Scene scene = GetScene();
				Vec3? insertionDirection = InsertionDirection;
				if (!insertionDirection.HasValue)
				{
					return;
				}
				if (AllowInsertionDirectionModifications && SelectedBottomBaseMesh != null)
				{
					ABox3 boundingBox = SelectedBottomBaseMesh.BoundingBox;
					if (!boundingBox.IsEmpty)
					{
						Scene scene2 = scene;
						insertionDirection = InsertionDirection;
						// The camera looks against the insertion direction, so (0,0,1) gives a
						// view direction of (0,0,-1). It then centers rotation on the base mesh
						// box and zooms to it.
						Vec3 viewDirection = -insertionDirection.Value;
						scene2.ViewDirection = viewDirection;
						Vec3 center = boundingBox.Center;
						((Viewer)scene2).SetRotationCenter(center, false);
						((Viewer)scene2).ZoomToBox(boundingBox);
						((Viewer)scene2).EnforceDrawNow();
					}
					System.GC.KeepAlive(this);
				}
			}
		}

		public void HideUndercuts()
		{
			// Without a selected bottom base mesh, no texture is removed.
			if (SelectedBottomBaseMesh != null)
			{
				List<ToothPart> allPartsForInput = GetAllPartsForInput(false);
				ToothPart gingivaContactSurfaceForWorkingJaw = GingivaContactSurfaceForWorkingJaw;
				{
					foreach (ToothPart item in allPartsForInput)
					{
						// A part loses texture 2 when its type is a bottom-generation base mesh
						// type; if a gingiva contact surface exists for the working jaw, only that
						// surface qualifies.
						if (ApplicableBaseMeshTypesForBottomGeneration.Contains(item.PartType) && (gingivaContactSurfaceForWorkingJaw == null || item == gingivaContactSurfaceForWorkingJaw))
						{
							item.RemoveTexture(2);
						}
					}
					System.GC.KeepAlive(this);
					return;
				}
			}
			System.GC.KeepAlive(this);
		}

		public virtual unsafe void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
		{
			// The cast requires the deformed object to be a ToothPart; any other ViewerObject
			// throws InvalidCastException.
			VisualizeUndercutsOnBottom((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
		}

		public Vec3? InsertionDirection
		{
			get
			{
				return m_insertionDirection;
			}
			set
			{
				// Without a jaw or its surgical guide data, the assignment is ignored and the old
				// direction is kept.
				if (GetJaw() != null && GetJaw().SurgicalGuideData != null)
				{
					// Null is accepted and stored. The design result part is hidden before the
					// undercuts are refreshed for the new direction.
					m_insertionDirection = value;
					ToothPart guideDesignResultPartForWorkingJaw = GuideDesignResultPartForWorkingJaw;
					if (guideDesignResultPartForWorkingJaw != null)
					{
						((ViewerObject)guideDesignResultPartForWorkingJaw).Visible = false;
					}
					ShowOrUpdateUndercuts();
				}
				else
				{
					System.GC.KeepAlive(this);
				}
			}
		}

		public override bool IsAvailableInImplantPlanning
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return true;
			}
		}

		public override bool IsAvailableInSurgicalGuideStandaloneMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return true;
			}
		}

		public UndoRedoControlInformation UndoRedoControlInformation
		{
			get
			{
				return m_undoRedoControlInformation;
			}
			set
			{
				m_undoRedoControlInformation = value;
			}
		}

		public bool AllowInsertionDirectionModifications
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Edits count as allowed only while an edit interface exists and carries no
				// disappear lock, whichever code placed that lock.
				ViewerObject disappearLock = m_insertionDirectionEditInterface;
				bool allowed = disappearLock != null && !disappearLock.HasDisappearLock();
				System.GC.KeepAlive(this);
				return allowed;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				// Allowing releases the lock this processor holds. Disallowing creates a lock only
				// if none is held and an interface exists, so repeated false assignments never
				// stack locks.
				if (value)
				{
					ViewerObject.DisappearLock disappearLock = m_insertionDirectionEditInterfaceDisappearLock;
					if (disappearLock != null)
					{
						((System.IDisposable)disappearLock).Dispose();
						m_insertionDirectionEditInterfaceDisappearLock = null;
					}
				}
				else if (m_insertionDirectionEditInterfaceDisappearLock == null)
				{
					ViewerObject viewerObject = m_insertionDirectionEditInterface;
					if (viewerObject != (ViewerObject)null)
					{
						m_insertionDirectionEditInterfaceDisappearLock = new ViewerObject.DisappearLock(viewerObject);
					}
				}
			}
		}

		public override ImplantTypeCollection GetRequiredImplantTypes()
		{
			ImplantType[] implantTypes = new ImplantType[7]
			{
				ImplantType.Bone,
				ImplantType.BoneShort,
				ImplantType.Tissue,
				ImplantType.Metal,
				ImplantType.BoneAndTissue,
				ImplantType.SurgicalGuide,
				ImplantType.StandFortification
			};
			System.GC.KeepAlive(this);
			return new ImplantTypeCollection(implantTypes);
		}

		public virtual AsyncOperationWatchDog WatchDog
		{
			get
			{
				return m_WatchDog;
			}
			set
			{
				m_WatchDog = value;
			}
		}

		public override SurgicalGuideData.SurgicalGuideDesignInformationManipulator GetGuideDesignInformation(Jaw jaw)
		{
			// The fixation guide processor overrides this to read FixationGuideDesignInformation
			// instead. Returns null when the jaw or its guide data is missing.
			if (jaw != null && jaw.SurgicalGuideData != null)
			{
				SurgicalGuideData.SurgicalGuideDesignInformationManipulator surgicalGuideDesignInformation = jaw.SurgicalGuideData.SurgicalGuideDesignInformation;
				System.GC.KeepAlive(this);
				return surgicalGuideDesignInformation;
			}
			System.GC.KeepAlive(this);
			return null;
		}

		public override bool IsUsedForBoneReductionGuideDesign
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Depends on whether the current jaw requests bone reduction, so the value can
				// change between calls.
				return GetIsBoneReductionRequested(GetJaw());
			}
		}

		protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return false;
			}
		}

		public ToothPart SelectedBottomBaseMesh
		{
			get
			{
				return _selectedBottomBaseMesh;
			}
		}

		protected void OnInsertionDirectionEditInterfaceModificationDone(InsertionDirectionEditInterface itfs, Tooth tooth)
		{
			// Ignores the call when the interface is disposed or has no teeth, or when no tooth is
			// given. Otherwise the tooth's direction, possibly null, goes through the
			// InsertionDirection setter so its jaw check and undercut refresh apply.
			if (itfs != null && !itfs.IsDisposedViewerObject && itfs.Teeth != null && itfs.Teeth.Count != 0 && tooth != null)
			{
				Vec3? insertionDirection = itfs.GetCurrentInsertionDirectionForTooth(tooth);
				InsertionDirection = insertionDirection;
				System.GC.KeepAlive(this);
			}
			else
			{
				System.GC.KeepAlive(this);
			}
		}

		protected Vec3? GuessInitialInsertionDirectionBasedOnToothParts(ToothPartTypeCollection tpc)
		{
			// Axes are summed over all applicable teeth and normalized at the end. For example,
			// (0,0,1) and (0,1,0) sum to (0,1,1), which normalizes to about (0,0.707,0.707).
			Vec3 direction = Vec3.Zero;
			foreach (Tooth applicableTooth in ApplicableTeeth)
			{
				ToothPart configPart = null;
				ImplantConfig implantConfig = null;
				if (applicableTooth.ImplantConfigSetup != null)
				{
					DentalData.ImplantLibraryUtility.ImplantConfigSet topMost = applicableTooth.ImplantConfigSetup.TopMost;
					if (topMost != null && topMost.ToothPartLoadedFromThisConfig != null && tpc.Contains(topMost.ToothPartLoadedFromThisConfig.PartType))
					{
						configPart = topMost.ToothPartLoadedFromThisConfig;
						implantConfig = topMost.ImplantConfig;
					}
				}
				// A top-most library config whose part type is in tpc and whose secondary
				// connection matrix is set and not identity supplies the tooth's axis from the
				// library. The tooth's own parts are then skipped by the continue.
				if (configPart != null && implantConfig != null && implantConfig.SelectedMatrixToSecondaryConnection.HasValue)
				{
					Matrix4 secondaryConnection = implantConfig.SelectedMatrixToSecondaryConnection.Value;
					if (!secondaryConnection.isIdentity)
					{
						Vec3? libraryAxis = configPart.AxisOcclusalFromLibrary(implantConfig, true);
						// A missing library axis contributes the default Vec3 value.
						Vec3 libraryAxisValue = libraryAxis.GetValueOrDefault();
						direction += libraryAxisValue;
						continue;
					}
				}
				foreach (ToothPart part in applicableTooth.GetAllPartsByType(tpc))
				{
					Vec3 axisOcclusal = part.AxisOcclusal;
					// NaN, infinite or zero occlusal axes are skipped so they do not distort the
					// sum.
					if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector)
					{
						direction += axisOcclusal;
					}
				}
			}
			// Opposite axes can cancel to zero length. In that case, or when there are no usable
			// axes, null is returned instead of normalizing a zero vector.
			if (direction.SquareLength > 0.0)
			{
				direction.Normalize();
				System.GC.KeepAlive(this);
				return direction;
			}
			return null;
		}

		private ToothPartTypeCollection ApplicableBaseMeshTypesForBottomGeneration
		{
			get
			{
				// Built on each access from jaw scan data types and base mesh types; HideUndercuts
				// uses it to choose which parts lose the undercut texture.
				ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.ScanDataOfJaw.Join(ToothPartType.ExtractedBaseMesh);
				toothPartTypeCollection.Add(ToothPartType.BaseMesh);
				toothPartTypeCollection.Add(ToothPartType.ExtractedGingivaSurface);
				toothPartTypeCollection.AddRange(ToothPartTypeCollection.BaseMeshPartTypesForBoneSupportedSurgicalGuides);
				System.GC.KeepAlive(this);
				return toothPartTypeCollection;
			}
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// When disposing is true, DisposeManagedResources runs and the finally block calls
			// base.Dispose(true); the return keeps the path below from also running. Both paths
			// call bdny before the base disposal.
			if (disposing)
			{
				try
				{
					DisposeManagedResources();
					return;
				}
				finally
				{
					base.Dispose(true);
				}
			}
			try
			{
				bdny();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
