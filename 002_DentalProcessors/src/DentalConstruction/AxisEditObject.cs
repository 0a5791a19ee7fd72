using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>
    /// The native axis editor's state: per tooth number (0-99) whether the angle of the tooth's
    /// axis is shown and the angle (radians) from which it is shown as dangerous.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AxisEditObject
    {
        public const int ToothNumbers = 100;

        public fixed int AngleVisualization[ToothNumbers];

        public fixed float AngleDangerousLimit[ToothNumbers];
    }
}
