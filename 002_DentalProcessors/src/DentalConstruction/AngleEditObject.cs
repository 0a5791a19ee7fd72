using System.Runtime.InteropServices;

namespace DentalConstruction
{
    /// <summary>The native angle editor's state: the angle and the range it may take (the range only once one was set).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AngleEditObject
    {
        public double Angle;

        public double MinAngle;

        public double MaxAngle;

        public bool HasRange;

        /// <summary>Sets the angle (radians), kept within the editor's range when it has one.</summary>
        public static unsafe void SetAngle(AngleEditObject* editObject, float angle)
        {
            RotationPillarWindowEditObjectDynamicApi.SetEditAngle(editObject, angle);
        }
    }
}
