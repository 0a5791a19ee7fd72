// Stand-in for the CAD host's native object held by NativeObjectHolder (DentalBase.bar); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct bar
    {
    }
}
