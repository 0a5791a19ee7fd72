// Stand-in for the CAD host's series of DICOM images a volume was loaded from (the type of
// DentalData.DicomScan.LoadedSeries); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class DicomSeries
    {
        /// <summary>The series' images (slices), in order.</summary>
        public List<DicomImage> Images { get; } = new List<DicomImage>();
    }
}
