namespace DentalProcessors
{
    /// <summary>
    /// The processors' module-wide state: the once-per-process licence check states (0 not asked
    /// yet, 1 being asked or refused, 2 granted) and the licence question under this name, which
    /// hands on to Module1.
    /// </summary>
    internal static class ModuleGlobals
    {
        public static int SelectNextStepApplicableTeethLicenseState;

        public static int SelectNextStepForbiddenPartsLicenseState;

        public static int ProsthesisMovingJawApplicableTeethLicenseState;

        public static int JawRidgeApplicableTeethLicenseState;

        public static int JawRidgeForbiddenPartsLicenseState;

        public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
        {
            return Module1.DongleActivatorCheckSyncT(moduleId, flags);
        }

        /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
        public static void ReportDongleCheckFailure()
        {
            Module1.OnDongleCheckFailed();
        }
    }
}
