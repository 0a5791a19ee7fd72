// Stand-in for the CAD host's arrow shown in the viewer (DentalBaseDotNet.ArrowObject); not the host's code.
// Keeps its segment and shape ratios; draws nothing.
using DentalData;

namespace DentalBaseDotNet
{
    public class ArrowObject : ViewerObject
    {
        public ArrowObject(Scene scene, LineSegment segment)
        {
            Scene = scene;
            Segment = segment;
        }

        public Scene Scene { get; }

        public LineSegment Segment { get; set; }

        public DrawStyle3D DrawStyle3D { get; set; }

        /// <summary>Length of the head over the length of the body.</summary>
        public double BodyHeadLengthRatio { get; set; }

        /// <summary>Radius of the body over its length.</summary>
        public double BodyRadiusToLengthRatio { get; set; }

        public ArrowObject(Vec3 from, Vec3 to)
        {
            From = from;
            To = to;
            MatrixToWorld = Matrix4.Translation(from);
        }

        public Vec3 From { get; }

        public Vec3 To { get; }
    }
}
