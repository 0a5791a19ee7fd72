/*
 * A native C++ type that managed code sees only as an opaque 56-byte block.
 */
namespace DentalProcessors.qn.__l98;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
internal struct TrimScrewIntoTargetMeshFunc
{
    private long _data;
}
