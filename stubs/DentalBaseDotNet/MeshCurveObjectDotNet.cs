// Stand-in for the CAD host's curve lying on a mesh, shown in the viewer (DentalBaseDotNet.MeshCurveObjectDotNet); not the host's code.
// Keeps its points in the coordinates of the mesh it lies on and, through MatrixToWorld, in world
// coordinates; draws nothing.
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public class MeshCurveObjectDotNet : ViewerObject
    {
        private readonly List<Vec3> m_PointsLocal;

        public MeshCurveObjectDotNet(IEnumerable<Vec3> pointsLocal)
        {
            m_PointsLocal = pointsLocal.ToList();
        }

        /// <summary>A curve along the way's points (taken as they are).</summary>
        public MeshCurveObjectDotNet(ViewerObject obj, MeshWay way)
            : this(way)
        {
        }

        public int PointCount => m_PointsLocal.Count;

        /// <summary>The points in the coordinates of the mesh the curve lies on.</summary>
        public List<Vec3> PointsLocal => new List<Vec3>(m_PointsLocal);

        /// <summary>The points in world coordinates.</summary>
        public List<Vec3> PointsGlobal => m_PointsLocal.Select(p => MatrixToWorld.Mult(p)).ToList();
    }
}
