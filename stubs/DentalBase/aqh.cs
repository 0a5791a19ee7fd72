// Stand-in for the CAD host's native mesh factory result (DentalBase.aqh); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct aqh
    {
    }
}
