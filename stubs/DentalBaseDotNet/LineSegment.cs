// Stand-in for the CAD host's DentalBaseDotNet.LineSegment (a segment between two points); not the host's code.
namespace DentalBaseDotNet
{
    public class LineSegment
    {
        public LineSegment(Vec3 start, Vec3 end)
        {
            Start = start;
            End = end;
        }

        public Vec3 Start { get; }

        public Vec3 End { get; }
    }
}
