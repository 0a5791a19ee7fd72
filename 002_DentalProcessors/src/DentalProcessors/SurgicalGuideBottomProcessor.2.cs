/*
 * Sets up the surgical-guide bottom processor. The constructor sets license module 34, the control
 * type, null native pointers and the async settings, and the overrides declare which part types
 * are required, read, modified and forbidden. Applicability rejects planning on the moving jaw
 * alone. The insertion direction is either guessed from the occlusal axes of the applicable teeth
 * or taken from the edit interface once editing is done, and SetViewFromInsertionDirection turns
 * the view to look along it. Freeform deformations in the viewer are routed to undercut
 * visualization, and Dispose frees native resources before base disposal.
 */
using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantLibraryUtility;
using DentalHelperLib;
using DentalProcessors.Properties;

namespace DentalProcessors
{
	public partial class SurgicalGuideBottomProcessor : IProcessor, IOnViewerFreeformDeformationHandlerManaged, IProcessorWithWatchDog
	{
		// 0: not yet checked, 1: access denied, 2: access granted
		private static int s_forbiddenPartsDongleState;

		public SurgicalGuideBottomProcessor()
		{
			m_WatchDog = null;
			// The flag stays true until every assignment has succeeded. If one throws, the finally
			// block calls base.Dispose(true) before the exception propagates.
			bool bCaughtException=true;
			try
			{
				//Initialize member variables.
				m_DongleModuleID = 34;
				ControlTypeName = "DentalProcessorControls.SurgicalGuide.SurgicalGuideBottomProcessorControl";
				JawMovementAllowed = false;
				MultithreadAction = false;
				m_RunOnLowerJaw = null;
				m_insertionDirectionEditInterface = null;
				m_insertionDirectionEditInterfaceDisappearLock = null;
				m_DistanceToAntagonistVisualizationLock = null;
				unsafe
				{
					// Native pointers start at zero, meaning no mesh and no handler is held yet.
					m_UndercutVisualizationHelperMesh = (IMesh *)0;					
					
					m_JawScanMeshForCollisionDetection = (IMesh *)0;
                    
					UndoRedoControlInformation = null;
					
					m_OnViewerFreeformDeformationHandler = (OnViewerFreeformDeformationHandlerNative *)0;
				}
				// Cancel is allowed, no busy control is shown, and modified parts are not rendered
				// as copies while the action runs.
				AsyncSettings.EnableCancel = true;
				AsyncSettings.ShowBusyControlWhileRunning = false;
				AsyncSettings.RenderCopiesForModifiedParts = false;

				bCaughtException = false;
			}
			finally
			{
				if (bCaughtException)
				{
					base.Dispose(true);
				}
			}
		
		}

		protected static string MetaDataKeyForUndercutVisualizationHelperMesh = "SurgicalGuideBottom_UndercutVisualizationHelperMesh";

		public override ToothPartTypeCollection GetRequiredParts()
		{
			return new ToothPartTypeCollection(ToothPartType.ToothPartTypeTorpantWithScannedData, ToothPartType.ToothPartTypeSurgicalGuideImplantPlanning);
		}

		public override ToothPartTypeCollection GetInputParts()
		{
			#region Multi Pillar Connector
			// The insertion direction, available implant types and anatomy file information are
			// joined with the jaw's scan data part types.
			return new ToothPartTypeCollection(ToothPartType.ToothPartTypeInformationInsertionDirection, ToothPartType.ToothPartTypeINformationAvailableImplantTypes, ToothPartType.ToothPartTypeInformationAnatomyFile).Join(ToothPartTypeCollection.ScanDataOfJaw);
			#endregion

		}

		public override ToothPartTypeCollection GetModifiedParts()
		{
			// The anatomy file information is both read as input and listed here as modified.
			return new ToothPartTypeCollection(ToothPartType.ToothPartTypeSurgicalGuideBottom, ToothPartType.ToothPartTypeSurgicalGuideBottomUndercutVisualizationHelper,ToothPartType.ToothPartTypeSurgicalGuideProcessedScan, ToothPartType.ToothPartTypeInformationAnatomyFile);
		}

		public override ToothPartTypeCollection GetForbiddenParts()
		{
			// Same denied-first, three-state pattern as the other processors' checks, but with
			// this class's own static field. Once denied, every part type is forbidden for the
			// rest of the process.
			if (s_forbiddenPartsDongleState == 0)
			{
				s_forbiddenPartsDongleState = 1;
				if (!DongleActivatorToolSyncLoad.DongleActivatorCheckSyncT(34, 0))
				{
					Utils.ShowAccessError(34);
					return ToothPartTypeCollection.All;
				}
				s_forbiddenPartsDongleState = 2;
			}
			else if (s_forbiddenPartsDongleState == 1)
			{
				return ToothPartTypeCollection.All;
			}
			// Once access is granted, the guide top and the split bottom middle part are
			// forbidden.
			return new ToothPartTypeCollection(ToothPartType.ToothPartTypeSurgicalGuideTop,
				ToothPartType.ToothPartTypeSurgicalGuideSplitBottomMiddlePart);
		}
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
			// A definite false from the base always wins. Otherwise a base true or null passes
			// through, unless the moving jaw alone is selected for planning.
			bool? isApplicable = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
			if (isApplicable.HasValue && !isApplicable.Value) {
				return isApplicable;
			}

