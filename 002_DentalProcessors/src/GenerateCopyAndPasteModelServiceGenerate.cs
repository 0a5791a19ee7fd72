using System.Collections.Generic;
using System.Linq;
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
        List<int> inside = TrianglesInsideMargin(source, margin, direction, watchDog);
        if (inside == null || inside.Count == 0)
            return 0;
        return (nint)CopyTriangles(source, inside);
    }

    /// <summary>
    /// The triangles of the source whose corners all lie inside the margin line, seen along the
    /// direction; null when the margin has fewer than three points or the watchdog cancels.
    /// </summary>
    public static List<int> TrianglesInsideMargin(ViewerObject source, ViewerObject margin, Vec3 direction, AsyncOperationWatchDog watchDog)
    {
        return TrianglesInsideMargin(source, margin?.GetVerticesInWorld().ToList(), direction, watchDog);
    }

    /// <summary>The same for a margin given by its points in world coordinates (a drawn spline's).</summary>
    public static unsafe List<int> TrianglesInsideMargin(ViewerObject source, List<Vec3> margin, Vec3 direction, AsyncOperationWatchDog watchDog)
    {
        if (source == null || margin == null || source.VertexCount == 0 || margin.Count < 3 || direction.isZeroVector)
            return null;
        List<(double, double)> polygon = MarginPolygon(margin, direction, out Vec3 u, out Vec3 v);
        Vec3[] corners = source.GetVerticesInWorld();
        var inside = new bool[corners.Length];
        for (int i = 0; i < corners.Length; i++)
            inside[i] = IsInside(polygon, corners[i].Dot(u), corners[i].Dot(v));
        IMesh* mesh = source.GetMesh();
        var triangles = new List<int>();
        for (int t = 0; t < mesh->TriangleCount; t++)
        {
            if (watchDog?.CancellationPending == true)
                return null;
            if (inside[mesh->Triangles[3 * t]] && inside[mesh->Triangles[3 * t + 1]] && inside[mesh->Triangles[3 * t + 2]])
                triangles.Add(t);
        }
        return triangles;
    }

    /// <summary>Whether the point (world coordinates) lies inside the margin line, seen along the direction.</summary>
    public static bool IsInsideMargin(ViewerObject margin, Vec3 direction, Vec3 point)
    {
        List<(double, double)> polygon = MarginPolygon(margin.GetVerticesInWorld(), direction, out Vec3 u, out Vec3 v);
        return IsInside(polygon, point.Dot(u), point.Dot(v));
    }

    /// <summary>The margin line seen along the direction: its points in the plane across it, spanned by u and v.</summary>
    private static List<(double, double)> MarginPolygon(IEnumerable<Vec3> margin, Vec3 direction, out Vec3 u, out Vec3 v)
    {
        Vec3 axis = direction.GetNormalized();
        u = (System.Math.Abs(axis.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).Cross(axis).GetNormalized();
        v = axis.Cross(u);
        var polygon = new List<(double, double)>();
        foreach (Vec3 p in margin)
            polygon.Add((p.Dot(u), p.Dot(v)));
        return polygon;
    }

    /// <summary>A new mesh of the given triangles of the source, with their corners in world coordinates.</summary>
    public static unsafe IMesh* CopyTriangles(ViewerObject source, List<int> triangles)
    {
        Vec3[] corners = source.GetVerticesInWorld();
        IMesh* mesh = source.GetMesh();
        var newIndex = new Dictionary<int, int>();
        var copied = new List<int>();
        foreach (int t in triangles)
        {
            for (int k = 0; k < 3; k++)
            {
                int corner = mesh->Triangles[3 * t + k];
                if (!newIndex.ContainsKey(corner))
                    newIndex.Add(corner, newIndex.Count);
                copied.Add(newIndex[corner]);
            }
        }
        IMesh* copy = IMesh.Create(newIndex.Count, copied.Count / 3);
        foreach (KeyValuePair<int, int> corner in newIndex)
            copy->SetVertex(corner.Value, corners[corner.Key]);
        for (int i = 0; i < copied.Count; i++)
            copy->Triangles[i] = copied[i];
        return copy;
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
