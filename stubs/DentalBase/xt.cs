// Stand-in for the CAD host's native classes DentalBase.xt (mesh factory and jaw curve objects);
// not the host's code. Only their sizes are known here; they live in unmanaged memory.
using System.Runtime.InteropServices;

namespace DentalBase
{
    public class xt
    {
        /// <summary>Native mesh factory object (60 bytes, deleted with that size).</summary>
        [StructLayout(LayoutKind.Sequential, Size = 60)]
        public struct apq
        {
        }

        /// <summary>Native jaw curve object.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        public struct xu
        {
        }
    }
}
