// Stand-in for the CAD host's native backup of a mesh's deformation (DentalBase.DeformationBackup); not the host's code.
// The code here only keeps pointers to it, so it holds nothing.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct DeformationBackup
    {
    }
}
