/*
 * A native C++ type that managed code sees only as an opaque 20-byte block.
 */
namespace DentalConstruction.ToothplacementHelpers;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct Results
{
    private int _data;
}
