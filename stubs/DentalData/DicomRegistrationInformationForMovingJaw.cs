// Stand-in for the CAD host's DentalData.DicomRegistrationInformationForMovingJaw (how the moving jaw's
// DICOM volume is aligned); not the host's code.
namespace DentalData
{
    public class DicomRegistrationInformationForMovingJaw : DicomRegistrationInformation
    {
        public DicomRegistrationInformationForMovingJaw(DicomScan dicomScan)
        {
            DicomScan = dicomScan;
        }

        /// <summary>The transformations of the patient's volume made after this volume was aligned, in order.</summary>
        public DentalBaseDotNet.Matrix4 AccumulatedSubsequentPatientDicomScanTransformationMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;
    }
}
