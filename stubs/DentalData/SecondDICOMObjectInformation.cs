// Stand-in for the CAD host's DentalData.SecondDICOMObjectInformation (a second DICOM volume of the case, e.g. a
// scan of the prosthesis, and what was chosen to load it); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class SecondDICOMObjectInformation
    {
        /// <summary>The loaded second volume, or null.</summary>
        public DicomScan DicomScan { get; set; }

        /// <summary>The DICOM files the volume is chosen from.</summary>
        public DentalBaseDotNet.DicomInfo DicomInfo { get; set; }

        /// <summary>The chosen series, its UID and the UIDs of its images.</summary>
        public DentalBaseDotNet.DicomSeries SelectedDicomSeries { get; set; }

        public string SelectedDicomSeriesUID { get; set; }

        public List<string> SelectedDicomSeriesImageUIDs { get; set; } = new List<string>();

        /// <summary>Forgets the loaded volume and the chosen series (the volume is to be loaded again); the files and UIDs stay.</summary>
        public void CleanUp()
        {
            DicomScan = null;
            SelectedDicomSeries = null;
        }
    }
}
