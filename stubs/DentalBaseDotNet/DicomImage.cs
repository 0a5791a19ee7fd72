// Stand-in for the CAD host's DICOM image (DentalBaseDotNet.DicomImage, one slice of a DicomSeries); not the
// host's code.
namespace DentalBaseDotNet
{
    public class DicomImage
    {
        /// <summary>The distance of the image's voxel centres (x, y, and to the next slice), in mm.</summary>
        public Vec3 Spacing { get; set; }
    }
}
