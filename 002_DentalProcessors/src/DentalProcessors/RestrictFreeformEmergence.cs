/*
 * A native C++ type that managed code sees only as an opaque 112-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 112)]
internal struct RestrictFreeformEmergence
{
    private long _data;
}
