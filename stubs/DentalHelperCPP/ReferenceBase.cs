// Stand-in for the CAD host's native reference holder base (DentalHelperCPP.ReferenceBase); not the host's code.
// Its first field points at the referenced native object.
using System.Runtime.InteropServices;

namespace DentalHelperCPP
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public unsafe struct ReferenceBase
    {
        public void* Reference;
    }
}
