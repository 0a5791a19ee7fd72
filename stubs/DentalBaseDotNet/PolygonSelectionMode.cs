// Stand-in for the CAD host's DentalBaseDotNet.PolygonSelectionMode (whether the viewer lets the
// user draw a polygon); not the host's code.
namespace DentalBaseDotNet
{
    public enum PolygonSelectionMode
    {
        PolygonSelectionMode_Off,
        PolygonSelectionMode_On,
    }
}
