using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using HelperOnTheFlyFreeformingNative;
using static HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative;
using System.Linq;
using DentalHelperLib;
using DentalConfig;
using DentalData;
using DentalServices;
using DentalNesting;
using DentalBaseDotNet;
using DentalBase;
using DentalProcessors;


namespace HelperOnTheFlyFreeforming
{
	/// <summary>
	/// Per-tooth-part state for live reshaping: the active modes, the linked antagonist and
	/// min-thickness info, and the native deformation data this instance owns. Only Dispose(true)
	/// also releases the managed antagonist and min-thickness info; the finalizer releases the
	/// native data alone.
	/// </summary>
	public partial class TPInfoForOnTheFlyFreeforming : IDisposable
	{
		private ToothPart                                m_forTP;

		//Pointer to the HelperOnTheFlyTPData instance held for this instance to handle all the on-the-fly changes for this tooth part
		unsafe private HelperOnTheFlyTPData*             m_TPMeshData;
		
		//Indicates that a following re-initialization for this tooth part is required
		private bool                                    m_RequireDeformationUpdate;
		
        //Attention, usefull details regarding threading concerning the use of "HelperOnTheFlyFreeformingNative.dll" code:
        // "HelperOnTheFlyFreeformingNative.dll" does not use the global singleton PackageManager together with an active AggregatorGeometry holding the private copies for our Viewer and FEM Manager.
        // The exchange of the original mesh in "Services.Dll" is done as a local mechanism residing in "HelperOnTheFlyFreeformingNative.dll".
        // Therefore, the Dispose methods of this class and also the Dispose method of "HelperOnTheFlyForNative" has to be called from the main OpenGL thread.
        // Otherwise exceptions or crashes may occur by accessing non-shared invalid resources due to the locality of this dll.

        private bool?               m_OrthoPlanningMode; //If null: not set, If true: OrthoMode, If false: RestaurativePlaningMode
        
        private OnTheFlyActingState m_ActingState_Abrasion;
        private float               m_currentAbrasionRatio;
        private float               m_newAbrasionRatio;
                
        private OnTheFlyActingState m_ActingState_SpecialScaling;      

        private OnTheFlyActingState m_ActingState_FeatureDeform;
        private bool                m_FeatureDeform_DelayedInitRequired;
        private Vec3                m_MouseCollisionPointInViewDir_Last;
        private int                 m_ActingFeatureLabel;
        private int                 m_OppositeActingFeatureLabel;

        unsafe private Freeforming* m_ViewerFreeformingInfo;
        
        //Optional pointer containing the TPInfoForOnTheFlyFreeforming class instance held for the symmetric tooth part of this instance including deformation data and mirrorM
        //This instance is held for optional and generic usage e.g. by HelperOnTheFlyFreeforming.FeatureDeform
        //Because the update of the member "m_NormedDoubleDeformationMesh" in HelperOnTheFlyTPData is rather costly this instance should be updated only in certain cirumstances like on initialization of the current acting mode,
        //or when the mirroring data of the spapshot is changed, or when explicitly requested.
        private TPInfoForOnTheFlyFreeforming m_SymmetricalTPI;
        private bool                         m_SymmetryDataInSynch;
        
        //Tooth part interaction info for antagonists
        private OnTheFlyActingState                  m_ActingState_DeformationWithAntagonist;
        private OnTheFlyMode_DeformWithAntagonist    m_Mode_DeformationWithAntagonist;
        private OnTheFlyAntagonistInfo               m_GivenToothAsAntagonistInfo;
        
        //Contains all data of antagonists in this instance if i.e. the given tooth is a model for a scan, depending on the current settings m_IndexOfRelevantAntagonist.
        //This list is only stored in this instance itself not in the instance of the according antagonist.
        private List<OnTheFlyAntagonistInfo>         m_AllPossibleAntagonistsInfo;
        
        // Lists of antagonists to support to abrasion facets reference surface determination including own facets if from same table
        // Orientation of virtually moved artificial marker antagonist is made to match the incisal to spot placent direction, beside these restictions there is not restriction on offset and rotation
        // In this variant no restriction for abrasion of the marker artificial antagonist is present, therefore there will be also facets in the marker
        private List<OnTheFlyAntagonistInfo>         m_AbrasionFacetsReferenceAntagonistsInfo_Static;
        private List<OnTheFlyAntagonistInfo>         m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic;
        private bool                                 m_DeformAndCutDynamicallyActuated;
        
        //Tooth part interaction info for min thickness markers
        private OnTheFlyActingState  m_ActingState_DeformationWithMinThickness;
		
