// Stand-in for the CAD host's handler called after the viewer drew a frame (DentalBaseDotNet.OnFinishedFrameEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnFinishedFrameEvent(Viewer viewer);
}
