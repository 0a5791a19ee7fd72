// Stand-in for the CAD host's DentalBaseDotNet.MeshCurveObjectDotNet (a curve along a way on an object's
// mesh, shown as a line); not the host's code. It keeps the way's points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public class MeshCurveObjectDotNet : IDisposable
    {
        public MeshCurveObjectDotNet(ViewerObject obj, MeshWay way)
        {
            PointsGlobal = new List<Vec3>(way);
        }

        /// <summary>The curve's points in world coordinates.</summary>
        public List<Vec3> PointsGlobal { get; }

        public void Dispose()
        {
        }

        private readonly List<Vec3> m_PointsLocal;

        public MeshCurveObjectDotNet(IEnumerable<Vec3> pointsLocal)
        {
            m_PointsLocal = pointsLocal.ToList();
        }

        public int PointCount => m_PointsLocal.Count;

        /// <summary>The points in the coordinates of the mesh the curve lies on.</summary>
        public List<Vec3> PointsLocal => new List<Vec3>(m_PointsLocal);
    }
}
