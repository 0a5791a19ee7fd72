/*
 * A native C++ type that managed code sees only as an opaque 16-byte block.
 */
namespace JawModelingHelperNative;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct ToothChainSplineConstrainer
{
    private long _data;
}
