/*
 * Holds the tooth, occlusal and average axes of one insertion edit session.
 */
namespace DentalProcessors
{
    public class InsertionEditSession
    {
        public AxisInfo3D? ToothAxis;
        public AxisInfo3D? OcclusalAxis;
        public AxisInfo3D? AverageAxis;
    }
}
