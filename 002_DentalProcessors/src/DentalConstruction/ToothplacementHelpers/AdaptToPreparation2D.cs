/*
 * A native C++ type that managed code sees only as an opaque 184-byte block.
 */
namespace DentalConstruction.ToothplacementHelpers;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 184)]
internal struct AdaptToPreparation2D
{
    private long _data;
}
