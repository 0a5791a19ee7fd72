/*
 * A native C++ type that managed code sees only as an opaque 8-byte block.
 */
namespace DentalProcessors.qm.__l16;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct LocalClosure
{
    private long _data;
}
