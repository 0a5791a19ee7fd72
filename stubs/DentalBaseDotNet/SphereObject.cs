// Stand-in for the CAD host's sphere shown in the viewer (DentalBaseDotNet.SphereObject); not the host's code.
// Keeps its center and radius; draws nothing.
using DentalData;

namespace DentalBaseDotNet
{
    public class SphereObject : ViewerObject
    {
        public SphereObject(Scene scene, Vec3 center, double radius, bool animate)
        {
            Scene = scene;
            Center = center;
            Radius = radius;
        }

        public Scene Scene { get; }

        public Vec3 Center { get; set; }

        public double Radius { get; set; }

        /// <summary>A sphere in the scene the viewer shows.</summary>
        public SphereObject(Viewer viewer, Vec3 center, double radius, bool animate)
            : this(viewer.Scene, center, radius, animate)
        {
        }

        /// <summary>A sphere at the origin with radius 1, to be placed later.</summary>
        public SphereObject()
            : this((Scene)null, Vec3.Zero, 1.0, false)
        {
        }
    }
}
