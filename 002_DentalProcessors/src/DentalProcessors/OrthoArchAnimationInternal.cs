/*
 * A native C++ type that managed code sees only as an opaque 120-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 120)]
internal struct OrthoArchAnimationInternal
{
    private long _data;
}
