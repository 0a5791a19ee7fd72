/*
 * Opaque 256-byte sequential block standing in for a native C++ class, declaring one long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalProcessors.BuccalMargins.Native
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 256)]
    internal struct EmergenceClipFunc
    {
        private long data;
    }
}
