// Stand-in for the CAD host's native mesh vertex (DentalBase.CVertex); not the host's code. The code
// here only hands pointers to it on, so it holds nothing.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CVertex
    {
    }
}
