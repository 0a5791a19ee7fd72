// Stand-in for the CAD host's licence modules under the name DongleModule; not the host's code.
// A thin name: the module numbers the processors ask DentalHelperLib.DongleChecks about.
namespace DentalData
{
    public static class DongleModule
    {
        /// <summary>The three-state licence check of the scan-abutment matching: 0 not asked yet, 1 being asked (or refused), 2 granted.</summary>
        public static int DongleCheckState;

        /// <summary>The mandibular canal step's own three-state licence check (same states).</summary>
        public static int CheckState;

        public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
        {
            return DentalHelperLib.DongleChecks.DongleActivatorCheckSyncT(moduleId, flags);
        }

        /// <summary>What a failed check calls: it reports the missing licence and returns.</summary>
        public static void ReportDongleMissing()
        {
            DentalHelperLib.DongleChecks.ReportMissingLicense(0);
        }

        /// <summary>What the canal step's failed check calls: it reports the missing licence and returns.</summary>
        public static void ReportMissingDongle()
        {
            ReportDongleMissing();
        }

        /// <summary>The implant planning module.</summary>
        public const int ImplantPlanningCore = 11;

        /// <summary>The surgical guide module.</summary>
        public const int ImplantPlanningSurgicalGuide = 34;

        /// <summary>What a failed licence check calls: handed on to Module1, which reports the missing licence.</summary>
        public static void OnDongleCheckFailed()
        {
            Module1.OnDongleCheckFailed();
        }
    }
}
