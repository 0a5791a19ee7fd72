using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native edit object of an ortho model (model base design); OrthoModelEditInterface only hands
    /// pointers to it on to the native module, so it stays an opaque native value.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct OrthoModelEditObject
    {
        private long _nativeData;
    }
}
