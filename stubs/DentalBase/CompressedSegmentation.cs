// Stand-in for the CAD host's native compressed tooth segmentation of a scan (DentalBase.CompressedSegmentation); not the host's code.
// The code here only keeps pointers to it, so it holds nothing.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CompressedSegmentation
    {
    }
}
