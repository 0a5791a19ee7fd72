// Stand-in for the CAD host's DentalBaseDotNet.ArrowObject (an arrow shown in the viewer along a
// segment); not the host's code. Keeps its shape settings; draws nothing.
namespace DentalBaseDotNet
{
    public class ArrowObject : ViewerObject
    {
        public ArrowObject(Viewer viewer, LineSegment axis)
            : base(viewer)
        {
            Axis = axis;
        }

        public LineSegment Axis { get; }

        public double BodyRadiusToLengthRatio { get; set; }

        public double BodyHeadLengthRatio { get; set; }

        /// <summary>Heads at both ends.</summary>
        public bool Bidirectional { get; set; }
    }
}
