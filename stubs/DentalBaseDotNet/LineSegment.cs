// Stand-in for the CAD host's line segment (DentalBaseDotNet.LineSegment); not the host's code.
namespace DentalBaseDotNet
{
    public class LineSegment
    {
        public LineSegment(Vec3 start, Vec3 end)
        {
            Start = start;
            End = end;
        }

        public Vec3 Start { get; set; }

        public Vec3 End { get; set; }
    }
}
