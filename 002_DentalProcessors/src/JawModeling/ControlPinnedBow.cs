/*
 * Keeps a spline drawn in a viewer for the pinned bow, along with an occlusal center and normal
 * and the tooth parts at the bow's two ends. The constructor builds the spline and sets defaults.
 * StartFTP and EndFTP must be set before TubeInBounds checks anything; until then it reports in
 * bounds. TubeInBounds requires each end control point of the spline to lie at least
 * m_BoundOffsetAtEnds from its end tooth's center. ClearBow hides and empties the spline but keeps
 * it, while Dispose takes it out of the viewer.
 */
namespace JawModeling;

using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using System.Linq;

using DentalBaseDotNet;


public partial class ControlPinnedBow : IDisposable
{
    public ControlPinnedBow(Viewer viewer)
    {
        this.m_ControlPinnedBowSpline = GenerateControlPinnedBowSpline(viewer);

        // The defaults center the plane at the origin with +Z as its normal, and leave both end
        // teeth unset, which makes TubeInBounds pass.
        this.m_OcclusalPinnedCenter = new Vec3(0.0, 0.0, 0.0);
        this.m_OcclusalPinnedNormal = new Vec3(0.0, 0.0, 1.0);
        this.m_startFTP = null;
        this.m_endFTP = null;
        this.m_BoundOffsetAtEnds = 10;//大于10mm
    }
    [NonSerialized]
    private SplineCurveDrawingInterface m_ControlPinnedBowSpline;        // Spline of projected curve on to Occlusal Surface.
    private Vec3 m_OcclusalPinnedCenter;
        private Vec3 m_OcclusalPinnedNormal;
        private FeatureToothPart m_startFTP;
        private FeatureToothPart m_endFTP;
        private double m_BoundOffsetAtEnds;//矫治器与两端牙齿中心的偏移量

    private void DoManagedDispose()
    {
        SplineCurveDrawingInterface spline = this.m_ControlPinnedBowSpline;
        // Only a spline still in the viewer is removed and released; a spline that was never added
        // stays referenced.
        if (spline != null && spline.IsAddedToViewer)
        {
            this.m_ControlPinnedBowSpline.IsAddedToViewer = false;
            this.m_ControlPinnedBowSpline = null;
        }
    }

    private void DoNativeUnmanagedDispose()
    {
    }

    //--------------------------------------------------
    public SplineCurveDrawingInterface ControlPinnedBowSpline
    {
        get { return m_ControlPinnedBowSpline; }
        set { this.m_ControlPinnedBowSpline = value; }
    }
    public Vec3 OcclusalPinnedCenter
    {
        get { return this.m_OcclusalPinnedCenter; }
        set { this.m_OcclusalPinnedCenter = value; }
    }
    public Vec3 OcclusalPinnedNormal
    {
        get { return this.m_OcclusalPinnedNormal; }
        set { this.m_OcclusalPinnedNormal = value; }
    }
    public FeatureToothPart StartFTP
    {
        set { m_startFTP = value; }
    }
    public FeatureToothPart EndFTP
    {
        set { m_endFTP = value; }
    }

    public bool ControlPinnedBow_Visible
    {
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            // With no spline, setting visibility does nothing. GC.KeepAlive keeps this object
            // reachable until the spline call has returned.
            if (this.m_ControlPinnedBowSpline != null)
            {
                this.m_ControlPinnedBowSpline.Visible = value;
                GC.KeepAlive(this);
            }
        }
    } // end method

    [return: MarshalAs(UnmanagedType.U1)]
    public bool TubeInBounds()
    {
        // An unset end tooth, a missing spline or an empty spline each counts as in bounds. The |
        // operators evaluate all three null checks.
        if ((m_startFTP == null | m_endFTP == null | this.m_ControlPinnedBowSpline == null) || this.m_ControlPinnedBowSpline.ControlPointCount == 0) return true;//为null不参与计算
        {

            int segment_index = 0;
            int t = 0;
            Vec3 currentCenter = m_startFTP.BaseToothPart.GetMeshData_Point("FixedBowToothPartCenter", true).Value;
            this.m_ControlPinnedBowSpline.GetNearestRenderPoint(currentCenter, ref segment_index, ref t);
            // Distance is measured from the spline's first control point to the start tooth's
            // center point. For example, a point at (0,0,0) and a center at (3,4,0) give 5, which
            // is under the default 10, so the result is false. A center at (6,8,0) gives exactly
            // 10, which passes because the test is strict.
            Vec3 offset= this.m_ControlPinnedBowSpline.GetControlPoint(0) - currentCenter;
            if(offset.GetLength()< this.m_BoundOffsetAtEnds)
            {
                return false;
            }

            segment_index = 0; t = 0;
            Vec3 endCenter = m_endFTP.BaseToothPart.GetMeshData_Point("FixedBowToothPartCenter", true).Value;
            this.m_ControlPinnedBowSpline.GetNearestRenderPoint(endCenter, ref segment_index, ref t);
            // The end tooth is checked against the last control point in the same way.
            offset= this.m_ControlPinnedBowSpline.GetControlPoint(this.m_ControlPinnedBowSpline.ControlPointCount - 1) - endCenter;
            if (offset.GetLength() < this.m_BoundOffsetAtEnds)
            {
                return false;
            }
        }

        return true;
    } // end method
    public void ClearBow()
    {
        // The spline object is kept so it can be filled again; only its points and visibility are
        // reset.
        if (this.m_ControlPinnedBowSpline != null)
        {
            this.m_ControlPinnedBowSpline.Visible = false;
            if (m_ControlPinnedBowSpline.ControlPointCount > 0)
            {
                m_ControlPinnedBowSpline.ClearControlPoints();
            }

            GC.KeepAlive(this);
        }
    } // end method

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool PinnedBowShouldVisibleAtInit(List<FeatureToothPart> ftps)
    {//FTPS的第一颗牙为基准牙
        // The result is true only for a non-empty list whose first tooth part is already visible;
        // a null or empty list gives false.
        if (ftps != null && ftps.Count >= 1)
        {
            // Check if the object is already visible - possibly from an earlier session.
            if (ftps[0].BaseToothPart.Visible == true)
            {
                return true;
            }
        }
        return false;
    }

    #region IDisposable Support
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]
bool disposing)
    {
        // The two paths exclude each other: true runs only the managed cleanup, and false runs
        // only the native one, which does nothing.
        if (disposing)
        {
            this.DoManagedDispose();
        } // end if
        else
        {
            this.DoNativeUnmanagedDispose();
        } // end else

    } // end method

    public void Dispose()
    {
        this.Dispose(true);
        // After cleanup, the runtime is told not to finalize this object.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }// end method
    #endregion
}
