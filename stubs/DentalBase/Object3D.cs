// Stand-in for the CAD host's native DentalBase.Object3D (the native object behind a viewer object); not the
// host's code. Its layout is not known here: it is only handed on by pointer.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct Object3D
    {
    }
}
