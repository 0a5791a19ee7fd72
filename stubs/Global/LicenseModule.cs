// Stand-in for the CAD host's licence checks under the name LicenseModule; not the host's code.
// A thin name: it hands on to DentalHelperLib.DongleChecks (through Module1), which refuses.
public static class LicenseModule
{
    /// <summary>The guide design steps' three-state licence check: 0 not asked yet, 1 being asked (or refused), 2 granted.</summary>
    public static int DongleCheckState;

    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return Module1.DongleActivatorCheckSyncT(moduleId, flags);
    }

    /// <summary>What a failed check calls: it reports the missing licence and returns.</summary>
    public static void OnDongleCheckFailed()
    {
        Module1.OnDongleCheckFailed();
    }
}
