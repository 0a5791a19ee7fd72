// Stand-in for the CAD host's arrow shown in the viewer (DentalBaseDotNet.ArrowObject); not the host's code.
using DentalData;
namespace DentalBaseDotNet
{
    public class ArrowObject : ViewerObject
    {
        public ArrowObject(Vec3 from, Vec3 to)
        {
            From = from;
            To = to;
            MatrixToWorld = Matrix4.Translation(from);
        }

        public Vec3 From { get; }

        public Vec3 To { get; }

        /// <summary>The shaft's radius as a share of the arrow's length.</summary>
        public double BodyRadiusToLengthRatio { get; set; }

        public ArrowObject(Scene scene, LineSegment segment)
        {
            Scene = scene;
            Segment = segment;
        }

        public Scene Scene { get; }

        public LineSegment Segment { get; set; }

        public double BodyHeadLengthRatio { get; set; }

        public ArrowObject(Viewer viewer, LineSegment axis)
            : base(viewer)
        {
            Axis = axis;
        }

        public LineSegment Axis { get; }

        /// <summary>Heads at both ends.</summary>
        public bool Bidirectional { get; set; }

        public DrawStyle3D DrawStyle3D { get; set; }

        /// <summary>Radius of the head over the radius of the body.</summary>
        public double HeadRadiusToBodyRadiusRatio { get; set; }

        /// <summary>The thickness the arrow is drawn with.</summary>
        public double LineThickness { get; set; } = 1.0;

        private Vec3? m_Start;

        private Vec3? m_End;

        /// <summary>Where the arrow starts (its From until moved).</summary>
        public Vec3 Start
        {
            get { return m_Start ?? From; }
            set { m_Start = value; }
        }

        /// <summary>Where the arrow points to (its To until moved).</summary>
        public Vec3 End
        {
            get { return m_End ?? To; }
            set { m_End = value; }
        }
    }
}
