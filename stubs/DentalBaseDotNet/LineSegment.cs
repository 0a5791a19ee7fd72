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

        /// <summary>The point of the line nearest to p: on the segment when clamped, else on the infinite line through it.</summary>
        public Vec3 nearestPoint(Vec3 p, bool clampToSegment)
        {
            Vec3 d = End - Start;
            double lengthSquared = d.SquareLength;
            if (lengthSquared == 0)
                return Start;
            double t = (p - Start).Dot(d) / lengthSquared;
            if (clampToSegment)
                t = System.Math.Max(0, System.Math.Min(1, t));
            return Start + d * t;
        }
    }
}
