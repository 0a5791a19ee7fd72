// Stand-in for the CAD host's handler of a mouse release over a viewer object (DentalBaseDotNet.OnMouseUpObjectEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnMouseUpObjectEvent(ViewerMouseEventArgs args);
}
