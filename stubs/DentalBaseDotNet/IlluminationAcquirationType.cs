// Stand-in for the CAD host's DentalBaseDotNet.IlluminationAcquirationType (how an object's lighting is held while a
// computation runs on it); not the host's code. Members: every name the sources use.
namespace DentalBaseDotNet
{
    public enum IlluminationAcquirationType
    {
        BlockLightning,
        Weak,
        AcquireAllVisible,
    }
}
