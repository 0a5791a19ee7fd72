/*
 * A native C++ type that managed code sees only as an opaque 36-byte block.
 */
namespace DentalConstruction.SplitDenture;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct CenterLinePoint
{
    private float _data;
}
