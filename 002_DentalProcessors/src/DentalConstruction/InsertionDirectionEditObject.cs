using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>The native insertion direction editor: an axis editor (its first member, so a pointer to it is one to the axis editor).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InsertionDirectionEditObject
    {
        public AxisEditObject Axis;
    }
}
