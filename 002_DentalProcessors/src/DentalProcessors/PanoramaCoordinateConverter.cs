/*
 * A native C++ type that managed code sees only as an opaque 280-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 280)]
internal struct PanoramaCoordinateConverter
{
    private long _data;
}
