/*
 * A native C++ type that managed code sees only as an opaque 48-byte block.
 */
namespace DentalProcessors.JawCutPlacementControllerHelper;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct Cut
{
    private long _data;
}
