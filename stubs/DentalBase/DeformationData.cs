// Stand-in for the CAD host's native deformation backup (DentalBase.DeformationData); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct DeformationData
    {
    }
}
