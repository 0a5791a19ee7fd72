// Stand-in for the CAD host's DentalData.ProstheticBiteTemplateChecks (what a denture case's teeth
// allow for occlusal plane registration); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public static class ProstheticBiteTemplateChecks
    {
        /// <summary>Whether one of the teeth is a denture or bite template tooth.</summary>
        public static bool IsOcclusalPlaneRegistrationSupported(List<Tooth> teeth)
        {
            return teeth != null && teeth.Exists(t => t.ReconstructionType == ReconstructionType.Prosthetic || t.ReconstructionType == ReconstructionType.ProstheticBiteTemplate);
        }

        /// <summary>Null without a denture or bite template tooth; with a bite template tooth its own
        /// occlusal plane, else the overall one.</summary>
        public static OcclusalPlaneRegistrationMode? GetOcclusalPlaneRegistrationMode(List<Tooth> teeth)
        {
            if (!IsOcclusalPlaneRegistrationSupported(teeth))
                return null;
            return teeth.Exists(t => t.ReconstructionType == ReconstructionType.ProstheticBiteTemplate)
                ? OcclusalPlaneRegistrationMode.ProstheticBiteTemplateWithCustomOcclusalPlaneRegistration
                : OcclusalPlaneRegistrationMode.OcclusalPlaneOverall;
        }

        /// <summary>
        /// Whether the teeth are those of a denture (prosthetic, bite template, base plate or occlusal
        /// rim tooth among them); null without teeth. Nothing here disallows it, so nothing is reported.
        /// </summary>
        public static bool? IsProstheticBiteTemplateAndAllowed(List<Tooth> teeth, bool reportWhenNotAllowed)
        {
            if (teeth == null || teeth.Count == 0)
                return null;
            return teeth.Exists(t => t.ReconstructionType == ReconstructionType.Prosthetic || t.ReconstructionType == ReconstructionType.ProstheticBiteTemplate
                || t.ReconstructionType == ReconstructionType.ProstheticBasePlate || t.ReconstructionType == ReconstructionType.ProstheticOcclusalRim);
        }
    }
}
