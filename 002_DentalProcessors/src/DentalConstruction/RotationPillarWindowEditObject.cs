using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>The native editor of a pillar window's rotation: an angle editor (first, so a pointer to it is one to the angle editor).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RotationPillarWindowEditObject
    {
        public AngleEditObject AngleEdit;
    }
}
