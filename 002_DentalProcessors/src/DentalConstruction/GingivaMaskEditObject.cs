using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native edit object of a bone reduction mask: its outline (Arc) swept along the outline's
    /// direction from Bottom to Top (distances along the direction from the plane of the outline's
    /// first corner), and the box of the shape in the mask's own frame (Width and Height across the
    /// direction, Depth along it) that NativeMethods.UpdateReductionMaskShape computes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GingivaMaskEditObject
    {
        public Arc Arc;

        public double Bottom;

        public double Top;

        public double Width;

        public double Height;

        public double Depth;
    }
}
