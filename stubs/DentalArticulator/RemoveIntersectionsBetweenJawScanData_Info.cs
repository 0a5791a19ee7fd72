// Stand-in for the CAD host's DentalArticulator.RemoveIntersectionsBetweenJawScanData_Info (the native information of an intersection removal between the jaw scans); not the host's code.
// Only a pointer to it is kept and freed; its layout is not known here.
using System.Runtime.InteropServices;

namespace DentalArticulator
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct RemoveIntersectionsBetweenJawScanData_Info
    {
    }
}
