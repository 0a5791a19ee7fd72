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
    }
}
