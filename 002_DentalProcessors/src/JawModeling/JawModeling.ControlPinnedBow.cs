/*
 * Holds the spline that draws a pinned bow in a viewer, together with a pivot center and normal
 * and the tooth parts at the bow's two ends. The constructor builds the spline from the viewer.
 * Callers must set StartFTP and EndFTP before TubeInBounds can check anything, because with either
 * one unset it returns true. TubeInBounds fails when the spline's first or last control point lies
 * closer than the end offset to its end tooth part's center. ClearBow and the visibility setter
 * act only while the spline exists, and Dispose(true) detaches it through ReleaseBow.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using DentalBaseDotNet;
using JawModeling;

namespace JawModeling
{
    public partial class ControlPinnedBow : IDisposable
    {
        [NonSerialized]
        private SplineCurveDrawingInterface m_ControlPinnedBowSpline;

        // 器具の回旋軸用
        Vec3 m_OcclusalPinnedCenter;  // 器具
        Vec3 m_OcclusalPinnedNormal;  // 器具

        private FeatureToothPart m_startFTP;
        private FeatureToothPart m_endFTP;
        /// <summary>
        /// The constructor sets this to 10.0. It is the minimum distance each end control point
        /// must keep from its tooth part's center.
        /// </summary>
        private double m_BoundOffsetAtEnds;  // 管の境界部のオフセット

        public ControlPinnedBow(Viewer viewer)
        {
            m_ControlPinnedBowSpline = GenerateControlPinnedBowSpline(viewer);
            // The pivot starts at the origin with a normal along +Z until a caller assigns
            // OcclusalPinnedCenter and OcclusalPinnedNormal.
            m_OcclusalPinnedCenter = new Vec3(0.0, 0.0, 0.0);
            m_OcclusalPinnedNormal = new Vec3(0.0, 0.0, 1.0);
            this.m_startFTP = null;
            this.m_endFTP = null;
            this.m_BoundOffsetAtEnds = 10.0;
        }

        private void ReleaseBow()
        {
            // The spline is detached and dropped only while it is added to a viewer.
            if (this.m_ControlPinnedBowSpline != null && m_ControlPinnedBowSpline.IsAddedToViewer)
            {
                m_ControlPinnedBowSpline.IsAddedToViewer = false;
                m_ControlPinnedBowSpline = null;
            }
        }

        private void FinalizeBow()
        {
        }

        public SplineCurveDrawingInterface ControlPinnedBowSpline
        {
            get { return m_ControlPinnedBowSpline; }
            set { m_ControlPinnedBowSpline = value; }
        }

        // 器具の回旋軸用
        public DentalBaseDotNet.Vec3 OcclusalPinnedCenter
        {
            get { return m_OcclusalPinnedCenter; }
            set { m_OcclusalPinnedCenter = value; }
        }
        public DentalBaseDotNet.Vec3 OcclusalPinnedNormal
        {
            get { return m_OcclusalPinnedNormal; }
            set { m_OcclusalPinnedNormal = value; }
        }

        /// <summary>
        /// This property is write-only, and TubeInBounds treats a null part as leaving nothing to
        /// check.
        /// </summary>
        public FeatureToothPart StartFTP
        {
            set { this.m_startFTP = value; }
        }
        public FeatureToothPart EndFTP
        {
            set { this.m_endFTP = value; }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean TubeInBounds()
        {
            if (this.m_startFTP != null && this.m_endFTP != null)
            {
                // An absent or empty spline has no ends to test, so it counts as in bounds.
                if (m_ControlPinnedBowSpline == null || m_ControlPinnedBowSpline.ControlPointCount == 0) { return true; }

                DentalBaseDotNet.Vec3 origin = this.m_startFTP.BaseToothPart.GetMeshData_Point("FixedBowToothPartCenter", true).Value;
                int nearestPoint1 = 0; int nearestSegment1 = 0;
                int nearestPoint2 = 0; int nearestSegment2 = 0;
                m_ControlPinnedBowSpline.GetNearestRenderPoint(origin, ref nearestPoint1, ref nearestSegment1);
                DentalBaseDotNet.Vec3 diff1 = m_ControlPinnedBowSpline.GetControlPoint(0) - origin;

                // For example, with the offset at 10, a first control point 6 away from the start
                // center fails, and one 12 away passes.
                if (diff1.GetLength() < m_BoundOffsetAtEnds) { return false; }

                DentalBaseDotNet.Vec3 endPoint = this.m_endFTP.BaseToothPart.GetMeshData_Point("FixedBowToothPartCenter", true).Value;

                m_ControlPinnedBowSpline.GetNearestRenderPoint(endPoint, ref nearestPoint2, ref nearestSegment2);
                var tmpSpline = m_ControlPinnedBowSpline;
                // The last control point is at index ControlPointCount - 1. With a single control
                // point, the same point is tested at both ends.
                DentalBaseDotNet.Vec3 diff2 = tmpSpline.GetControlPoint(tmpSpline.ControlPointCount - 1) - endPoint;

                if (diff2.GetLength() < m_BoundOffsetAtEnds) { return false; }

                return true;
            }
            return true;
        }

        public Boolean ControlPinnedBow_Visible
        {
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (this.m_ControlPinnedBowSpline != null)
                {
                    m_ControlPinnedBowSpline.Visible = value;
                    GC.KeepAlive(this);
                }
            }
        }

        public void ClearBow()
        {
            if (this.m_ControlPinnedBowSpline != null)
            {
                m_ControlPinnedBowSpline.Visible = false;
                // The spline is hidden either way, and its points are cleared only if there are
                // any.
                if (this.m_ControlPinnedBowSpline.ControlPointCount > 0)
                {
                    m_ControlPinnedBowSpline.ClearControlPoints();
                }
                GC.KeepAlive(this);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public static Boolean PinnedBowShouldVisibleAtInit(List<FeatureToothPart> ftps)
        {
            // Only the first tooth part decides initial visibility, and a null or empty list
            // yields false.
            if (ftps != null && ftps.Count >= 1)
            {
                return ftps[0].BaseToothPart.Visible;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Disposing from managed code releases the bow, while the finalizer path calls FinalizeBow
        /// instead.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            if (disposing)
            {
                ReleaseBow();
            }
            else
            {
                FinalizeBow();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is skipped because Dispose(true) has already released the bow.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
