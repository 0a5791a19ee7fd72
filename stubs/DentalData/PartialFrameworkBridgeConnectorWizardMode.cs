// Stand-in for the CAD host's DentalData.PartialFrameworkBridgeConnectorWizardMode (which bridge connectors the wizard makes on a partial framework); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum PartialFrameworkBridgeConnectorWizardMode
    {
        ConfigurationModeUndetermined,
        auto,
        off,
        no,
        virtualGingivaOnly,
        virtualGingivaOrMultipleUnits,
        ConfigurationModeNoBridgeConnectors,
        ConfigurationModeFreehangingBridgeConnectorNotAllowed,
        ConfigurationModeDisallowBridgeConnectorIfTeethPositionedDistalOfLastPillarTooth,
        ConfigurationModeBridgeConnectorsOnlyInOverdentureWorkflow,
    }
}
