// Stand-in for the CAD host's DentalBaseDotNet.ViewerMouseButtons (mouse buttons, as flags); not the host's code.
namespace DentalBaseDotNet
{
    [System.Flags]
    public enum ViewerMouseButtons
    {
        None = 0,
        LeftButton = 1,
        RightButton = 2,
        MiddleButton = 4,
        eViewerMouseButtonLeft = LeftButton,

        Left = LeftButton,
    }
}
