// Stand-in for the CAD host's native seed points of a tooth segmentation (DentalBase.ToothSegmentationSeedPoints); not the host's code.
// The code here only keeps pointers to it, so it holds nothing.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ToothSegmentationSeedPoints
    {
    }
}
