// Stand-in for the CAD host's spline curve shown and edited in the viewer
// (DentalBaseDotNet.SplineCurveDrawingInterface); not the host's code. Draws nothing.
namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface : ViewerObject
    {
    }
}