			//Checking for lower jaw's planning mode. Then we cannot derive at least the rest position based thickness estimation of the drill distance. (If the upper jaw based thickness approach would be solid, we would allow anyway to plan on the lower jaw)
			if (t.Jaw?.ImplantPlanningData != null) {
				if (t.Jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.MOVING_JAW) {
					return false;
				}
			}

			return isApplicable;
        }

		public override ConstructionParamCollection GetModifiedConstructionParameters()
		{
			return new ConstructionParamCollection(ConstructionParam.ConstructionParamIncludeAttributes,
				ConstructionParam.ConstructionParamCheckIntersectionWithAntagonist,
				ConstructionParam.ConstructionParamWantIncludeFaceMetaData,
				ConstructionParam.ConstructionParamWantIncludePartOfVertexMetaData,
				ConstructionParam.ConstructionParamWantIncludeVertexMetaData, ConstructionParam.ConstructionParamWantIncludeVertexMetaDataCenterOfMass);
		}

		protected InsertionDirectionEditInterface m_insertionDirectionEditInterface;

		public void SetViewFromInsertionDirection()
		{
			// Acts only when an edit interface and a scene exist, a direction is known, and
			// modifications are allowed, meaning the interface has no disappear lock.
			if (m_insertionDirectionEditInterface!=null && GetScene()!=null)
			{
				if (InsertionDirection != null && AllowInsertionDirectionModifications)
				{
					Vec3 center;
					// The box is the union of the bounding boxes of all input and modified parts.
					// If it stays empty, the view is left unchanged.
					ABox3 aBox = new ABox3();
					List<ToothPart> parts = GetAllPartsForInput(false);
					parts.AddRange(GetAllPartsToModify(false));
					foreach (ToothPart current in parts)
					{
						ABox3 boundingBox = current.BoundingBox;
						aBox.ExtendBy(boundingBox);
					}

					if (!aBox.IsEmpty)
					{
						Scene scene = GetScene();
						// The camera looks against the insertion direction, rotates about the box
						// center, zooms to the box and redraws immediately.
						scene.ViewDirection = (-InsertionDirection.Value);
						center = aBox.Center;
						scene.SetRotationCenter(center, false);
						scene.ZoomToBox(aBox);
						scene.EnforceDrawNow();
					}
				}
			}
		}
		protected unsafe IMesh* m_UndercutVisualizationHelperMesh;
		protected unsafe IMesh* m_JawScanMeshForCollisionDetection;
		protected const int UnderCutTexId = 2;
		protected bool? m_RunOnLowerJaw;
		public bool? RunOnLowerJaw
		{
			get
			{
				return m_RunOnLowerJaw;
			}
			set
			{
				m_RunOnLowerJaw = value;
			}
		}
        protected Vec3? m_insertionDirection;
        /// <summary>
        /// Has no setter. OnInsertionDirectionEditInterfaceModificationDone updates the backing
        /// field from the edit interface.
        /// </summary>
        public Vec3? InsertionDirection
		{
			get
			{
				return m_insertionDirection;
			}
		}

		public override bool IsAvailableInImplantPlanning
		{
			get
			{
				return true;
			}
		}

		public override bool IsAvailableInSurgicalGuideStandaloneMode
		{
			get
			{
				return true;
			}
		}
		protected DistanceToAntagonistVisualizationLock m_DistanceToAntagonistVisualizationLock;

		private UndoRedoControlInformation m_UndoRedoControlInformation;

		public UndoRedoControlInformation UndoRedoControlInformation
		{
			get
			{
				return m_UndoRedoControlInformation;
			}
            set
            {
                m_UndoRedoControlInformation = value;
            }
		}

		public bool AllowInsertionDirectionModifications
		{
			get
			{
				// Any disappear lock on the interface, including one not held by this processor,
				// makes this return false.
				return m_insertionDirectionEditInterface != null && 
				       !m_insertionDirectionEditInterface.HasDisappearLock ();
			}
			set
			{
				// Setting false creates at most one DisappearLock and keeps it, so repeated false
				// sets do not stack locks. Setting true disposes that lock. With no interface,
				// setting false does nothing.
				if (value)
				{
					if (m_insertionDirectionEditInterfaceDisappearLock != null)
					{
						m_insertionDirectionEditInterfaceDisappearLock.Dispose();
						m_insertionDirectionEditInterfaceDisappearLock = null;
					}
				}
				else if (m_insertionDirectionEditInterfaceDisappearLock==null && m_insertionDirectionEditInterface!=null)
				{
					m_insertionDirectionEditInterfaceDisappearLock = new ViewerObject.DisappearLock(m_insertionDirectionEditInterface);
				}
			}
		}

