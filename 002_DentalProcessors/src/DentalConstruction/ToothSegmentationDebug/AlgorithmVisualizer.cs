/*
 * A native C++ type held as an opaque 128-byte block. UnsafeValueType flags it as holding a buffer
 * that could overrun.
 */
namespace DentalConstruction.ToothSegmentationDebug;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 128)]
internal struct AlgorithmVisualizer
{
    private long _data;
}
