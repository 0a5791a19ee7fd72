// Stand-in for the CAD host's licence checks under the name DongleActivatorToolSyncLoad; not the host's code.
// A thin name: it hands on to DentalHelperLib.DongleChecks (through Module1), which refuses.
public static class DongleActivatorToolSyncLoad
{
    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return Module1.DongleActivatorCheckSyncT(moduleId, flags);
    }
}
