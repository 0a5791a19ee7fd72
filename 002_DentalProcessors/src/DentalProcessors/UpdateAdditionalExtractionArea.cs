/*
 * A native C++ type that managed code sees only as an opaque 32-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct UpdateAdditionalExtractionArea
{
    private long _data;
}
