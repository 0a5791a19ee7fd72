// Stand-in for the CAD host's handler of the mouse leaving a viewer object (DentalBaseDotNet.OnMouseLeaveObjectEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnMouseLeaveObjectEvent(ViewerMouseEventArgs args);
}
