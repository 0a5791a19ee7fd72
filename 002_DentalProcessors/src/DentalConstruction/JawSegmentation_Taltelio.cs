using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native jaw segmentation that JawSegmentationProcessor holds a pointer to; opaque native
    /// value.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct JawSegmentation_Taltelio
    {
        private long _nativeData;
    }
}
