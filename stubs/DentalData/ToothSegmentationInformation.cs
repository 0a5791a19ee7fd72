// Stand-in for the CAD host's information on a tooth found in a scan (DentalData.ToothSegmentationInformation);
// not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public class ToothSegmentationInformation
    {
        /// <summary>The number of the tooth.</summary>
        public int ToothNumber { get; set; }

        /// <summary>Where the tooth stands in the scan (NaN when not known).</summary>
        public Vec3 Position { get; set; } = Vec3.NaN;
    }
}
