// Stand-in for the CAD host's DentalData.ThreePointAlignmentInformation (what a three-point alignment of a
// DICOM volume used); not the host's code.
namespace DentalData
{
    public class ThreePointAlignmentInformation
    {
        /// <summary>The density at which the volume's surface was taken for the alignment (NaN until one is set).</summary>
        public double IsoThreshold { get; set; } = double.NaN;
    }
}
