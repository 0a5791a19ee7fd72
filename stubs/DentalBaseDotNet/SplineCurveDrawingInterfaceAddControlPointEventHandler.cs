// Stand-in for the CAD host's event of a spline the user edits: a control point is about to be added
// (DentalBaseDotNet); not the host's code. The handler may refuse the point.
namespace DentalBaseDotNet
{
    public delegate void SplineCurveDrawingInterfaceAddControlPointEventHandler(SplineCurveDrawingInterface drawInterface, int controlPointID, Vec3 position, bool beforePointWasSet, ref bool doNotSetThisPoint);
}