		//Only used if the given ToothPart is a crown on itself supporting demanding min thickness markers
		private OnTheFlyAntagonistInfo m_GivenToothMinThicknessInfo;

        //If we are in context of undo or redo operations the references stored for anatagonists may not be valid. Therefore the validity to range has to dfeined up for clarification which neighbouring situation shall be acquired for the undo or redo data processing in example.
        private bool    m_ReferencesValidAfterUndoRedo;

        // Constructor and destructors

        unsafe public TPInfoForOnTheFlyFreeforming(ToothPart forTP, bool? orthoPlanningMode)
        {
            // m_ReferencesValidAfterUndoRedo is first cleared here and then set again at the end,
            // so a new instance starts with valid references.
            m_SymmetricalTPI = null;
            m_SymmetryDataInSynch = false;

            m_ReferencesValidAfterUndoRedo = false;

            m_forTP = forTP;

            m_TPMeshData = null;
            
            m_OrthoPlanningMode = orthoPlanningMode;

            m_ActingState_Abrasion = OnTheFlyActingState.ToothPartActingState_Inactive;
            m_currentAbrasionRatio = 0.0f;
            m_newAbrasionRatio = 0.0f;

            m_ActingState_SpecialScaling = OnTheFlyActingState.ToothPartActingState_Inactive;
                        
            m_ActingState_FeatureDeform = OnTheFlyActingState.ToothPartActingState_Inactive;
            // Starts true so that the first mouse event after construction performs the delayed
            // setup.
            m_FeatureDeform_DelayedInitRequired = true;
            // NaN marks that no mouse collision point has been recorded yet.
            m_MouseCollisionPointInViewDir_Last = Vec3.NaN;
            m_ActingFeatureLabel = 0;
            m_OppositeActingFeatureLabel = 0;

            m_ViewerFreeformingInfo = null;

            m_ActingState_DeformationWithAntagonist = OnTheFlyActingState.ToothPartActingState_Inactive;
            m_Mode_DeformationWithAntagonist = OnTheFlyMode_DeformWithAntagonist.OnTheFlyMode_DeformWithAntagonist_Unspecified;
            m_GivenToothAsAntagonistInfo = null;
            
            m_AllPossibleAntagonistsInfo = null;
            
            m_AbrasionFacetsReferenceAntagonistsInfo_Static = null;
            m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic = null;
            m_DeformAndCutDynamicallyActuated = false;

            m_ActingState_DeformationWithMinThickness = OnTheFlyActingState.ToothPartActingState_Inactive;
            m_GivenToothMinThicknessInfo = null;
            
            m_ReferencesValidAfterUndoRedo = true;

            m_RequireDeformationUpdate = false;
        }
        

        ~TPInfoForOnTheFlyFreeforming()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// disposing = true releases managed and then native resources. false, from the finalizer,
        /// touches only the native data, because other managed objects may already be finalized.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                DisposeResources();
            else
                DisposeUnmanagedResource();
        }
        

        private void DisposeResources()
        {
            //First cleanup managed resources
            if (m_GivenToothAsAntagonistInfo != null)
            {
                m_GivenToothAsAntagonistInfo.Dispose();
                m_GivenToothAsAntagonistInfo = null;
            }
            
            if (m_GivenToothMinThicknessInfo != null)
            {
                m_GivenToothMinThicknessInfo.Dispose();
                m_GivenToothMinThicknessInfo = null;
            }
            
            //Then cleanup unmanaged resources
            DisposeUnmanagedResource();
        }
        
        unsafe private void DisposeUnmanagedResource()
        {
            //The deformation mesh information has to be released before removing the deformed mesh from the viewer
            HelperOnTheFlyTPData* pTempTPMeshData = m_TPMeshData;
            // The native data is reset and removed from the viewer before its memory is freed. The
            // field is then nulled, so a second Dispose or a later call sees no data and does
            // nothing.
            if(pTempTPMeshData != null)
            {
                //First we have to ensure that the temporary changes (deformation state and original mesh are reset)
                //Then the data can be reset to and corresponding to the original mesh
                HelperOnTheFlyTPData_RemoveMeshInfoFormViewerAndReset(pTempTPMeshData);
                // This releases memory with NativeMemory.Free, so m_TPMeshData must only ever hold
                // memory from NativeMemory allocation.
                NativeMemory.Free(pTempTPMeshData);
                m_TPMeshData = null;
            }
        }



