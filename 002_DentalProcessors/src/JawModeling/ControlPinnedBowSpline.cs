using System.Collections.Generic;
using DentalBaseDotNet;

namespace JawModeling;

/// <summary>The pinned tooth bow's spline: through the cord's tooth centres, projected onto the occlusal plane, with the bow's ends kept away from the end teeth.</summary>
public partial class ControlPinnedBow
{
    /// <summary>An empty, hidden spline of the bow in the viewer.</summary>
    private static SplineCurveDrawingInterface GenerateControlPinnedBowSpline(Viewer viewer)
    {
        return new SplineCurveDrawingInterface(viewer, false, false, FeatureLabel.None) { Visible = false };
    }

    /// <summary>
    /// Lays the bow through the teeth's centres (each kept with its tooth as "FixedBowToothPartCenter"), in the
    /// plane through their mean with the normal of the teeth's mean occlusal axis; false for fewer than two teeth.
    /// </summary>
    public bool UpdateControlPinnedBowFor(List<FeatureToothPart> ftps, bool visible, bool storeCenters)
    {
        if (ftps == null || ftps.Count < 2 || m_ControlPinnedBowSpline == null)
            return false;
        Vec3 mean = Vec3.Zero, normal = Vec3.Zero;
        foreach (FeatureToothPart ftp in ftps)
        {
            mean = mean + ftp.GetPositionFCS_Center();
            normal = normal + ftp.AxisOcclusalInChain.GetNormalized();
        }
        mean = mean / ftps.Count;
        normal = normal.isZeroVector ? Vec3.AxisZ : normal.GetNormalized();
        m_OcclusalPinnedCenter = mean;
        m_OcclusalPinnedNormal = normal;
        var plane = new CPlane(normal, mean);
        m_ControlPinnedBowSpline.ClearControlPoints();
        foreach (FeatureToothPart ftp in ftps)
        {
            Vec3 center = ftp.GetPositionFCS_Center();
            if (storeCenters)
                ftp.BaseToothPart.SetMeshData_Point("FixedBowToothPartCenter", center, true);
            m_ControlPinnedBowSpline.AddControlPoint(plane.projectPoint(center), normal);
        }
        m_startFTP = ftps[0];
        m_endFTP = ftps[ftps.Count - 1];
        m_ControlPinnedBowSpline.Visible = visible;
        return true;
    }

    /// <summary>Moves the bow's end points outward along the bow until they keep the bound offset from the end teeth's centres.</summary>
    public void UpdateTubeBounds()
    {
        SplineCurveDrawingInterface spline = m_ControlPinnedBowSpline;
        if (spline == null || spline.ControlPointCount < 2)
            return;
        int last = spline.ControlPointCount - 1;
        Vec3 startDir = (spline.GetControlPoint(0) - spline.GetControlPoint(1)).GetNormalized();
        Vec3 endDir = (spline.GetControlPoint(last) - spline.GetControlPoint(last - 1)).GetNormalized();
        spline.Points[0] = spline.GetControlPoint(0) + startDir * m_BoundOffsetAtEnds;
        spline.Points[last] = spline.GetControlPoint(last) + endDir * m_BoundOffsetAtEnds;
    }
}
