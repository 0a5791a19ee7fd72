// Stand-in for the CAD host's handler of an object moved with the mouse (DentalBaseDotNet.OnViewerFreeformMovementEventHandler); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnViewerFreeformMovementEventHandler(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent);
}
