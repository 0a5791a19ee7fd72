/*
 * A native C++ type held as an opaque 1736-byte block and flagged UnsafeValueType.
 */
namespace DentalProcessors.ModelSegmentationCutControllerHelper;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 1736)]
internal struct HCutObject
{
    private long _data;
}
