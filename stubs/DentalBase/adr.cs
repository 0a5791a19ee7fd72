// Stand-in for the CAD host's native class DentalBase.adr; not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    public class adr
    {
        /// <summary>Native object owned by OwnedNativeObject.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        public struct baq
        {
        }
    }
}
