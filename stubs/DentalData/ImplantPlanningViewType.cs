// Stand-in for the CAD host's DentalData.ImplantPlanningViewType (the kinds of implant planning views); not the host's code.
namespace DentalData
{
    public enum ImplantPlanningViewType
    {
        Viewer,
        Panoramic,
        Lateral,
        implantPlanningViewFrontalAxial,
        implantPlanningViewDistalLingualOcclusalAxial,
    }
}
