// Stand-in for the CAD host's DentalData.DongleHelper (the licence helper, a thin name): it hands on to
// DentalHelperLib.DongleChecks, which refuses; not the host's code.
using DentalHelperLib;

namespace DentalData
{
    public static class DongleHelper
    {
        public static bool DongleActivatorCheckSyncT(int moduleId, int flags)
        {
            return DongleChecks.DongleActivatorCheckSyncT(moduleId, flags);
        }

        /// <summary>What a failed licence check calls: it reports the missing licence and returns.</summary>
        public static void HandleMissingDongle()
        {
            DongleChecks.ReportMissingLicense(0);
        }

        public static bool DongleActivatorCheckSyncT(uint moduleId, int flags)
        {
            return DongleActivatorCheckSyncT((int)moduleId, flags);
        }

        /// <summary>Where the dongle check stands.</summary>
        public enum DongleStatusEnum
        {
            PendingLoadingHardware,
            HardwareMissing,
            OK,
        }

        /// <summary>The state of the dongle check: pending until a step checks once (the check refuses, so it becomes HardwareMissing).</summary>
        public static DongleStatusEnum DongleStatus { get; set; } = DongleStatusEnum.PendingLoadingHardware;

        /// <summary>What a failed hardware check calls: it reports the missing licence and returns.</summary>
        public static void ReportHardwareMissing()
        {
            DongleChecks.ReportMissingLicense(0);
        }
    }
}