        // General public methods
        

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool InitTPI_GivenToothAsAntagonist()
        {   
            // With no tooth part or no mesh, false is returned and any existing antagonist info is
            // left in place.
            if(m_forTP == null)
                return false;
            
            if(m_forTP.GetMesh() == null)
            {
                GC.KeepAlive(this);
                return false;
            }

            bool IsValid = true;

            //First clean up
            if(m_GivenToothAsAntagonistInfo != null)
            {
                m_GivenToothAsAntagonistInfo.Dispose();
                m_GivenToothAsAntagonistInfo = null;
            }
            
            // Relies on the enum order: any state above Inactive counts as taking part in
            // deformation with an antagonist.
            if(m_ActingState_DeformationWithAntagonist > OnTheFlyActingState.ToothPartActingState_Inactive)
            {
                m_GivenToothAsAntagonistInfo = new OnTheFlyAntagonistInfo();
                if(!m_GivenToothAsAntagonistInfo.Init(m_forTP, OnTheFlyAntagonistInfoType.OnTheFlyAntagonistInfoType_Tooth, this, 0.0, null, true))
                {
                    // A failed Init is logged with the tooth number and makes the result false.
                    IsValid = false;
                    string errTPNo = m_forTP.ToothNumberString;
                    ErrorReporting.AddSessionEvent("InitTPI_GivenToothAsAntagonist failed, for tooth: " + errTPNo);
                }
            }
            
            GC.KeepAlive(this);
            return IsValid;
        }
        

        public ToothPart ForToothPart
        {
            get { return m_forTP; }
        }
        

