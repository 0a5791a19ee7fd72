// Stand-in for the CAD host's event of a spline the user edits: a control point changed
// (DentalBaseDotNet); not the host's code.
namespace DentalBaseDotNet
{
    public delegate void SplineCurveDrawingInterfaceChangedControlPointEventHandler(SplineCurveDrawingInterface drawInterface, int controlPointID, ControlPointEventType eventType);
}
