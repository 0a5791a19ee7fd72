/*
 * A native C++ type that managed code sees only as an opaque 8-byte block.
 */
namespace DentalProcessors;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct __abcdefgh1234class_
{
    private long _data;
}
