// Stand-in for the CAD host's DentalData.ConnectorDesignEnabledMode (whether a tooth's connectors are designed); not the host's code.
// Members: every name the sources use (the older names stand for the same values).
namespace DentalData
{
    public enum ConnectorDesignEnabledMode
    {
        Undetermined = 0,
        auto = Undetermined,
        ConfigOff = 1,
        no = ConfigOff,
        ConfigLowPriority = 2,
        off = ConfigLowPriority,
        ConfigOn = 3,
        on = ConfigOn,
    }
}
