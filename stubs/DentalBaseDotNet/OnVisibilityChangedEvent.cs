// Stand-in for the CAD host's DentalBaseDotNet.OnVisibilityChangedEvent (an object was shown or hidden); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnVisibilityChangedEvent(ViewerObject objThatChanged);
}
