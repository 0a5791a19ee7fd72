// Stand-in for the CAD host's native colour (DentalBase.ColorRGBA, red, green, blue and alpha bytes); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorRGBA
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }
}
