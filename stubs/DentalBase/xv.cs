// Stand-in for the CAD host's native class DentalBase.xv (the peaks found along a jaw curve); not the host's code.
// Only its size is known here; it lives in unmanaged memory.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct xv
    {
    }
}
