// Stand-in for the CAD host's native curve on a mesh (DentalBase.MeshCurveObject); not the host's code. The code
// here only keeps a pointer to it, so it holds nothing.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MeshCurveObject
    {
    }
}
