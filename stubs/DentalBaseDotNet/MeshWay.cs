// Stand-in for the CAD host's DentalBaseDotNet.MeshWay (a way along a mesh: the points of a line or loop on
// its surface, e.g. a boundary); not the host's code. The border loops are computed from the mesh's triangles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public class MeshWay : List<Vec3>
    {
        /// <summary>
        /// The longest border loop of the object's mesh (edges that only one triangle has), by length;
        /// null when the mesh is closed. Only border edges (MESH_EDGELABEL_BORDER) make a boundary here,
        /// whatever vertex label is given. The points are in world coordinates when asked.
        /// </summary>
        public static unsafe MeshWay GetLongestBoundary(ViewerObject obj, FeatureLabel vertexLabel, FeatureLabel edgeLabel, bool inWorldCoordinates)
        {
            DentalBase.IMesh* mesh = obj.GetMesh();
            if (mesh == null || edgeLabel != FeatureLabel.MESH_EDGELABEL_BORDER)
                return null;
            // Each undirected edge with the number of triangles that have it.
            var edgeCount = new Dictionary<(int, int), int>();
            for (int t = 0; t < mesh->TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * t + k], b = mesh->Triangles[3 * t + (k + 1) % 3];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    edgeCount[key] = edgeCount.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            var next = new Dictionary<int, List<int>>();
            foreach (var edge in edgeCount.Where(e => e.Value == 1).Select(e => e.Key))
            {
                if (!next.ContainsKey(edge.Item1)) next[edge.Item1] = new List<int>();
                if (!next.ContainsKey(edge.Item2)) next[edge.Item2] = new List<int>();
                next[edge.Item1].Add(edge.Item2);
                next[edge.Item2].Add(edge.Item1);
            }
            MeshWay longest = null;
            double longestLength = 0;
            var visited = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (visited.Contains(start))
                    continue;
                var way = new MeshWay();
                int previous = -1, current = start;
                while (current >= 0 && visited.Add(current))
                {
                    Vec3 p = mesh->GetVertex(current);
                    way.Add(inWorldCoordinates ? obj.MatrixToWorld.Mult(p) : p);
                    int following = -1;
                    foreach (int v in next[current])
                        if (v != previous && !visited.Contains(v))
                            following = v;
                    previous = current;
                    current = following;
                }
                double length = way.Zip(way.Skip(1).Concat(way.Take(1)), (a, b) => a.distanceTo(b)).Sum();
                if (longest == null || length > longestLength)
                {
                    longest = way;
                    longestLength = length;
                }
            }
            return longest;
        }

        /// <summary>The points of the object's vertices that carry the label, in the mesh's coordinates (closed or not, as the label runs).</summary>
        public static unsafe MeshWay GetFeatureLine(ViewerObject obj, FeatureLabel label, bool closed)
        {
            DentalBase.IMesh* mesh = obj.GetMesh();
            if (mesh == null)
                return null;
            var way = new MeshWay();
            for (int i = 0; i < mesh->VertexCount; i++)
                if ((obj.GetVertexFeatureLabel(i) & label) != 0)
                    way.Add(mesh->GetVertex(i));
            return way;
        }

        /// <summary>The longest border loop of the object's mesh, in the mesh's coordinates (a loop is closed).</summary>
        public static MeshWay GetLongestBoundary(ViewerObject obj, FeatureLabel label, bool closed)
        {
            return GetLongestBoundary(obj, label, FeatureLabel.MESH_EDGELABEL_BORDER, false);
        }

        /// <summary>The smallest box around the points with its z axis along the axis.</summary>
        public OBox3 CalculateBoundingBoxO_XY(Vec3 zAxis)
        {
            Vec3 z = zAxis.GetNormalized(), x = z.GetOrthogonalVector(), y = z.Cross(x);
            Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
            foreach (Vec3 p in this)
            {
                var local = new Vec3(p.Dot(x), p.Dot(y), p.Dot(z));
                min = new Vec3(Math.Min(min.x, local.x), Math.Min(min.y, local.y), Math.Min(min.z, local.z));
                max = new Vec3(Math.Max(max.x, local.x), Math.Max(max.y, local.y), Math.Max(max.z, local.z));
            }
            Vec3 c = (min + max) / 2, h = (max - min) / 2;
            return new OBox3(x * c.x + y * c.y + z * c.z, x * h.x, y * h.y, z * h.z);
        }

        /// <summary>The mean of the points.</summary>
        public Vec3 GetCenter()
        {
            Vec3 sum = Vec3.Zero;
            foreach (Vec3 p in this)
                sum += p;
            return Count == 0 ? Vec3.NaN : sum / Count;
        }

        /// <summary>Every border loop of the object's mesh (edges that only one triangle has); none for a closed mesh, null without a mesh. The points are in world coordinates when asked.</summary>
        public static unsafe List<MeshWay> GetAllBoundaries(ViewerObject obj, bool inWorldCoordinates)
        {
            DentalBase.IMesh* mesh = obj?.GetMesh();
            if (mesh == null)
                return null;
            var edgeCount = new Dictionary<(int, int), int>();
            for (int t = 0; t < mesh->TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * t + k], b = mesh->Triangles[3 * t + (k + 1) % 3];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    edgeCount[key] = edgeCount.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            var next = new Dictionary<int, List<int>>();
            foreach (var edge in edgeCount.Where(e => e.Value == 1).Select(e => e.Key))
            {
                if (!next.ContainsKey(edge.Item1)) next[edge.Item1] = new List<int>();
                if (!next.ContainsKey(edge.Item2)) next[edge.Item2] = new List<int>();
                next[edge.Item1].Add(edge.Item2);
                next[edge.Item2].Add(edge.Item1);
            }
            var ways = new List<MeshWay>();
            var visited = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (visited.Contains(start))
                    continue;
                var way = new MeshWay();
                int previous = -1, current = start;
                while (current >= 0 && visited.Add(current))
                {
                    Vec3 p = mesh->GetVertex(current);
                    way.Add(inWorldCoordinates ? obj.MatrixToWorld.Mult(p) : p);
                    int following = -1;
                    foreach (int v in next[current])
                        if (v != previous && !visited.Contains(v))
                            following = v;
                    previous = current;
                    current = following;
                }
                ways.Add(way);
            }
            return ways;
        }

        /// <summary>The length of the way as a loop: the distances between its points, the last back to the first included.</summary>
        public double EuclideanLength => Count < 2 ? 0 : this.Zip(this.Skip(1).Concat(this.Take(1)), (a, b) => a.distanceTo(b)).Sum();
    }
}
