// Stand-in for the CAD host's DentalData.ImplantPlanningData (the implant planning data of a case); not the host's code.
namespace DentalData
{
    public class ImplantPlanningData
    {
        /// <summary>The registration of the DICOM volume to the static jaw, or null.</summary>
        public DicomRegistrationInformation RegistrationInformation { get; set; }

        /// <summary>The registration of the DICOM volume to the moving jaw, or null.</summary>
        public DicomRegistrationInformation RegistrationInformationForMovingJaw { get; set; }

        public InspectionModeState InspectionModeState { get; set; }
    }
}
