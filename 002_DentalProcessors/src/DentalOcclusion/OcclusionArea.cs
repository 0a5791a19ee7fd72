/*
 * A native C++ type that managed code sees only as an opaque 56-byte block.
 */
namespace DentalOcclusion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct OcclusionArea
{
    private long _data;
}
