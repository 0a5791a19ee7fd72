/*
 * Holds the on-the-fly freeforming state of one tooth part: a pointer to native mesh data, acting
 * states for abrasion, special scaling, feature deformation, deformation with an antagonist and
 * deformation with minimum thickness, and the antagonist info objects used by those modes.
 * Instance methods pass calls on to the native data when it exists and return false or do nothing
 * when it does not, calling GC.KeepAlive so the finalizer cannot free that data during a native
 * call. Self-intersection checks and repairs loop over these native calls, and the full correction
 * sits between two tooth-part backup calls. Static helpers classify a tooth by its number and jaw,
 * find the minimum-thickness marker part and its mesh, and scale configured region sizes by the
 * tooth model's initial extents. Disposal always frees the native data, but the antagonist info
 * objects are disposed only by an explicit Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using DentalProcessors;

namespace HelperOnTheFlyFreeforming {
    /// <summary>
    /// Owns the native block behind m_TPMeshData and the two given-tooth info objects. The
    /// finalizer frees only the native block, while Dispose also disposes those info objects.
    /// </summary>
    public class TPInfoForOnTheFlyFreeforming : IDisposable {
        // Core data

        // helper class for ToothPart, to Store Freeforming data for OnTheFlyFreeforming
        private ToothPart m_forTP;
        /// <summary>
        /// Native per-part mesh data. Every instance method checks it for null before use, and
        /// FreeNativeData destroys it, frees it and sets it back to null.
        /// </summary>
        private unsafe HelperOnTheFlyFreeformingNative.HelperOnTheFlyTPData* m_TPMeshData;

        private bool m_RequireDeformationUpdate;


        //////////////////////////////////////////////////////////////////////
        //      Tooth abrasion - from retrieve tooth models
        //
        private OnTheFlyActingState m_ActingState_Abrasion;
        /// <summary>
        /// Abrasion ratios start at zero. The new ratio can only be written from outside, through
        /// the set-only NewAbrasionRatio property.
        /// </summary>
        private float m_currentAbrasionRatio;
        private float m_newAbrasionRatio;

        private OnTheFlyActingState m_ActingState_SpecialScaling;

        //   Internal Feature Deformation                    OnTheFlyFreeforming_FeatureDeform
        private OnTheFlyActingState m_ActingState_FeatureDeform;
        /// <summary>
        /// Starts true, is cleared by Init_FeatureDeformation_WithMouseClick and is set again after
        /// a hit, so initialisation waits for the mouse button to be released.
        /// </summary>
        private bool m_FeatureDeform_DelayedInitRequired;

        /// <summary>
        /// NaN until a mouse click hits the tooth; after a hit it holds where the mouse ray meets a
        /// plane through the tooth center.
        /// </summary>
        private Vec3 m_MouseCollisionPointInViewDir_Last;
        private int m_ActingFeatureLabel;
        private int m_OppositeActingFeatureLabel;
        private unsafe Freeforming* m_ViewerFreeformingInfo;

        //   ObjectDeformation with a tooth model
        private OnTheFlyActingState m_ActingState_DeformationWithAntagonist;

        private OnTheFlyMode_DeformWithAntagonist m_Mode_DeformationWithAntagonist;

        // Antagonist handling based on the original model
        private OnTheFlyAntagonistInfo m_GivenToothAsAntagonistInfo;

        /// <summary>
        /// These antagonist lists stay null until a caller assigns them through their properties.
        /// </summary>
        private List<OnTheFlyAntagonistInfo> m_AllPossibleAntagonistsInfo;
        private List<OnTheFlyAntagonistInfo> m_AbrasionFacetsReferenceAntagonistsInfo_Static;
        private List<OnTheFlyAntagonistInfo> m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic;
        /// <summary>
        /// Starts false in the constructor.
        /// </summary>
        private bool m_DeformAndCutDynamicallyActuated;

        private OnTheFlyActingState m_ActingState_DeformationWithMinThickness;

        /// <summary>
        /// Created and disposed in the same way as m_GivenToothAsAntagonistInfo, and released only
        /// by DisposeManaged.
        /// </summary>
        private OnTheFlyAntagonistInfo m_GivenToothMinThicknessInfo;

        // do internal updated after Undo/Redo operations
        private bool m_ReferencesValidAfterUndoRedo;

        /// <summary>
        /// Every acting state starts as ShouldNotBeActingAtAll, no native data or antagonist info
        /// is attached, and references count as valid until MarkUndoRedoDone is called.
        /// </summary>
        public unsafe TPInfoForOnTheFlyFreeforming(DentalData.ToothPart forTP) {
            m_forTP = forTP;
            m_TPMeshData = null;
            m_ActingState_Abrasion = OnTheFlyActingState.ShouldNotBeActingAtAll;
            m_currentAbrasionRatio = 0f;
            m_newAbrasionRatio = 0f;
            m_ActingState_SpecialScaling = OnTheFlyActingState.ShouldNotBeActingAtAll;
            m_ActingState_FeatureDeform = OnTheFlyActingState.ShouldNotBeActingAtAll;
            m_FeatureDeform_DelayedInitRequired = true;
            m_MouseCollisionPointInViewDir_Last = Vec3.NaN;
            m_ActingFeatureLabel = 0;
            m_OppositeActingFeatureLabel = 0;
            m_ViewerFreeformingInfo = null;
            m_ActingState_DeformationWithAntagonist = OnTheFlyActingState.ShouldNotBeActingAtAll;
            m_Mode_DeformationWithAntagonist = OnTheFlyMode_DeformWithAntagonist.None;
            m_GivenToothAsAntagonistInfo = null;
            m_AllPossibleAntagonistsInfo = null;
            m_AbrasionFacetsReferenceAntagonistsInfo_Static = null;
            m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic = null;
            m_DeformAndCutDynamicallyActuated = false;
            m_ActingState_DeformationWithMinThickness = OnTheFlyActingState.ShouldNotBeActingAtAll;
            m_GivenToothMinThicknessInfo = null;
            m_ReferencesValidAfterUndoRedo = true;
            m_RequireDeformationUpdate = false;
        }

        /// <summary>
        /// The finalizer takes the Dispose(false) path, which releases only the native mesh block
        /// and leaves managed objects alone.
        /// </summary>
        ~TPInfoForOnTheFlyFreeforming() {
            Dispose(false);
        }

        /// <summary>
        /// Disposes both given-tooth info objects and nulls them, so a second call skips them. It
        /// then frees the native data.
        /// </summary>
        private void DisposeManaged() {
            if (m_GivenToothAsAntagonistInfo != null) {
                m_GivenToothAsAntagonistInfo.Dispose();
                m_GivenToothAsAntagonistInfo = null;
            }
            if (m_GivenToothMinThicknessInfo != null) {
                m_GivenToothMinThicknessInfo.Dispose();
                m_GivenToothMinThicknessInfo = null;
            }
            FreeNativeData();
        }

        /// <summary>
        /// The native block is destroyed first and then freed. The field is nulled afterwards, so a
        /// repeated call does nothing.
        /// </summary>
        private unsafe void FreeNativeData() {
            HelperOnTheFlyFreeformingNative.HelperOnTheFlyTPData* tpMeshData = m_TPMeshData;
            if (tpMeshData != null) {
                tpMeshData->Destroy();
                HelperOnTheFlyFreeformingNative.Free(tpMeshData);
                m_TPMeshData = null;
            }
        }

        /// <summary>
        /// Rebuilds the given-tooth antagonist info from this part's mesh. Returns false if there
        /// is no part or mesh, or if Init fails, and logs a session event in the last case.
        /// </summary>
        public unsafe bool InitTPI_GivenToothAsAntagonist() {
            if (m_forTP == null)
                return false;
            if (m_forTP.GetMesh() == null) {
                GC.KeepAlive(this);
                return false;
            }
            bool result = true;
            // Any earlier info is disposed first, so even when the acting state below blocks a
            // rebuild, no stale info stays behind.
            if (m_GivenToothAsAntagonistInfo != null) {
                m_GivenToothAsAntagonistInfo.Dispose();
                m_GivenToothAsAntagonistInfo = null;
            }
            // A new info is built only when the acting state's underlying value is not negative.
            // Otherwise the field stays null and the method still returns true.
            if (m_ActingState_DeformationWithAntagonist >= 0) {
                m_GivenToothAsAntagonistInfo = new OnTheFlyAntagonistInfo();
                if (!m_GivenToothAsAntagonistInfo.Init(m_forTP, OnTheFlyAntagonistInfoType.AnatomicPart, this, 0.0)) {
                    result = false;
                    DentalConfig.ErrorReporting.AddSessionEvent("InitTPI_GivenToothAsAntagonist failed, for tooth: " + m_forTP.ToothNumberString);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        public DentalData.ToothPart ForToothPart { get { return m_forTP; } }

        public unsafe HelperOnTheFlyFreeformingNative.HelperOnTheFlyTPData* TPMeshData() {
            return m_TPMeshData;
        }

        /// <summary>
        /// Does nothing while no native data is attached. onFirstInit is passed through unchanged.
        /// </summary>
        public unsafe void UpdateTPInViewer(bool onFirstInit) {
            if (m_TPMeshData != null) {
                m_TPMeshData->UpdateTPInViewer(onFirstInit);
                GC.KeepAlive(this);
            }
        }

        public unsafe void ResetToReference() {
            if (m_TPMeshData != null) {
                m_TPMeshData->ResetToReference();
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Compares the native data's reference mesh with the part's current mesh. It is false when
        /// either the native data or the part is missing.
        /// </summary>
        public unsafe bool InternalDataReferenceMeshTheSame() {
            if (m_TPMeshData == null)
                return false;
            if (m_forTP == null)
                return false;
            bool same = m_TPMeshData->ReferenceMeshTheSame((DentalBase.IMesh*)m_forTP.GetMesh());
            GC.KeepAlive(this);
            return same;
        }

        /// <summary>
        /// When the native data reports self-intersections, the current backup entry is removed,
        /// mesh 0 is repaired in passes, and a new backup entry is stored. A notification is shown
        /// only if intersections remain and the setting asks for it.
        /// </summary>
        public void CheckAndCorrectSelfIntersections() {
            if (m_forTP != null) {
                if (DeformationResultHasSelfIntersections()) {
                    m_forTP.Backup_RemoveCurrent();
                    int maxIterations = DentalData.Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersectionsMaxIterations;
                    int maxRuns = DentalData.Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersectionsMaxRuns;
                    int run = 0;
                    // The check runs before the counter, so the loop stops once the mesh is clean.
                    // With maxRuns = 3, at most three removal passes run.
                    while (DeformationResultHasSelfIntersections(0) && run++ < maxRuns)
                        RemoveSelfIntersections(0, maxIterations);

                    if (DeformationResultHasSelfIntersections(0) && DentalData.Config.ApplicationSettings.OnTheFlyCheckAndCorrectSelfIntersections_ShowNotificationIfSomeAreLeft) {
                        string title = DentalConfig.ConfigBase.Translation["OnTheFly.CheckAndCorrectSelfIntersections.Title"];
                        string message = DentalConfig.ConfigBase.Translation["OnTheFly.CheckAndCorrectSelfIntersections"] + "  Tooth: " + m_forTP.ToothNumberString;
                        DentalGUIHelper.SolverenNotification.Show(message, title, true);
                    }
                    m_forTP.Backup_StoreData(true);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns true when no self-intersections remain on the given mesh. With maxNRuns = 0 it
        /// only reports the current state and makes no removal pass.
        /// </summary>
        public bool TryCorrectSelfIntersections(int meshID, int maxNRuns, int maxIterations) {
            int run = 0;
            while (DeformationResultHasSelfIntersections(meshID) && run++ < maxNRuns)
                RemoveSelfIntersections(meshID, maxIterations);
            return !DeformationResultHasSelfIntersections(meshID);
        }

        /// <summary>
        /// Without a mesh ID, the native overload is asked. With no native data this reports no
        /// intersections, so correction is skipped.
        /// </summary>
        public unsafe bool DeformationResultHasSelfIntersections() {
            if (m_TPMeshData == null)
                return false;
            bool hasSelfIntersections = m_TPMeshData->HasSelfIntersections();
            GC.KeepAlive(this);
            return hasSelfIntersections;
        }

        public unsafe bool DeformationResultHasSelfIntersections(int meshID) {
            if (m_TPMeshData == null)
                return false;
            bool hasSelfIntersections = m_TPMeshData->HasSelfIntersections(meshID);
            GC.KeepAlive(this);
            return hasSelfIntersections;
        }

        /// <summary>
        /// Reports success only when the native removal returns 0. Any other return value, or
        /// missing native data, gives false.
        /// </summary>
        public unsafe bool RemoveSelfIntersections(int meshID, int maxIterations) {
            if (m_TPMeshData == null)
                return false;
            if (m_TPMeshData->RemoveSelfIntersections(meshID, maxIterations) == 0) {
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        public OnTheFlyActingState ActingState_Abrasion { get { return m_ActingState_Abrasion; } set { m_ActingState_Abrasion = value; } }
        public float NewAbrasionRatio { set { m_newAbrasionRatio = value; } }
        public OnTheFlyActingState ActingState_SpecialScaling { get { return m_ActingState_SpecialScaling; } set { m_ActingState_SpecialScaling = value; } }
        public OnTheFlyActingState ActingState_FeatureDeform { get { return m_ActingState_FeatureDeform; } set { m_ActingState_FeatureDeform = value; } }

        public bool FeatureDeform_DelayedInitRequired {
            get { return m_FeatureDeform_DelayedInitRequired; }
            set { m_FeatureDeform_DelayedInitRequired = value; }
        }

        /// <summary>
        /// Picks the tooth vertex under the mouse as the feature-deformation anchor. The
        /// delayed-init flag is cleared first, so an early return leaves it false.
        /// </summary>
        public unsafe bool Init_FeatureDeformation_WithMouseClick() {
            m_FeatureDeform_DelayedInitRequired = false;
            // A negative acting state, or missing native data, ends the method before any ray
            // cast.
            if (m_ActingState_FeatureDeform < 0)
                return false;
            if (m_TPMeshData == null)
                return false;

            // find the collision point on the tooth mesh
            DentalData.ToothPart tpThis = this.m_forTP;
            ObjectPartInfo opInfo;

            // The ray through the mouse position is tested against this part from a tiny positive
            // distance up to float.MaxValue, with default feature labels.
            opInfo = tpThis.findRayIntersection(((DentalBaseDotNet.Viewer)tpThis.Scene).MouseRay, 1.1754943508222875e-38, float.MaxValue, default(FeatureLabel), default(FeatureLabel));
            if (opInfo != null) {
                DentalBase.CVertex* collisionVertex = (DentalBase.CVertex*)opInfo.Vertex.GetVertex();
                m_TPMeshData->SetInternalFeatureCollisionVertex(collisionVertex);
                this.m_ActingState_FeatureDeform = OnTheFlyActingState.Acting;
                this.m_FeatureDeform_DelayedInitRequired = true; // wait until mousebutton was released

                Vec3 tpCenter = m_forTP.GetCenter();
                // The plane vorne passes through the tooth center and faces back along the ray.
                // Its hit point is stored as the reference point in the view direction.
                CPlane vorne = new CPlane(-((DentalBaseDotNet.Viewer)m_forTP.Scene).MouseRay.Direction, tpCenter);
                ((DentalBaseDotNet.Viewer)m_forTP.Scene).MouseRay.Intersect(vorne, ref m_MouseCollisionPointInViewDir_Last);
                GC.KeepAlive(this);
                return true;
            }
            // On a miss the anchor vertex is cleared, and the state drops to CanAct so a later
            // click can try again.
            m_TPMeshData->SetInternalFeatureCollisionVertex(null);
            m_ActingState_FeatureDeform = OnTheFlyActingState.CanAct;
            return false;
        }

        public OnTheFlyActingState ActingState_DeformationWithAntagonist { get { return m_ActingState_DeformationWithAntagonist; } set { m_ActingState_DeformationWithAntagonist = value; } }

        public OnTheFlyMode_DeformWithAntagonist Mode_DeformationWithAntagonist { get { return m_Mode_DeformationWithAntagonist; } set { m_Mode_DeformationWithAntagonist = value; } }

        public List<OnTheFlyAntagonistInfo> AllPossibleAntagonistsInfo { get { return m_AllPossibleAntagonistsInfo; } set { m_AllPossibleAntagonistsInfo = value; } }
        public OnTheFlyAntagonistInfo GivenToothAsAntagonistInfo { get { return m_GivenToothAsAntagonistInfo; } }
        public List<OnTheFlyAntagonistInfo> AbrasionFacetsReferenceAntagonistsInfo_Static { get { return m_AbrasionFacetsReferenceAntagonistsInfo_Static; } set { m_AbrasionFacetsReferenceAntagonistsInfo_Static = value; } }
        public List<OnTheFlyAntagonistInfo> AbrasionFacetsReferenceAntagonistsInfo_Dynamic { get { return m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic; } set { m_AbrasionFacetsReferenceAntagonistsInfo_Dynamic = value; } }

        public OnTheFlyActingState ActingState_DeformationWithMinThickness { get { return m_ActingState_DeformationWithMinThickness; } set { m_ActingState_DeformationWithMinThickness = value; } }

        /// <summary>
        /// Returns the tooth's marker part, or null when the part, its tooth or the marker is
        /// missing. The plain MinThicknessMarker type is used unless the settings allow
        /// alternatives.
        /// </summary>
        public static DentalData.ToothPart GetMinThicknessMarkerPart( DentalData.ToothPart refTP )
        {
            if( refTP == null )
                return null;
            Tooth tooth = refTP.Tooth;
            if( tooth == null )
                return null;
            ToothPartType typeSearch = ToothPartType.MinThicknessMarker;
            // If the first nullable setting is null, the second decides. When the result is true,
            // the marker type is taken from the crown type of refTP.
            if(  DentalData.Config.ApplicationSettings.OnTheFlyConsiderAlternativeMinThicknessMarkers 
                ?? DentalData.Config.ApplicationSettings.VirtualPreparationAllowUseMinThicknessMarkerForLibraryModelOrAnatomicPontic )
                typeSearch = MinThicknessMarkerMaker.GetMinThicknessMarkerTypeForCrownType( tooth, refTP.PartType);
            return tooth[typeSearch];
        }
        public bool ReferencesValidAfterUndoRedo { get { return m_ReferencesValidAfterUndoRedo; } set { m_ReferencesValidAfterUndoRedo = value; } }
        /// <summary>
        /// Marks the references as stale after undo or redo and invalidates the given-tooth
        /// antagonist info. InitTPI_GivenToothAsAntagonist rebuilds that info.
        /// </summary>
        public void MarkUndoRedoDone() {
            m_ReferencesValidAfterUndoRedo = false;
            if( m_GivenToothAsAntagonistInfo != null )
                m_GivenToothAsAntagonistInfo.InfoValid = false;

            GC.KeepAlive( this );
        }

        /// <summary>
        /// Runs the native pre-assertion on the part's mesh, and only when the part and its mesh
        /// both exist.
        /// </summary>
        public static unsafe void CheckAndUpdateMetaData( DentalData.ToothPart refTP )
        {
            if( refTP != null )
            {
                unsafe {
                    DentalBase.IMesh* refMesh = (DentalBase.IMesh*)(refTP.GetMesh());
                    if( refMesh != null )
                        HelperOnTheFlyFreeformingNative.OnTheFlyFreeforming_delmem_DataPreAssertion( refMesh );
                }
            }
        }

        /// <summary>
        /// Uses the last digit of the tooth number. For example, 13 gives 3, which is below 4, so
        /// it counts as a front tooth, while 14 gives 4 and does not.
        /// </summary>
        public static bool ConsiderAsFrontTooth( ToothPart forTP ) {
            if(forTP != null ) {
                Tooth t = forTP.Tooth;
                if( t != null )
				    return (((int)(t.ToothNumber % 10)) < 4);
            }
		    return false;
	    }

        /// <summary>
        /// An IsUpper value of null counts as not upper, so the lower-jaw generic extents are then
        /// used in ComputeRelativeToothModelInitialExtendsX.
        /// </summary>
        public static bool ConsiderAsUpperTooth( ToothPart forTP ) {
            if(forTP != null ) {
                Tooth t = forTP.Tooth;
                if( t != null )
                {
                    bool? v = t.IsUpper;
				    return( v != null ) && (bool)v;
                }
            }
		    return false;
	    }
        /// <summary>
        /// True only when the last digit of the tooth number is 3. For example, 23 qualifies and 24
        /// does not.
        /// </summary>
        public static bool ConsiderAsCanineTooth( ToothPart forTP ) {
            if(forTP != null ) {
                Tooth t = forTP.Tooth;
                if( t != null )
				    return t.ToothNumber % 10 == 3;
            }
		    return false;
	    }

        /// <summary>
        /// Passes true as the second argument to LoadToothmodelProcessor.IsPontic. A missing part
        /// or tooth gives false.
        /// </summary>
        public static bool ConsiderAsPontic( ToothPart forTP ) {
            if(forTP != null ) {
                Tooth t = forTP.Tooth;
                if( t != null )
				    return LoadToothmodelProcessor.IsPontic(t, true);
            }
		    return false;
	    }

        /// <summary>
        /// Returns the mesh of the minimum-thickness marker part found by
        /// GetMinThicknessMarkerPart, or null when the tooth, the marker part or its mesh is
        /// missing.
        /// </summary>
        public static  unsafe DentalBase.IMesh* MinThicknessMeshFor( ToothPart  forTP )
        {
            DentalData.ToothPart minThTP;
            DentalBase.IMesh* minThMesh = null;
            if( forTP != null )
            {
                Tooth t = forTP.Tooth;
                if( t != null )
                    {
                        minThTP = GetMinThicknessMarkerPart(forTP);
                        if( minThTP != null )
                        {
                            void* pMesh = minThTP.GetMesh();
                            if( pMesh != null )
                                minThMesh = (DentalBase.IMesh*)(pMesh);
                        }
                }
                
            }
            return minThMesh;
        }

        public bool RequireDeformationUpdate { get { return m_RequireDeformationUpdate; } set { m_RequireDeformationUpdate=value; } }

        /// <summary>
        /// Scales the configured cusp region size by the relative X extent, transforms it as a
        /// direction by ToothModelInitialMatrix (identity if absent) and returns the length. For
        /// example, size 2.0 with ratio 1.2 and an identity matrix gives 2.4.
        /// </summary>
        private static float ComputeRelativeCuspRegionSize(DentalData.ToothPart forTP) {
            float size = (float)DentalData.Config.ApplicationSettings.OnTheFlyCuspRegionSize;
            if (forTP == null)
                return size;
            float relativeExtendsX = ComputeRelativeToothModelInitialExtendsX(forTP);
            Vec3 sizeDir = new Vec3((float)((double)relativeExtendsX * size), 0.0, 0.0);
            DentalBaseDotNet.Matrix4 toothModelInitial = forTP.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;
            sizeDir = toothModelInitial.MultDirMatrix(sizeDir);
            return (float)sizeDir.GetLength();
        }

        /// <summary>
        /// Same scaling as the cusp size, but it starts from the upper-jaw incisal surface setting,
        /// whichever jaw the tooth is in.
        /// </summary>
        private static float ComputeRelativeIncisalSurfaceSize(DentalData.ToothPart forTP) {
            float size = (float)DentalData.Config.ApplicationSettings.OnTheFlyIncisalSurfaceSizeUpperJaw;
            if (forTP == null)
                return size;
            float relativeExtendsX = ComputeRelativeToothModelInitialExtendsX(forTP);
            Vec3 sizeDir = new Vec3((float)((double)relativeExtendsX * size), 0.0, 0.0);
            DentalBaseDotNet.Matrix4 toothModelInitial = forTP.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;
            sizeDir = toothModelInitial.MultDirMatrix(sizeDir);
            return (float)sizeDir.GetLength();
        }

        /// <summary>
        /// Same scaling again, but it starts from the lower-jaw chewing surface setting, whichever
        /// jaw the tooth is in.
        /// </summary>
        private static float ComputeRelativeChewingSurfaceSize(DentalData.ToothPart forTP) {
            float size = (float)DentalData.Config.ApplicationSettings.OnTheFlyChewingSurfaceSizeLowerJaw;
            if (forTP == null)
                return size;
            float relativeExtendsX = ComputeRelativeToothModelInitialExtendsX(forTP);
            Vec3 sizeDir = new Vec3((float)((double)relativeExtendsX * size), 0.0, 0.0);
            DentalBaseDotNet.Matrix4 toothModelInitial = forTP.GetMeshData_Matrix4("ToothModelInitialMatrix") ?? DentalBaseDotNet.Matrix4.Identity;
            sizeDir = toothModelInitial.MultDirMatrix(sizeDir);
            return (float)sizeDir.GetLength();
        }

        /// <summary>
        /// Divides the part's stored initial X extent by the generic value for its position in the
        /// jaw. For example, tooth 26 reads entry 5; a stored 10.5 against a generic 10.0 gives
        /// 1.05.
        /// </summary>
        private static float ComputeRelativeToothModelInitialExtendsX(DentalData.ToothPart forTP) {
            float relativeExtendsX = 1f;
            if (forTP == null)
                return 1f;
            int toothIndex = forTP.Tooth.ToothNumber % 10;
            // A missing stored extent counts as 0.0, so with a positive generic value the ratio
            // becomes 0.
            double extendsX = forTP.GetMeshData_Double("ToothModelInitialExtendsX") ?? 0.0;
            var genericExtendsX = ConsiderAsUpperTooth(forTP)
                ? DentalData.Config.ApplicationSettings.UJGenericToothModelInitialExtendsX
                : DentalData.Config.ApplicationSettings.LJGenericToothModelInitialExtendsX;
            // The generic table must have exactly 8 entries, one per position in a quadrant.
            // Otherwise scaling falls back to 1.
            if (genericExtendsX == null || genericExtendsX.Length != 8)
                return 1f;
            double genericX = genericExtendsX[toothIndex - 1];
            if (genericX < 0.0 || double.IsNaN(genericX) || double.IsInfinity(genericX))
                return 1f;
            // A generic value of exactly zero leaves the ratio at 1 and avoids a division by zero.
            if (genericX > 0.0)
                relativeExtendsX = (float)(extendsX / genericX);
            return relativeExtendsX;
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing)
                DisposeManaged();
            else
                FreeNativeData();
        }

        /// <summary>
        /// Finalization is suppressed after the managed disposal, so the native block is not freed
        /// a second time by the finalizer.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
    
}
