namespace DentalOcclusion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Opaque 24-byte native value; only its size is visible here.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct CVertexExtended
{
    private long _data;
}
