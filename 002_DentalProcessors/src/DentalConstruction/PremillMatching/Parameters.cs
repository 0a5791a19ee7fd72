/*
 * A native C++ type that managed code sees only as an opaque 64-byte block.
 */
namespace DentalConstruction.PremillMatching;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct Parameters
{
    private int _data;
}
