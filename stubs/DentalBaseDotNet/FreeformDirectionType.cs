// Stand-in for the CAD host's DentalBaseDotNet.FreeformDirectionType (the coordinates a free-form movement's
// direction is given in); not the host's code. Members: the names the sources use.
namespace DentalBaseDotNet
{
    public enum FreeformDirectionType
    {
        eFreefromDirectionTypeWorld,
        eFreefromDirectionTypeScreen,
    }
}
