// Stand-in for the CAD host's licence checks under the name LicenseGuard; not the host's code.
// A thin name: it hands on to DentalHelperLib.DongleChecks (through Module1), which refuses.
public static class LicenseGuard
{
    /// <summary>The processors' three-state licence check: 0 not asked yet, 1 being asked (or refused), 2 granted.</summary>
    public static int LicenseCheckState;

    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return Module1.DongleActivatorCheckSyncT(moduleId, flags);
    }

    /// <summary>What a failed check calls: it reports the missing licence and returns.</summary>
    public static void RevokeLicense()
    {
        Module1.OnDongleCheckFailed();
    }

    /// <summary>The static-jaw guide bottom's three-state licence check: 0 not asked yet, 1 being asked (or refused), 2 granted.</summary>
    public static int BottomForStaticJawLicenseState;

    /// <summary>What a failed check calls: it reports the missing licence and returns.</summary>
    public static void OnLicenseCheckFailed()
    {
        Module1.OnDongleCheckFailed();
    }
}
