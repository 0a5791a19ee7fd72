using DentalBaseDotNet;
using System;

namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// (1) 입력 데이터 정보(portion)은 입력 TPInfoForOnTheFlyFreeforming, 또는 이 정보로 만들어진 TPForOnTheFlyFreeformingInfo를 입력으로 한다. 
    /// (2) 충돌처리는 외부에서 AddCollisionTPInfo 함수나 AddCollisionTPInfoWithCollisionMeshInfo 함수를 이용한다. 
    /// (3) 충돌처리에 성공하면 CollisionViewerObject가 만들어 지며(CollisionError가 존재하지 않는다), 
    ///     CollisionViewerObject는 SetCollisionTPInfo함수를 이용해 여러번 설정할 수 있다. 
    ///     성공적으로 설정된 CollisionViewerObject는 이후 변경되지 않는다. 
    /// 기존의 ViewerObject* AddCollisionObject = (ViewerObject* )AddOnTheFlyFreeformingAntagonist( ViewerObject* TP, M_double occlusalOffset, 
    ///															short & CollisionError, LPFN_OnTheFlyFreeformingProgress gLPFN) 
    /// 형식의 횡수는 deprecated 처리되며, 다음과 같은 형식으로 사용해야 한다. 
    /// 1. OTFAInfo = new OnTheFlyAntagonistInfo(); OTFAInfo.SetScanOffset(occlusalOffset); <= 생성 
    /// 2. OTFAInfo.SetOnTheFlyAntagonistInfoType(eOFAP_SimpleCollision );
    /// 3. AddCollisionTPInfo(TPInfo, lastOption, CollisionError, gLPFN); <= 충돌 처리 실행
    /// </summary>
    public unsafe partial class OnTheFlyAntagonistInfo : IDisposable
    {
        public bool? OrthoPlanningMode;
        [NonSerialized]
        private ArrowObject m_RefAntagonistOffsetDir_1;
        [NonSerialized]
        private ViewerObject m_RefAntagonistOffsetObject;
        private ViewerObject m_forTP;
        private OnTheFlyAntagonistInfoType m_OnTheFlyAntagonistInfoType;
        private Vec3 m_OffsetDirection;
        private double m_OcclusalOffset;
        private TPInfoForOnTheFlyFreeforming m_ref_TPInfo;
        private DentalBase.IMesh* m_ref_mesh;
        private bool m_ref_mesh_autodelete;
        private DentalBase.PointSearch* m_ref_PS;
        private DentalBase.CollisionMeshInfo* m_ref_CMI;
        private bool m_ref_CMI_valid;
        private ViewerObject m_debugMesh;

        public OnTheFlyAntagonistInfo()
        {
            // The type starts as eOFAP_Invalid, so m_forTP is not disposed by MyDelete unless the
            // type is later set to eOFAP_SimpleCollision.
            m_ref_mesh_autodelete = false; m_forTP = null; m_OnTheFlyAntagonistInfoType = OnTheFlyAntagonistInfoType.eOFAP_Invalid;
            m_ref_TPInfo = null; m_ref_mesh = null; m_ref_PS = null; m_ref_CMI = null; m_ref_CMI_valid = false;
            m_RefAntagonistOffsetDir_1 = null; m_RefAntagonistOffsetObject = null; m_OcclusalOffset = 0;
        }

        /// <summary>
        /// Removes each viewer object from the viewer before disposing it, then nulls the field, so
        /// a second call skips objects already released.
        /// </summary>
        private void MyDelete()
        {
            // Clean up managed resources.
            if (m_RefAntagonistOffsetDir_1 != null) { m_RefAntagonistOffsetDir_1.IsAddedToViewer = false; m_RefAntagonistOffsetDir_1.Dispose(); m_RefAntagonistOffsetDir_1 = null; }
            if (m_RefAntagonistOffsetObject != null) { m_RefAntagonistOffsetObject.IsAddedToViewer = false; m_RefAntagonistOffsetObject.Dispose(); m_RefAntagonistOffsetObject = null; }
            // Only the simple-collision type owns the result object; for any other type m_forTP
            // stays in the viewer and is not disposed here.
            if (m_OnTheFlyAntagonistInfoType == OnTheFlyAntagonistInfoType.eOFAP_SimpleCollision) // 여러개가 만들어지지 않으므로 지워줘야 한다. 
            {
                // Hidden first, then removed from the viewer, then disposed.
                if (m_forTP != null) { m_forTP.Visible = false; m_forTP.IsAddedToViewer = false; m_forTP.Dispose(); m_forTP = null; }
            }
            // Clean up unmanaged resources. 
            RealDelete();
        }

        public bool Init(ViewerObject forTP, OnTheFlyAntagonistInfoType forAntagonistType, TPInfoForOnTheFlyFreeforming tpInfoFor, double scanOffset)
        {
            return Init(forTP, forAntagonistType, tpInfoFor, scanOffset, null, true);
        }

        /// <summary>
        /// The setter writes m_ref_CMI_valid directly and does not check m_ref_CMI.
        /// </summary>
        public bool InfoValid { get { return m_ref_CMI_valid; } set { m_ref_CMI_valid = value; } }
        /// <summary>
        /// 입력 convention 방식에 따라서 만들어 지므로 입력 정보를 고려한 후에 data를 만들어야 한다. 
        /// OnTheFlyAntagonistInfo g_OnTheFlyAntagonistInfo으로 설정했다면 g_OnTheFlyAntagonistInfo.OffsetDirection.x, OffsetDirection.y, OffsetDirection.z
        /// </summary>
        public Vec3 OffsetDirection
        {
            get { return m_OffsetDirection; }
            set { m_OffsetDirection = value; }
        }
        /// <summary>
        /// OffsetDirection 방향 벡터가 화살표로 표현된 ViewerObject이다. 
        /// OffsetDirection을 유지하므로 OnTheFly Freeforming(antagonist 생성)을 여러번하려고 할 때 똑같은 OffsetDirection를 유지할 수 있게해준다. 
        /// </summary>
        public ViewerObject RefAntagonistOffsetObject { get { return m_RefAntagonistOffsetObject; } }
        /// <summary>
        /// 충돌검사 후 만들어지는 OnTheFlyFreeforming결과 antagonist 기하 형상을 가진 ViewerObject이다. 
        /// </summary>
        public ViewerObject CollisionViewerObject { get { return m_forTP; } }
        protected virtual void Dispose(bool disposing)
        {
            // Without disposing, only the native data is freed and the viewer objects are left
            // alone.
            if (disposing)
            {
                // free managed resources.
                MyDelete();
            }
            else
            {
                // free native resources if there are any.
                RealDelete();
            }
        }

        /// <summary>
        ///You can call this method if you want to wipe out OnTheFlyAntagonistInfo ASAP.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // RealDelete has already run, so a finalizer pass is not needed.
            GC.SuppressFinalize(this);
            // Keeps this instance reachable until Dispose has returned.
            GC.KeepAlive(this);
        }
    }
}
