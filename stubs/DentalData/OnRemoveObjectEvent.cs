// Stand-in for the CAD host's DentalData.OnRemoveObjectEvent (an object was taken out of the scene); not the host's code.
namespace DentalData
{
    public delegate void OnRemoveObjectEvent(DentalBaseDotNet.ViewerObject obj);
}
