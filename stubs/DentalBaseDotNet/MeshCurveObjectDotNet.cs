// Stand-in for the CAD host's DentalBaseDotNet.MeshCurveObjectDotNet (a curve along a way on an object's
// mesh, shown as a line); not the host's code. It keeps the way's points.
using System;
using System.Collections.Generic;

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
    }
}
