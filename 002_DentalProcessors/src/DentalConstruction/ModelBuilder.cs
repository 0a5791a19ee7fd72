using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native model builder; only pointers to its support pins are handed on here
    /// (RunAttachPinParameters), so both stay opaque native values.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ModelBuilder
    {
        private long _nativeData;

        /// <summary>A support pin attached to the model; opaque native value.</summary>
        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        public struct SupportPin
        {
            private long _nativeData;
        }
    }
}
