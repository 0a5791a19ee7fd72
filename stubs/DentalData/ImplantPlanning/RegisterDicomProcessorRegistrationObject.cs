// Stand-in for the CAD host's DentalData.ImplantPlanning.RegisterDicomProcessorRegistrationObject
// (a mesh the DICOM volume is registered to, with its copy in the primary view); not the host's code.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public class RegisterDicomProcessorRegistrationObject
        {
            /// <summary>The registration object as the primary view shows it (the case's part).</summary>
            public ToothPart RegistrationObjectInPrimaryView { get; set; }
        }
    }
}
