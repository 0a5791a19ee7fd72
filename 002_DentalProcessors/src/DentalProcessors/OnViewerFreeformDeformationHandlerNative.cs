/*
 * A public native C++ type that managed code sees only as an opaque 24-byte block.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalProcessors;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
public struct OnViewerFreeformDeformationHandlerNative
{
    private long _data;
}
