/*
 * A public native C++ type held as an opaque 16-byte block and marked not CLS-compliant.
 */
namespace DentalProcessors;

using DentalBase;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
[CLSCompliant(false)]
public struct ChangedVertex
{
    private long _data;
}
