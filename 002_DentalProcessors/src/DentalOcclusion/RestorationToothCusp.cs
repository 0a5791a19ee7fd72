namespace DentalOcclusion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Opaque 168-byte native value; only its size crosses into managed code.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 168)]
internal struct RestorationToothCusp
{
    private long _data;
}
