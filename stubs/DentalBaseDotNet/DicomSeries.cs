// Stand-in for the CAD host's series of DICOM images (DentalBaseDotNet.DicomSeries, what a volume is loaded
// from); not the host's code.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class DicomSeries
    {
        /// <summary>The series' UID.</summary>
        public string SeriesUID { get; set; }

        /// <summary>The series' images (slices), in order.</summary>
        public List<DicomImage> Images { get; } = new List<DicomImage>();
    }
}
