// Stand-in for the CAD host's kind of holes a mesh's hole closing closes (DentalBaseDotNet.CloseHoleType); not the host's code.
namespace DentalBaseDotNet
{
    public enum CloseHoleType
    {
        chtAll,
    }
}
