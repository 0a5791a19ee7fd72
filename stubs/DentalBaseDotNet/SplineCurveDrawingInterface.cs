// Stand-in for the CAD host's spline drawn by the user in the viewer (DentalBaseDotNet.SplineCurveDrawingInterface); not the host's code.
// Keeps the control points the user set; the curve it renders is the polyline through them.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface : BasicEditInterface
    {
        /// <summary>The control points, in world coordinates.</summary>
        public List<Vec3> Points { get; } = new List<Vec3>();

        public int PointCount => Points.Count;

        /// <summary>The points the curve is drawn through: its control points.</summary>
        public List<Vec3> RenderPoints => new List<Vec3>(Points);
    }
}
