using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
  public partial class PointCloudProcessor
  {
    /// <summary>
    /// Gives a point cloud (a part with vertices and no triangles) a surface: its points are
    /// projected onto the plane of their two largest extents and joined as a fan around their
    /// centre, in the order of their angle about it. A cloud that is star-shaped seen from its
    /// centre (e.g. a scanned surface patch) comes out without overlaps.
    /// </summary>
    public static unsafe void Triangulate(ToothPart part)
    {
      IMesh* cloud = part.GetMesh();
      if (cloud == null || cloud->VertexCount < 3 || cloud->TriangleCount > 0)
        return;
      int n = cloud->VertexCount;
      Vec3[] points = Enumerable.Range(0, n).Select(i => cloud->GetVertex(i)).ToArray();
      Vec3 min = points[0], max = points[0], centre = Vec3.Zero;
      foreach (Vec3 p in points)
      {
        min = new Vec3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
        max = new Vec3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
        centre = centre + p / n;
      }
      // The axis of the smallest extent is the one left out of the projection.
      Vec3 size = max - min;
      int flat = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
      int u = (flat + 1) % 3, v = (flat + 2) % 3;
      List<int> order = Enumerable.Range(0, n).OrderBy(i => Math.Atan2(points[i][v] - centre[v], points[i][u] - centre[u])).ToList();

      IMesh* mesh = IMesh.Create(n + 1, n);
      for (int i = 0; i < n; i++)
        mesh->SetVertex(i, points[i]);
      mesh->SetVertex(n, centre);
      for (int k = 0; k < n; k++)
      {
        mesh->Triangles[3 * k] = n;
        mesh->Triangles[3 * k + 1] = order[k];
        mesh->Triangles[3 * k + 2] = order[(k + 1) % n];
      }
      part.SetMesh(mesh);
    }
  }
}
