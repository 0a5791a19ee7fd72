namespace DentalConstruction
{
    /// <summary>The native functions of the axis editors.</summary>
    public static unsafe class XXDP_dll
    {
        /// <summary>Shows (onOff 1) or hides (0) the angle of the tooth's axis, dangerous from the limit (radians) on; other tooth numbers are ignored.</summary>
        public static void sse_own_axis_visualization(AxisEditObject* axisEditObject, int toothNumber, int onOff, float angleDangerousLimit)
        {
            if (axisEditObject == null || toothNumber < 0 || toothNumber >= AxisEditObject.ToothNumbers)
                return;
            axisEditObject->AngleVisualization[toothNumber] = onOff;
            axisEditObject->AngleDangerousLimit[toothNumber] = angleDangerousLimit;
        }
    }
}
