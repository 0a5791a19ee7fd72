namespace DentalOcclusion;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Opaque 176-byte native value; Size must follow the native class.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 176)]
internal struct RestorationTooth
{
    private long _data;
}