		public unsafe virtual void OnViewerFreeformDeformation(ViewerObject viewerObject, CVertex** pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, int nDeformedVertices)
		{
			// The cast throws InvalidCastException if the viewer object is not a ToothPart.
			VisualizeUndercutsOnBottom((ToothPart)viewerObject, pDeformedVertices_Which_May_Also_Be_Duplicate_Or_Removed_from_Mesh, nDeformedVertices);
		}

		protected ViewerObject.DisappearLock m_insertionDirectionEditInterfaceDisappearLock;

		public override ImplantTypeCollection GetRequiredImplantTypes()
        {
            return new ImplantTypeCollection(new[] { DentalData.ImplantType.Multipillar, DentalData.ImplantType.MultipillarAdapter, DentalData.ImplantType.Tidex, DentalData.ImplantType.Conex, DentalData.ImplantType.Regena, DentalData.ImplantType.Standard, DentalData.ImplantType.Ankylos });
        }

        protected AsyncOperationWatchDog m_WatchDog;

        /// <summary>
        /// With this property, the client (e.g. a workflow control implementing IAsyncProcessorClient) can set a watchdog object. 
        /// The processor can report progress and status regularly to trigger this watchdog. 
        /// If the watchdog times out, the caller should abort the member function that is executing this processor by the
        /// AsyncOperationProgressIndicationState.TimeoutState state. Informing the callder should be done by memory handles.
        /// The client should regularly check the message that comes from the asynchronous member function, whether the call has finished
        /// or aborted.
        /// </summary>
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

		protected void OnInsertionDirectionEditInterfaceModificationDone(InsertionDirectionEditInterface itfs, Tooth tooth)
		{
			// The direction is updated only when the interface is not disposed, has at least one
			// tooth, and a tooth is given. Otherwise the previous value stays.
			if (itfs != null && itfs.IsDisposedViewerObject==false && itfs.Teeth!=null && itfs.Teeth.Count != 0 && tooth!=null)
			{
				m_insertionDirection = itfs.GetCurrentInsertionDirectionForTooth(tooth);	
			}
		}
		/// <summary>
		/// Adds one direction per applicable tooth, then normalizes the sum. For example, axes
		/// (0,0,1) and (0,1,1) sum to (0,1,2), which normalizes to about (0,0.447,0.894). A zero
		/// sum, including the case of no applicable teeth, returns null.
		/// </summary>
		protected Vec3? GuessInitialInsertionDirectionBasedOnToothParts(ToothPartTypeCollection tpc)
		{
			Vec3 vec = Vec3.Zero;

			foreach(Tooth applicableTooth in ApplicableTeeth)
			{

				ImplantConfigSet firstImplantConfigSetFound = null;
				ImplantConfig implantConfigTopMostPart = null;
				
				ToothPart topMostPart = null;
				
				/* Insertion is still kept in default position if the above is null*/
				if (applicableTooth.ImplantConfigSetup != null)
				{
					firstImplantConfigSetFound = applicableTooth.ImplantConfigSetup.TopMost;
					
                    if (firstImplantConfigSetFound != null)
    				{
                        if (firstImplantConfigSetFound.ToothPartLoadedFromThisConfig != null)
                        {
                            if (tpc.Contains (firstImplantConfigSetFound.ToothPartLoadedFromThisConfig.PartType))
                            {
                                topMostPart = firstImplantConfigSetFound.ToothPartLoadedFromThisConfig;
                                implantConfigTopMostPart = firstImplantConfigSetFound.ImplantConfig;
                            }
                        }    
    				}
				}
				
				// If the topmost implant config loaded a part of a type in tpc, and its matrix to
				// the secondary connection is set and not the identity, that part's library
				// occlusal axis is used. A null axis adds zero, and the tooth's other parts are
				// skipped.
				if (topMostPart != null && implantConfigTopMostPart != null) {
					Matrix4? currentMatrixToSecondary = implantConfigTopMostPart.SelectedMatrixToSecondaryConnection;

					if (currentMatrixToSecondary.HasValue) {
						Matrix4 mat = currentMatrixToSecondary.Value;
						if (!mat.isIdentity) {
							Vec3? v = topMostPart.AxisOcclusalFromLibrary(implantConfigTopMostPart, true);
							vec += v.GetValueOrDefault();
							continue;
						}
					}
				}
			
				// Fallback: the occlusal axes of all the tooth's parts of those types are added,
				// skipping NaN, infinite and zero vectors.
				foreach (ToothPart part in applicableTooth.GetAllPartsByType(tpc))
				{
					Vec3 axisOcclusal = part.AxisOcclusal;
					if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector)
					{
						vec += axisOcclusal;
					}
				}
			}

			if (vec.SquareLength > 0.0)
			{
				vec.Normalize();
				return vec;
			}
			return null;
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// Native resources are freed first, and the finally block makes base disposal run
				// even if freeing throws.
				FreeNativeResources();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		protected unsafe OnViewerFreeformDeformationHandlerNative* m_OnViewerFreeformDeformationHandler;
	}
}
