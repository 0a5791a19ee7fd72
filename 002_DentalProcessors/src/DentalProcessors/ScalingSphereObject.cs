/*
 * A native C++ type held as an opaque 1280-byte block and flagged UnsafeValueType.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 1280)]
internal struct ScalingSphereObject
{
    private long _data;
}
