// Stand-in for the CAD host's DentalData.ConnectorShapeMillingCompensationOnBottomMode (whether a connector's bottom gets the milling compensation); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum ConnectorShapeMillingCompensationOnBottomMode
    {
        Undefined,
        Default,
        Enabled,
        Disabled,
        Disable,
        Optional,
        OptionalByDefault,
        OptionalAndChangedByUser,
        ForceHard,
        ForceBehindContactPointsIfNeeded,
    }
}
