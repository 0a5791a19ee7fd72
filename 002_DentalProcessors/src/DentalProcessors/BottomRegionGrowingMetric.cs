/*
 * A native C++ type that managed code sees only as an opaque 24-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct BottomRegionGrowingMetric
{
    private long _data;
}
