/*
 * A native C++ type held as an opaque 256-byte block and flagged UnsafeValueType.
 */
namespace DentalProcessors.qp.__l401;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 256)]
[UnsafeValueType]
[NativeCppClass]
internal struct EmergenceClipFunc
{
    private long _data;
}
