// Stand-in for the CAD host's DentalHelperLib.Utils (small helpers of the processors); not the host's code.
namespace DentalHelperLib
{
    public static class Utils
    {
        /// <summary>What a failed licence check calls: it reports the missing licence module and returns.</summary>
        public static void ShowAccessError(int moduleId)
        {
            DongleChecks.ReportMissingLicense(moduleId);
        }
    }
}
