// Stand-in for the CAD host's tooth segmentation functions of the kernel (DentalBaseDotNet.ToothSegmentationDotNet);
// not the host's code.
using DentalData;

namespace DentalBaseDotNet
{
    public static class ToothSegmentationDotNet
    {
        /// <summary>Marks the cervical border of the segmented tooth where it meets the gingiva (a kernel algorithm:
        /// the tooth is left as it is here).</summary>
        public static void MarkCervicalBorderFromGingiva(ToothPart segmentedTooth, ToothPart gingiva, Vec3 axisOcclusal, Vec3 axisMesial)
        {
        }
    }
}
