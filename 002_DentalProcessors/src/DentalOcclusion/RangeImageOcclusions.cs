/*
 * A public native C++ type held as an opaque 352-byte block. It is flagged UnsafeValueType and is
 * not CLS-compliant.
 */
namespace DentalOcclusion;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 352)]
[CLSCompliant(false)]
public struct RangeImageOcclusions
{
    private long _data;
}
