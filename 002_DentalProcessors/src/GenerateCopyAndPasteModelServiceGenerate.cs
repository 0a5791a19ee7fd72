using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;

/// <summary>
/// The copy of the scan inside a margin line, as the model of a copied tooth.
/// </summary>
public partial class GenerateCopyAndPasteModelService
{
    /// <summary>
    /// Copies the triangles of the source whose corners all lie inside the margin line, seen along
    /// the direction, into a new mesh in world coordinates. Returns the native mesh, or 0 when the
    /// margin has fewer than three points, nothing lies inside or the watchdog cancels.
    /// </summary>
    public unsafe nint Generate(ViewerObject source, ViewerObject margin, Vec3 direction, AsyncOperationWatchDog watchDog)
    {
        if (source == null || margin == null || source.VertexCount == 0 || margin.VertexCount < 3 || direction.isZeroVector)
            return 0;
        Vec3 axis = direction.GetNormalized();
        Vec3 u = (System.Math.Abs(axis.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).Cross(axis).GetNormalized();
        Vec3 v = axis.Cross(u);
        var polygon = new List<(double, double)>();
        foreach (Vec3 p in margin.GetVerticesInWorld())
            polygon.Add((p.Dot(u), p.Dot(v)));
        Vec3[] corners = source.GetVerticesInWorld();
        var inside = new bool[corners.Length];
        for (int i = 0; i < corners.Length; i++)
            inside[i] = IsInside(polygon, corners[i].Dot(u), corners[i].Dot(v));
        IMesh* mesh = source.GetMesh();
        var newIndex = new Dictionary<int, int>();
        var triangles = new List<int>();
        for (int t = 0; t < mesh->TriangleCount; t++)
        {
            if (watchDog?.CancellationPending == true)
                return 0;
            int a = mesh->Triangles[3 * t], b = mesh->Triangles[3 * t + 1], c = mesh->Triangles[3 * t + 2];
            if (!inside[a] || !inside[b] || !inside[c])
                continue;
            foreach (int corner in new[] { a, b, c })
            {
                if (!newIndex.ContainsKey(corner))
                    newIndex.Add(corner, newIndex.Count);
                triangles.Add(newIndex[corner]);
            }
        }
        if (triangles.Count == 0)
            return 0;
        IMesh* copy = IMesh.Create(newIndex.Count, triangles.Count / 3);
        foreach (KeyValuePair<int, int> corner in newIndex)
            copy->SetVertex(corner.Value, corners[corner.Key]);
        for (int i = 0; i < triangles.Count; i++)
            copy->Triangles[i] = triangles[i];
        return (nint)copy;
    }

    /// <summary>Whether the point lies inside the closed polygon (even-odd rule).</summary>
    private static bool IsInside(List<(double X, double Y)> polygon, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            if ((polygon[i].Y > y) != (polygon[j].Y > y)
                && x < (polygon[j].X - polygon[i].X) * (y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                inside = !inside;
        }
        return inside;
    }
}
