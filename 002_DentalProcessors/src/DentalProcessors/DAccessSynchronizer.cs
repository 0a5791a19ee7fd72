/*
 * A native C++ type that managed code sees only as an opaque 8-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct DAccessSynchronizer
{
    private long _data;
}
