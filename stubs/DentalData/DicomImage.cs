// Stand-in for the CAD host's DICOM image (one slice of a DentalData.DicomSeries); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public class DicomImage
    {
        /// <summary>The distance of the image's voxel centres (x, y, and to the next slice), in mm.</summary>
        public Vec3 Spacing { get; set; }
    }
}
