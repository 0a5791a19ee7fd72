/*
 * A native C++ type held as an opaque 192-byte block and flagged UnsafeValueType.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 192)]
internal struct VirtualGingivaWithToothDeformerNativeToothModelInfoData
{
    private long _data;
}
