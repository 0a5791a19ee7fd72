// Stand-in for the CAD host's cylinder shown in the viewer (DentalBaseDotNet.CylinderObject); not the host's code. Draws nothing.
namespace DentalBaseDotNet
{
    public class CylinderObject : ViewerObject
    {
        public CylinderObject(Viewer viewer, Vec3 center, double radius, Vec3 axis, double length, bool closed)
            : base(viewer)
        {
            Center = center;
            Radius = radius;
            Axis = axis;
            Length = length;
            Closed = closed;
        }

        public Vec3 Center { get; }

        public double Radius { get; }

        public Vec3 Axis { get; }

        public double Length { get; }

        public bool Closed { get; }

        public CylinderObject(DentalData.Scene scene, Vec3 center, double radius, Vec3 axis, double length, bool closed)
            : this(scene.Viewer, center, radius, axis, length, closed)
        {
        }
    }
}
