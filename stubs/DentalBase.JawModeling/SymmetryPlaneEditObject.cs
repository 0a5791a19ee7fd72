// Stand-in for the CAD host's native edit object of a symmetry plane (DentalBase.JawModeling.SymmetryPlaneEditObject); not the host's code.
using System.Runtime.InteropServices;

namespace DentalBase.JawModeling
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SymmetryPlaneEditObject
    {
        public bool Enabled;

        /// <summary>The disk's size in its plane.</summary>
        public float DiskDimensionX;

        public float DiskDimensionY;

        /// <summary>The opacity of the controls hidden behind other objects.</summary>
        public float OccludedControlsOpacity;
    }
}
