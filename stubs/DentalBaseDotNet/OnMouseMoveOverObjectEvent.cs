// Stand-in for the CAD host's handler of the mouse moving over the viewer's objects (DentalBaseDotNet.OnMouseMoveOverObjectEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnMouseMoveOverObjectEvent(ViewerMouseEventArgs args);
}
