// Stand-in for the CAD host's DentalBaseDotNet.SplineCurveDrawingInterface (the viewer tool with which the
// user draws a spline curve on a mesh); not the host's code.
namespace DentalBaseDotNet
{
    public class SplineCurveDrawingInterface
    {
    }
}
