// Stand-in for the CAD host's DentalData.SurgicalGuideCustomImplantRotationMarkerType (where the
// rotation marker of a custom implant sits on the guide); not the host's code.
namespace DentalData
{
    public enum SurgicalGuideCustomImplantRotationMarkerType
    {
        InvalidValue_OrNotYetSet = 0,
        BestPosition,
        AtRotationLock,
    }
}
