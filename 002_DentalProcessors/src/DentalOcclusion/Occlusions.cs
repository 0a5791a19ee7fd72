namespace DentalOcclusion;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Public 200-byte native value; CLSCompliant(false) keeps it from CLS-only consumers.
/// </summary>
[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 200)]
[CLSCompliant(false)]
public struct Occlusions
{
    private long _data;
}
