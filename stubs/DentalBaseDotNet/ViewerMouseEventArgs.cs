// Stand-in for the CAD host's arguments of a mouse event in the viewer (DentalBaseDotNet.ViewerMouseEventArgs); not the host's code.
namespace DentalBaseDotNet
{
    public class ViewerMouseEventArgs
    {
    }
}
