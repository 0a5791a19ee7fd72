// Stand-in for the CAD host's licence checks under the name DongleLicense; not the host's code.
// A thin name: it hands on to DentalHelperLib.DongleChecks (through Module1), which refuses.
public static class DongleLicense
{
    // The three-state licence checks of the surgical guide manufacturing step: 0 not asked yet,
    // 1 being asked (or refused), 2 granted.
    public static int forbiddenPartsCheckState;

    public static int applicableTeethCheckState;

    public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
    {
        return Module1.DongleActivatorCheckSyncT(moduleId, flags);
    }

    /// <summary>What a failed check calls: it reports the missing licence and returns.</summary>
    public static void ReportMissingDongle()
    {
        Module1.OnDongleCheckFailed();
    }

    // The three-state licence check of the backward planning's placement correction: 0 not asked yet, 1 being asked
    // (or refused), 2 granted.
    public static int CheckState;

    /// <summary>What a failed check calls: it reports the missing licence and returns.</summary>
    public static void OnCheckFailed()
    {
        Module1.OnDongleCheckFailed();
    }
}
