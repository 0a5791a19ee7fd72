// Stand-in for the CAD host's DentalData.OcclusalPlaneRegistrationMode (how a denture case's occlusal
// plane is registered); not the host's code. Members: the names the sources use.
namespace DentalData
{
    public enum OcclusalPlaneRegistrationMode
    {
        OcclusalPlaneOverall,
        ProstheticBiteTemplateWithCustomOcclusalPlaneRegistration,
    }
}