        /// <summary>
        /// A raw pointer owned by this instance. It may be null, and it becomes invalid once
        /// Dispose has run.
        /// </summary>
        unsafe public HelperOnTheFlyTPData *TPMeshData()
        {
            return m_TPMeshData;
        }
        
        
        /// <summary>
        /// Does nothing when no native data exists.
        /// </summary>
        unsafe public void UpdateTPInViewer([MarshalAs(UnmanagedType.U1)] bool defaultUpdate)
        {
            HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData != null)
            {
                HelperOnTheFlyTPData_UpdateTPInViewer(tempData, defaultUpdate);
                GC.KeepAlive(this);
            }
        }
        
        
        /// <summary>
        /// Does nothing when no native data exists.
        /// </summary>
        unsafe public void ResetToReference()
        {
            HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData != null)
            {
                HelperOnTheFlyTPData_ResetToReference(tempData);
                GC.KeepAlive(this);
            }
        }

        
        #region Self intersection corrections
        
        
        /// <summary>
        /// Repair runs only when the deformation result reports intersections. The backup is
        /// removed before the repair and stored again afterwards, so the stored backup holds the
        /// repaired state even when some intersections remain.
        /// </summary>
        public void CheckAndCorrectSelfIntersections()
        {
            if(m_forTP != null)
            {
                if(DeformationResultHasSelfIntersections())
                {
                    //Store as backup before potential problem
                    m_forTP.Backup_RemoveCurrent();
                
                    int meshID = 0;
                    int maxIterationsPerRun = Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersectionsMaxIterations;
                    int maxNrRuns = Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersectionsMaxRuns;

                    int runIndex = 0;
                    // After the overall check, only mesh 0 is checked and repaired. There are at
                    // most maxNrRuns runs, each limited to maxIterationsPerRun, and the loop stops
                    // early once mesh 0 is clean. Example: with 3 runs allowed and a clean result
                    // after the second run, the third run is skipped.
                    if(DeformationResultHasSelfIntersections(meshID))
                    {
                        do
                        {
                            // The limit is tested before each run, so a configured run count of 0
                            // or less means no repair is tried.
                            if(runIndex >= maxNrRuns)
                                break;
                            
                            RemoveSelfIntersections(meshID, maxIterationsPerRun);
                            runIndex++;
                            
                        } while(DeformationResultHasSelfIntersections(meshID));
                    }
                    
                    // The user is told only when intersections are still left after every allowed
                    // run and the setting asks for it.
                    if(DeformationResultHasSelfIntersections(meshID) && Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections_ShowNotificationIfSomeAreLeft)
                    {
                        string composedMessage = ConfigBase.Translation["OnTheFly.CheckAndCorrectSelfIntersections"] + "  Tooth: " + m_forTP.ToothNumberString;
                        string captionString = ConfigBase.Translation["OnTheFly.CheckAndCorrectSelfIntersections.Title"];
                        
                        DentalGUIHelper.SolverenNotification.Show(composedMessage, captionString, true);
                    }
                    
                    m_forTP.Backup_StoreData(true);
                }

                GC.KeepAlive(this);
            }
        }
        
        
        /// <summary>
        /// Returns true when the mesh is free of intersections after at most maxNRuns repair runs.
        /// Without native data it also returns true, because the check then reports no
        /// intersections.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool TryCorrectSelfIntersections(int meshID, int maxNRuns, int maxIterations)
        {
            int runIndex = 0;
            if(DeformationResultHasSelfIntersections(meshID))
            {
                do
                {
                    if(runIndex >= maxNRuns)
                        break;
                    
                    RemoveSelfIntersections(meshID, maxIterations);
                    runIndex++;
                    
                } while(DeformationResultHasSelfIntersections(meshID));
            }
            
            if(DeformationResultHasSelfIntersections(meshID))
                return false;
            else
                return true;
        }
        

        /// <summary>
        /// Returns false when there is no native data, so "no intersections" cannot be told apart
        /// from "nothing to check".
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool DeformationResultHasSelfIntersections()
        {             
            HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData == null)
                return false;
			
			bool verdict = HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(tempData);
			GC.KeepAlive(this);
            return verdict;
        }
        
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool DeformationResultHasSelfIntersections(int meshID)
        {           
            HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData == null)
                return false;
			
			bool verdict = HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(tempData, meshID);
			GC.KeepAlive(this);
            return verdict;
        }
        
        
        /// <summary>
        /// Returns true only when the native repair reports no intersections left. Any other
        /// status, or missing native data, gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool RemoveSelfIntersections(int meshID, int maxIterations)
        {
			HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData == null)
				return false;
			
			if(HelperOnTheFlyTPData_RemoveSelfIntersections(tempData, meshID, maxIterations) == HelperOnTheFlySelfIntersectionsStatus.HelperOnTheFlySelfIntersectionsStatus_NoIntersectionsLeft)
			{
				GC.KeepAlive(this);
				return true;
			} else
				return false;
        }
                
        #endregion


        #region Interactive abrasion

        public OnTheFlyActingState ActingState_Abrasion
        {
            get { return m_ActingState_Abrasion; }
            set { m_ActingState_Abrasion = value; }
        }
        
        
        public float NewAbrasionRatio
        {
            set { m_newAbrasionRatio = value; }
        }
        
        
        public float CurrentAbrasionRatio
        {
            get { return m_currentAbrasionRatio; }
            set { m_currentAbrasionRatio = value; }
        }
        
        
        #endregion


        #region Special scaling

        public OnTheFlyActingState ActingState_SpecialScaling
        {
            get { return m_ActingState_SpecialScaling; }
            set { m_ActingState_SpecialScaling = value; }
        }


        #endregion

        
        #region Interactive local deformation with mouse interaction
        
        public OnTheFlyActingState ActingState_FeatureDeform
        {
            get { return m_ActingState_FeatureDeform; }
            set { m_ActingState_FeatureDeform = value; }
        }
        
        
        public bool FeatureDeform_DelayedInitRequired
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_FeatureDeform_DelayedInitRequired; }
            
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_FeatureDeform_DelayedInitRequired = value; }
        }
        
        
        /// <summary>
        /// Records the vertex under the mouse as the start of a local deformation. The flag is
        /// cleared on entry and set again only on a hit. The native setup happens on a later mouse
        /// event, so a result of false always leaves the flag cleared.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Init_FeatureDeformation_WithMouseClick()
        {
            //The acutal initialization is done lazyly when the first deformation mouse event will be processed so this flag is cleard and respected on mouse event processing
            //This is done to avoid possible invalid view and viewer projection matrices set by the glControl object calling this function in this context here, because setting this matrices may be too late and taken from unsynchronous source e.g. late next repaint event
            m_FeatureDeform_DelayedInitRequired = false;

            //Exit quickly if there is no active feature
            if(m_ActingState_FeatureDeform < OnTheFlyActingState.ToothPartActingState_Unselected)
                return false;

            if(m_TPMeshData == null)
                return false;

            // Interactive deform if there is a mouse interaction
            // Get acting vertex basing on last intersection
            if(m_forTP == null || m_forTP.Scene == null)
            {
                GC.KeepAlive(this);
                return false;
            }
            
            // Without a viewer that has recent mouse events, the state stays unchanged and false
            // is returned.
            if(Viewer.ViewerWithLastMouseEvents != null)
            {
                    ObjectPartInfo intersect = m_forTP.findRayIntersection(Viewer.ViewerWithLastMouseEvents.MouseRay);
                    if(intersect != null)
                    {
                        HelperOnTheFlyTPData* tempData = m_TPMeshData;
                        // The native data keeps a raw pointer to this vertex, so it is valid only
                        // while the tooth part's current mesh is alive.
                        CVertex* ptrCVertex = (CVertex*)intersect.Vertex.GetVertex();
                         HelperOnTheFlyTPData_StoreMouseSelectionAndDecodingPlane(tempData,ptrCVertex);

                        m_ActingState_FeatureDeform = OnTheFlyActingState.ToothPartActingState_Selected;
                        //Stored to be lazy passed on one of the next deform events
                        m_FeatureDeform_DelayedInitRequired = true;

                        Vec3 coordVect = m_forTP.GetCenter();
                        
                        // The plane faces the viewer and passes through the tooth center. Its
                        // intersection with the mouse ray is kept as the last collision point in
                        // the view direction.
                        Vec3 viewingDirection = -Viewer.ViewerWithLastMouseEvents.MouseRay.Direction;
                        CPlane intersPlane = new CPlane(viewingDirection, coordVect);

                        Ray mouseRayWorld = Viewer.ViewerWithLastMouseEvents.MouseRay;
                        mouseRayWorld.Intersect(intersPlane, ref m_MouseCollisionPointInViewDir_Last);

                        GC.KeepAlive(this);
                        return true; //Intersection point ist given
                    } else
                    {
                        HelperOnTheFlyTPData* tempData = m_TPMeshData;
                         HelperOnTheFlyTPData_StoreMouseSelectionAndDecodingPlane(tempData,null);
                        m_ActingState_FeatureDeform = OnTheFlyActingState.ToothPartActingState_Unselected;
                        return false;
                    }
            }

            GC.KeepAlive(this);
            return false;
        }
        
        
        #endregion


        #region Implementation of member functions for usage with abrasion mode with antagonist corrected abrasion
        
        
        /// <summary>
        /// A costly native update is behind this reference, so it should be refreshed only when a
        /// mode is initialized, the mirroring data changes or a refresh is requested.
        /// </summary>
        public TPInfoForOnTheFlyFreeforming SymmetricalTPI
        {
            get { return m_SymmetricalTPI; }
            set { m_SymmetricalTPI = value; }
        }
        
        
        public bool SymmetryDataInSynch
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_SymmetryDataInSynch; }
            
            [param: MarshalAs(UnmanagedType.U1)]
            set { m_SymmetryDataInSynch = value; }
        }
        
        
        public OnTheFlyActingState ActingState_DeformationWithAntagonist
        {
            get                         { return m_ActingState_DeformationWithAntagonist; }
            set                         { m_ActingState_DeformationWithAntagonist = value; }
        }
        
        
        public OnTheFlyMode_DeformWithAntagonist Mode_DeformationWithAntagonist
        {
            get                         { return m_Mode_DeformationWithAntagonist; }
            set                         { m_Mode_DeformationWithAntagonist = value; }
        }

        
        /// <summary>
        /// This list is held only by this instance and not by the antagonist instances it
        /// describes.
        /// </summary>
        public List<OnTheFlyAntagonistInfo> AllPossibleAntagonistsInfo
        {
            get { return m_AllPossibleAntagonistsInfo; }
            set { m_AllPossibleAntagonistsInfo = value; }
        }
        
        
        public OnTheFlyAntagonistInfo GivenToothMinThicknessInfo
        {
            get { return m_GivenToothMinThicknessInfo; }
        }
        
        
        public OnTheFlyAntagonistInfo GivenToothAsAntagonistInfo
        {
            get { return m_GivenToothAsAntagonistInfo; }
        }

        
        public List<OnTheFlyAntagonistInfo> AbrasionFacetsReferenceAntagonistsInfo_Static
        {
            get { return m_AbrasionFacetsReferenceAntagonistsInfo_Static; }
            set { m_AbrasionFacetsReferenceAntagonistsInfo_Static = value; }
        }
        
        
        public List<OnTheFlyAntagonistInfo> AbrasionFacetsReferenceAntagonistsInfo_Dynamic
        {
            get { return m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic; }
            set { m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic = value; }
        }
        
        
        #endregion


        #region Implementation of member functions for virtual deforming with min. thickness
        
        
        public OnTheFlyActingState                   ActingState_DeformationWithMinThickness
        {
            get                         { return m_ActingState_DeformationWithMinThickness; }
            set                         { m_ActingState_DeformationWithMinThickness = value; }
        }

        
        
        #endregion


        #region Handling of references after undo or redo
        /// <summary>
        /// Returns the part that acts as the min-thickness marker for refTP, or null. By default
        /// this is the upper thickness marker. When alternative markers are allowed, the marker
        /// type is taken from the crown type and Undefined yields null.
        /// </summary>
        public static ToothPart GetMinThicknessMarkerPart(ToothPart refTP)
        {
            if (refTP == null)
                return null;

            Tooth refTooth = refTP.Tooth;
            if (refTooth == null)
                return null;

            ToothPartType antagonistType = ToothPartType.UpperThicknessMarker;

            bool allowAlternativeMarker = false;
            bool orthoOrPreoperativeMode = Config.ApplicationSettings.SolverenOrthoMode || Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode;
            // The first configured (non-null) setting in this chain decides. When both are unset,
            // being in ortho or preoperative planning mode decides.
            if (Config.ApplicationSettings.OnTheFlyConsiderAlternativeMinThicknessMarkers ?? Config.ApplicationSettings.VirtualPreparationAllowUseMinThicknessMarkerForLibraryModelOrAnatomicPontic ?? orthoOrPreoperativeMode)
            {
                allowAlternativeMarker = true;
                antagonistType = MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForCrownType(refTooth, refTP.PartType);
                if (antagonistType == ToothPartType.Undefined)
                    return null;
            }

            ToothPart tpAntagonistMarker = refTooth[antagonistType];

            // Falls back to the segmented tooth only in ortho or preoperative mode with
            // auto-generation allowed, and never when refTP itself is a segmented part type.
            if (tpAntagonistMarker == null && allowAlternativeMarker && (Config.ApplicationSettings.SolverenOrthoMode || Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode) && Config.ApplicationSettings.VirtualPreparationAllowAutoGenerateMinThicknessMarkerForLibraryModelOrAnatomicPontic && !ToothPartTypeCollection.SegmentedToothPartTypesIncludingOrthoPlannedTooth.Contains(refTP.PartType))
                return GetSegmentedToothPart(refTP);
            else
                return tpAntagonistMarker;
        }


        /// <summary>
        /// For part types of an ortho restorative plan, the ortho segmented tooth is preferred when
        /// it exists. Otherwise the first segmented part type found on the tooth is returned, which
        /// may be null.
        /// </summary>
        public static ToothPart GetSegmentedToothPart(ToothPart refTP)
        {
            if (refTP == null)
                return null;

            Tooth refTooth = refTP.Tooth;
            if (refTooth == null)
                return null;

            ToothPart tpSegmentedTooth = refTooth.GetPartByType(ToothPartTypeCollection.SegmentedToothPartTypes);
            ToothPart tpOrthoSegmentedTooth;

            //Special ortho part should be used when the planned tooth is selected
            if (refTooth != null && ToothPartTypeCollection.OrthoPartsForAnOrthoRestorativePlan.Contains(refTP.PartType))
            {
                tpOrthoSegmentedTooth = refTooth[ToothPartType.Ortho_SegmentedTooth];
                if (tpOrthoSegmentedTooth != null)
                    return tpOrthoSegmentedTooth;
            }

            return tpSegmentedTooth;
        }

        public bool ReferencesValidAfterUndoRedo
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_ReferencesValidAfterUndoRedo; }

            [param: MarshalAs(UnmanagedType.U1)]
            set { m_ReferencesValidAfterUndoRedo = value; }
        }
        
        
        /// <summary>
        /// Uses up the post-undo validity, and marks the stored own-tooth antagonist info as
        /// invalid so it gets rebuilt. The min-thickness info is left unchanged.
        /// </summary>
        public void MarkUndoRedoDone()
        {
            //The referene is used
            m_ReferencesValidAfterUndoRedo = false;
            
            //Updare the validity of antagonist data as stored
            if(m_GivenToothAsAntagonistInfo != null)
                m_GivenToothAsAntagonistInfo.InfoValid = false;
            
            GC.KeepAlive(this);
        }
        
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool InternalDataReferenceMeshTheSame()
        {
            HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData == null)
                return false;
            
            ToothPart tempForTP = m_forTP;
            if(tempForTP == null)
                return false;

			// Compares against the tooth part's current mesh. Without native data or a tooth part
			// the answer is false.
			bool verdict = HelperOnTheFlyTPData_ReferenceHasTheSameMesh(tempData, (IMesh*)tempForTP.GetMesh());
			GC.KeepAlive(this);
            return verdict;
        }
        
        
        /// <summary>
        /// Parts without a mesh are skipped.
        /// </summary>
        unsafe public static void CheckAndUpdateMetaData(ToothPart refTP)
        {
            if(refTP == null)
                return;
            
            IMesh* ptrMesh = (IMesh*)refTP.GetMesh();
            if(ptrMesh != null)
                HelperOnTheFlyNative.ValidateHelperOnTheFlyTPDataAndUpdateMetaData(ptrMesh);
        }

        
        /// <summary>
        /// No reinit is needed when there is no tooth part, or when the native data still
        /// references the current mesh and the vertices-changed flag is not 1. A missing flag
        /// counts as 0. Without native data a reinit is always reported.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AReinitIsRequired()
        {
            if(m_forTP == null)
                return false;
                
            if(InternalDataReferenceMeshTheSame())
            {
                //Following data remains valid also due to the fact that the reacurrency prevention would have failed if the meshes have not been the same.
                //This data will be newly build in case of a re-interpolation this to get a valid mapping of plane normals.
                //This flag is currently used by "HelperOnTheFlyFreeforming::GenericInteractionWithTP" when a reinit of referneces is going to be done.
                int? ret = m_forTP.GetMeshData_Int("OnTheFly_ReferenceMeshVerticesChanged");
                if(ret.GetValueOrDefault(0) != 1)
                    return false;
            }

            GC.KeepAlive(this);
            return true;
        }
        
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool InternalDataAreForSameMesh()
        {
            HelperOnTheFlyTPData* tempData = m_TPMeshData;
            if(tempData == null)
                return false;
            
            ToothPart tempForTP = m_forTP;
            if(tempForTP == null)
                return false;
            
            bool verdict = HelperOnTheFlyTPData_DataAreForSameMesh(tempData, (IMesh*)tempForTP.GetMesh());
            GC.KeepAlive(this);
            return verdict;
        }
        #endregion

        #region Some static helpers


        /// <summary>
        /// Uses the units digit of the tooth number: 13 gives 3 and counts as a front tooth, 14
        /// gives 4 and does not. A missing tooth gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ConsiderAsFrontTooth(ToothPart forTP)
        {
            if(forTP != null && forTP.Tooth != null)
                return (forTP.Tooth.ToothNumber % 10 < 4);
            
            return false;
        }
        
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ConsiderAsUpperTooth(ToothPart forTP)
        {
            // An unknown jaw (IsUpper is null) is treated as lower.
            if(forTP != null && forTP.Tooth != null)
                return forTP.Tooth.IsUpper.GetValueOrDefault();
            
            return false;
        }
        
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ConsiderAsCanineTooth(ToothPart forTP)
        {
            // Canine when the units digit is 3, for example 23.
            if(forTP != null && forTP.Tooth != null)
                return (forTP.Tooth.ToothNumber % 10 == 3);
            
            return false;
        }
        
        
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ConsiderAsPontic(ToothPart forTP)
        {
            if(forTP != null && forTP.Tooth != null)
                return LoadToothmodelProcessor.IsPontic(forTP.Tooth, true);
            
            return false;
        }
        
        
        /// <summary>
        /// Null when there is no tooth, no marker part or no marker mesh.
        /// </summary>
        unsafe public static IMesh *MinThicknessMeshFor(ToothPart forTP)
        {
            IMesh* meshToReturn = null;
            if(forTP != null && forTP.Tooth != null)
            {
                ToothPart ToothPartContainingAntagonist = GetMinThicknessMarkerPart(forTP);
                if(ToothPartContainingAntagonist != null && ToothPartContainingAntagonist.GetMesh() != null)
                    meshToReturn = (IMesh*)ToothPartContainingAntagonist.GetMesh();
            }
            
            return meshToReturn;
        }


        #endregion


        #region Other handlers

        public bool RequireDeformationUpdate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_RequireDeformationUpdate; }

            [param: MarshalAs(UnmanagedType.U1)]
            set { m_RequireDeformationUpdate = value;}
        }


        #endregion


        #region Helper members for init of tools
        
        
        /// <summary>
        /// Scales the configured cusp region size to this tooth. The default is multiplied by the
        /// relative X extent and the result is passed as a direction through
        /// "ToothModelInitialMatrix", so translation has no effect and only scale and rotation do.
        /// Example: default 0.5 with relative extent 1.2 gives (0.6, 0, 0), so 0.6 under the
        /// identity matrix and 1.2 under a uniform scale of 2. A null part returns the unscaled
        /// default.
        /// </summary>
        static private float ComputeRelativeCuspRegionSize(ToothPart forTP)
        {
            // Compute size factor depending on scaling options
            float defaultSize = (float)Config.ApplicationSettings.OnTheFlyCuspRegionSize;

            if(forTP == null)
                return defaultSize;
            
            float toothModelInitialExtendsX = ComputeRelativeToothModelInitialExtendsX(forTP);
            
            Vec3 initialCuspAddition = new Vec3(toothModelInitialExtendsX * defaultSize, 0, 0);

            Matrix4 instanceMatrix = forTP.GetMeshData_Matrix4("ToothModelInitialMatrix")??Matrix4.Identity;
            initialCuspAddition = instanceMatrix.MultDirMatrix(initialCuspAddition);
            
            return (float)initialCuspAddition.GetLength();
        }
        
        
        /// <summary>
        /// Same scheme as the cusp size, starting from the configured upper-jaw incisal surface
        /// size.
        /// </summary>
        static private float ComputeRelativeIncisalSurfaceSize(ToothPart forTP)
        {
            // Compute size factor depending on scaling options
            float defaultSize = (float)Config.ApplicationSettings.OnTheFlyIncisalSurfaceSizeUpperJaw;

            if(forTP == null)
                return defaultSize;
            
            float toothModelInitialExtendsX = ComputeRelativeToothModelInitialExtendsX(forTP);
            
            Vec3 initialCuspAddition = new Vec3(toothModelInitialExtendsX * defaultSize, 0, 0);

            Matrix4 instanceMatrix = forTP.GetMeshData_Matrix4("ToothModelInitialMatrix")??Matrix4.Identity;
            initialCuspAddition = instanceMatrix.MultDirMatrix(initialCuspAddition);
            
            return (float)initialCuspAddition.GetLength();
        }
        
        
        /// <summary>
        /// Same scheme as the cusp size, starting from the configured lower-jaw chewing surface
        /// size.
        /// </summary>
        static private float ComputeRelativeChewingSurfaceSize(ToothPart forTP)
        {
            // Compute size factor depending on scaling options
            float defaultSize = (float)Config.ApplicationSettings.OnTheFlyChewingSurfaceSizeLowerJaw;

            if(forTP == null)
                return defaultSize;
            
            float toothModelInitialExtendsX = ComputeRelativeToothModelInitialExtendsX(forTP);
            
            Vec3 initialCuspAddition = new Vec3(toothModelInitialExtendsX * defaultSize, 0, 0);

            Matrix4 instanceMatrix = forTP.GetMeshData_Matrix4("ToothModelInitialMatrix")??Matrix4.Identity;
            initialCuspAddition = instanceMatrix.MultDirMatrix(initialCuspAddition);
            
            return (float)initialCuspAddition.GetLength();
        }
        
        
        /// <summary>
        /// Ratio of this tooth model's initial X extent to the configured generic extent for its
        /// jaw and tooth position, for example 9.0 / 7.5 = 1.2. Preconditions: forTP.Tooth is not
        /// null and the units digit of the tooth number is 1 to 8, because it indexes the 8-entry
        /// arrays at digit - 1. A missing, wrongly sized or non-finite generic entry gives 1.0, and
        /// so does a generic value of 0. A missing "ToothModelInitialExtendsX" is read as 0 and
        /// gives 0 whenever the generic value is positive.
        /// </summary>
        static private float ComputeRelativeToothModelInitialExtendsX(ToothPart forTP)
        {
            // Compute size factor depending on scaling options
            float relativeSize = 1.0f;

            if(forTP == null)
                return 1.0f;

            int toothRowIndex = forTP.Tooth.ToothNumber % 10;
            double genericInitialExtendsX, currToothModelInitialExtendsX = forTP.GetMeshData_Double("ToothModelInitialExtendsX")??0.0;

            if(ConsiderAsUpperTooth(forTP))
            {
                if(Config.ApplicationSettings.UJGenericToothModelInitialExtendsX == null || Config.ApplicationSettings.UJGenericToothModelInitialExtendsX.Length != 8)
                    return 1.0f;
                
                genericInitialExtendsX = Config.ApplicationSettings.UJGenericToothModelInitialExtendsX[toothRowIndex-1];
            } else
            {
                if(Config.ApplicationSettings.LJGenericToothModelInitialExtendsX == null || Config.ApplicationSettings.LJGenericToothModelInitialExtendsX.Length != 8)
                    return 1.0f;
                
                genericInitialExtendsX = Config.ApplicationSettings.LJGenericToothModelInitialExtendsX[toothRowIndex-1];
            }

            if(genericInitialExtendsX >= 0 && !Double.IsNaN(genericInitialExtendsX) && !Double.IsInfinity(genericInitialExtendsX))
            {
                if(genericInitialExtendsX > 0)
                    relativeSize = (float)(currToothModelInitialExtendsX / genericInitialExtendsX);
                
                return relativeSize;
            }

            return 1.0f;
        }

        #endregion

    }

}
