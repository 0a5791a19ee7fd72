// Stand-in for the CAD host's DentalData.ConnectToothToToothDirectlyMode (how a bridge connector may join two teeth directly); not the host's code.
// Members: every name the sources use; a construction parameter holds the value as a number
// (0 or unset: the default).
namespace DentalData
{
    public enum ConnectToothToToothDirectlyMode
    {
        Unknown = -1,
        DefaultObeyConstructionParamsAndUserConstraints = 0,
        Default = DefaultObeyConstructionParamsAndUserConstraints,
        Disabled,
        ToothToToothAllowedObeyUserConstraints,
        ToothToToothAllowedIgnoreUserConstraints,
        ToothToToothAllowedIgnoreUserConstraintsAndForceMaximumWidthAndThickness,
        ToothToToothDirectlyPreferred,
        ToothToToothDirectlyIgnoreUserConstraints,
        ToothToToothDirectlyIgnoreUserConstraintsAndForceMaximumWidthAndThickness,
        ToothToToothForceOnAndEnableToothToToothConnectorThroughThickness,
        ToothToToothPossibleWithUserConstraintsActive,
        ToothToToothPossibleWithUserConstraintsDeactivated,
        ToothToToothPossibleWithUserConstraintsForced,
        ToothToToothWithPossiblyUserConstraintsActive,
        ToothToToothForceOnWithUserConstraintsDeactivated,
    }
}
