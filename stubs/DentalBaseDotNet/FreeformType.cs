// Stand-in for the CAD host's DentalBaseDotNet.FreeformType (the kinds of mouse movement of the viewer's
// objects); not the host's code. Members: the names the sources use.
namespace DentalBaseDotNet
{
    public enum FreeformType
    {
        None,
        GroupViewingRotationYZ,
        RotationFixedCenterPointXY,
        RotationFixedCenterPointZ,
        eFreeformLocal,
    }
}
