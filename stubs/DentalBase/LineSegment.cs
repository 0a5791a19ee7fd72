// Stand-in for the CAD host's native line segment (DentalBase.LineSegment); not the host's code.
// 28 bytes as the host's: the two end points and the line's thickness, in single precision.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct LineSegment
    {
        public float StartX, StartY, StartZ;
        public float EndX, EndY, EndZ;
        public float Thickness;
    }
}
