// Stand-in for the CAD host's native 3D point (DentalBase.yv, three floats); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct yv
    {
        public float x;
        public float y;
        public float z;
    }
}
