// Stand-in for the CAD host's DentalBaseDotNet.ControlPointEventType (what happened to a control point
// of a spline the user edits); not the host's code. The sources read no value of it.
namespace DentalBaseDotNet
{
    public enum ControlPointEventType
    {
    }
}
