// Stand-in for the CAD host's DentalBaseDotNet.SurfaceType (the kind of surface a vertex belongs to); not the host's code.
namespace DentalBaseDotNet
{
    public enum SurfaceType : short
    {
        None = 0,
    }
}
