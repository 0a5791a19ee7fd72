/*
 * Holds the antagonist reference used by on-the-fly freeforming: the target viewer object, the
 * info type, an offset direction and occlusal offset, native mesh, point search and collision
 * pointers, and a validity flag. The constructor clears them to null, None, zero or false. Dispose
 * removes the offset arrow and offset object from the viewer and disposes them; the target object
 * is disposed only for a virtual imprint, and Reset runs on both paths.
 */
using System;
using DentalData;
using DentalBaseDotNet;
using DentalBase;
using System.Windows.Forms;

using System.Runtime.CompilerServices;

namespace HelperOnTheFlyFreeforming {
    public partial class OnTheFlyAntagonistInfo : IDisposable {
        /// <summary>
        /// m_OffsetDirection is not set here and keeps its default value.
        /// </summary>
        public unsafe OnTheFlyAntagonistInfo() {
            m_forTP = null;
            m_OnTheFlyAntagonistInfoType = OnTheFlyAntagonistInfoType.None;
            m_ref_TPInfo = null;
            m_ref_mesh = default;
            m_ref_PS = default;
            m_ref_CMI = default;
            m_ref_CMI_valid = false;
            m_RefAntagonistOffsetDir_1 = null;
            m_RefAntagonistOffsetObject = null;
            m_OcclusalOffset = 0;
        }

        [NonSerialized]
        private ArrowObject m_RefAntagonistOffsetDir_1;

        [NonSerialized]
        private ViewerObject m_RefAntagonistOffsetObject;
        protected virtual void Dispose(bool disposing) {
            if(disposing) {
                if(m_RefAntagonistOffsetDir_1 != null) {
                    m_RefAntagonistOffsetDir_1.IsAddedToViewer = false;
                    ((IDisposable)m_RefAntagonistOffsetDir_1)?.Dispose();
                    m_RefAntagonistOffsetDir_1 = null;
                }
                if(m_RefAntagonistOffsetObject != null) {
                    m_RefAntagonistOffsetObject.IsAddedToViewer = false;
                    ((IDisposable)m_RefAntagonistOffsetObject)?.Dispose();
                    m_RefAntagonistOffsetObject = null;
                }
                // Only a virtual imprint's target object is hidden, removed from the viewer and
                // disposed; for other types it is left alone.
                if(m_OnTheFlyAntagonistInfoType == OnTheFlyAntagonistInfoType.VirtualImprint) {
                    if(m_forTP != null) {
                        m_forTP.Visible = false;
                        m_forTP.IsAddedToViewer = false;
                        ((IDisposable)m_forTP)?.Dispose();
                        m_forTP = null;
                    }
                }
                // Reset runs whether or not managed objects are being disposed.
                Reset();
            } else {
                Reset();
            }
        }

        /// <summary>
        /// Reads and writes m_ref_CMI_valid directly, which starts as false.
        /// </summary>
        public bool InfoValid {
            get { return m_ref_CMI_valid; }
            set { m_ref_CMI_valid = value; }
        }
        public Vec3 OffsetDirection { get { return m_OffsetDirection; } set { m_OffsetDirection = value; } }
        public ViewerObject RefAntagonistOffsetObject { get { return m_RefAntagonistOffsetObject; } }

        private ViewerObject m_forTP;
        private OnTheFlyAntagonistInfoType m_OnTheFlyAntagonistInfoType;
        private Vec3 m_OffsetDirection;
        private double m_OcclusalOffset;
        private TPInfoForOnTheFlyFreeforming m_ref_TPInfo;
        private unsafe IMesh* m_ref_mesh;
        private unsafe PointSearch* m_ref_PS;
        private unsafe CollisionMeshInfo* m_ref_CMI;
        private bool m_ref_CMI_valid;

        /// <summary>
        /// KeepAlive keeps the instance reachable until Dispose(true) and SuppressFinalize have
        /// finished.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
