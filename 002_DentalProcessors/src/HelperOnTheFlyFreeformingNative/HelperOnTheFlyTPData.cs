/*
 * A public native C++ type held as an opaque 496-byte block and flagged UnsafeValueType.
 */
namespace HelperOnTheFlyFreeformingNative;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 496)]
public struct HelperOnTheFlyTPData
{
    private long _data;
}
