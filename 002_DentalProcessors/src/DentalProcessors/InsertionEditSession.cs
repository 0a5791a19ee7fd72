/*
 * Holds the average, occlusal and tooth axes as public fields.
 */
namespace DentalProcessors
{
    #region


    #endregion

    public class InsertionEditSession
    {
        public AxisInfo3D AverageAxis;

        public AxisInfo3D OcclusalAxis;

        public AxisInfo3D ToothAxis;
    }
}
