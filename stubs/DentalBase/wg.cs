// Stand-in for the CAD host's native 4x4 matrix (DentalBase.wg); not the host's code. Row-major.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct wg
    {
        public fixed double m[16];
    }
}
