using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors;

public partial class MandibularCanalDefinitionProcessor
{
    /// <summary>Vertices around the canal at each point of its curve.</summary>
    private const int NerveMeshSegmentsAroundCanal = 12;

    /// <summary>
    /// Gives the nerve the mesh of its canal: a closed tube (facing out) of the nerve's radius along its curve (the points the
    /// curve is drawn through), in world coordinates. A nerve without a curve of two points or more gets no mesh.
    /// </summary>
    private unsafe void GenerateAndSetNerveMesh(ImplantPlanningNerveObject nerve)
    {
        List<Vec3> points = nerve.NerveSplineCurve?.RenderPoints ?? new List<Vec3>();
        if (points.Count < 2)
        {
            nerve.ClearMesh();
            nerve.MeshWasUpdated();
            return;
        }

        int n = points.Count, k = NerveMeshSegmentsAroundCanal;
        IMesh* mesh = IMesh.Create(n * k + 2, 2 * k * (n - 1) + 2 * k);
        // The ring's first direction is carried along the curve (turned with each tangent), so the tube does not twist.
        Vec3 tangent = (points[1] - points[0]).GetNormalized();
        Vec3 u = tangent.Cross(Math.Abs(tangent.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
        for (int i = 0; i < n; i++)
        {
            tangent = (points[Math.Min(i + 1, n - 1)] - points[Math.Max(i - 1, 0)]).GetNormalized();
            u = (u - tangent * u.Dot(tangent)).GetNormalized();
            Vec3 v = tangent.Cross(u);
            for (int j = 0; j < k; j++)
            {
                double angle = 2 * Math.PI * j / k;
                mesh->SetVertex(i * k + j, points[i] + (u * Math.Cos(angle) + v * Math.Sin(angle)) * nerve.Radius);
            }
        }
        mesh->SetVertex(n * k, points[0]);
        mesh->SetVertex(n * k + 1, points[n - 1]);

        int t = 0;
        for (int i = 0; i < n - 1; i++)
        {
            for (int j = 0; j < k; j++)
            {
                int a = i * k + j, b = i * k + (j + 1) % k, c = a + k, d = b + k;
                SetTriangle(mesh, t++, a, d, c);
                SetTriangle(mesh, t++, a, b, d);
            }
        }
        // The two ends are closed by fans around the curve's end points.
        for (int j = 0; j < k; j++)
        {
            SetTriangle(mesh, t++, n * k, (j + 1) % k, j);
            SetTriangle(mesh, t++, n * k + 1, (n - 1) * k + j, (n - 1) * k + (j + 1) % k);
        }

        nerve.MatrixToWorld = Matrix4.Identity;
        nerve.SetMesh(mesh);
        nerve.MeshWasUpdated();
    }

    private static unsafe void SetTriangle(IMesh* mesh, int triangle, int a, int b, int c)
    {
        mesh->Triangles[3 * triangle] = a;
        mesh->Triangles[3 * triangle + 1] = b;
        mesh->Triangles[3 * triangle + 2] = c;
    }

    /// <summary>
    /// Gives the open views' copies of the nerve's curve (the copy of the curve, else the curve of the view's copy of
    /// the nerve) the control points of the curve; with setSecondaryInvisible the copies are hidden.
    /// </summary>
    private void SynchronizeSplineCurves(ImplantPlanningNerveObject nerve, SplineCurveDrawingInterface splineCurve, bool setSecondaryInvisible)
    {
        if (nerve == null || splineCurve == null)
        {
            return;
        }
        foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
            SplineCurveDrawingInterface copy = view.GetSecondary(splineCurve) as SplineCurveDrawingInterface
                ?? (view.GetSecondary(nerve) as ImplantPlanningNerveObject)?.NerveSplineCurve;
            if (copy == null || ReferenceEquals(copy, splineCurve))
            {
                continue;
            }
            copy.ControlPoints.Clear();
            copy.ControlPoints.AddRange(splineCurve.ControlPoints);
            if (setSecondaryInvisible)
            {
                copy.Visible = false;
            }
        }
    }
}
