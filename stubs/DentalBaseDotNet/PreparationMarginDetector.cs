// Stand-in for the CAD host's preparation margin detector (DentalBaseDotNet.PreparationMarginDetector); not the host's code.
// The host finds the margin from the curvature of the scan; the stand-in answers the simplest
// curve derived from the mesh: its longest open border, the line where a cut die scan ends.
// Its point markers are kept as state, not drawn.
using System.Collections.Generic;
using System.Linq;
using DentalBase;

namespace DentalBaseDotNet
{
    public unsafe class PreparationMarginDetector : ViewerObject
    {
        /// <summary>Whether the detected points are shown as markers.</summary>
        public bool VisiblePointMarkers { get; set; }

        /// <summary>
        /// The margin on the part's mesh near the clicked positions: its longest border loop, in the
        /// mesh's coordinates; null when the mesh has no border (closed) or no mesh.
        /// </summary>
        public MeshCurveObjectDotNet DetectMargin(ViewerObject part, List<Vec3> clickedPositions)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null)
                return null;
            var edges = new HashSet<long>();
            for (int i = 0; i < mesh->TriangleCount; i++)
                for (int c = 0; c < 3; c++)
                    edges.Add(Key(mesh->Triangles[3 * i + c], mesh->Triangles[3 * i + (c + 1) % 3]));
            var next = new Dictionary<int, int>();
            foreach (long e in edges)
            {
                int a = (int)(e >> 32), b = (int)(e & 0xffffffff);
                if (!edges.Contains(Key(b, a)))
                    next[a] = b;
            }
            List<int> longest = null;
            var visited = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                var loop = new List<int>();
                for (int v = start; visited.Add(v) && next.ContainsKey(v); v = next[v])
                    loop.Add(v);
                if (longest == null || loop.Count > longest.Count)
                    longest = loop;
            }
            if (longest == null || longest.Count < 3)
                return null;
            return new MeshCurveObjectDotNet(longest.Select(v => mesh->GetVertex(v))) { MatrixToWorld = part.MatrixToWorld };
        }

        private static long Key(int from, int to)
        {
            return ((long)from << 32) | (uint)to;
        }
    }
}
