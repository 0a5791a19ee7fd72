// Stand-in for the CAD host's handler called before the viewer draws a frame (DentalBaseDotNet.OnBeginFrameEvent); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void OnBeginFrameEvent(Viewer viewer);
}
