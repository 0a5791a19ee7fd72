// Stand-in for the CAD host's DentalBaseDotNet.ViewDefinition (the camera a scene is shown with); not the host's code.
namespace DentalBaseDotNet
{
    public class ViewDefinition
    {
    }
}
