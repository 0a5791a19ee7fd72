// Stand-in for the CAD host's native 4x4 matrix (DentalBase.NativeMatrix4); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct NativeMatrix4
    {
        /// <summary>The sixteen entries, row by row.</summary>
        public fixed double Values[16];
    }
}
