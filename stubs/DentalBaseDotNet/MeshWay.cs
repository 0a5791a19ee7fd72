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
    }
}
