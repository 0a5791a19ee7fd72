// Stand-in for the CAD host's DentalData.License (licence questions of the data model); not the host's code.
// A thin name: it asks DentalHelperLib.DongleChecks, which refuses, and reports the missing licence when asked to.
using DentalHelperLib;

namespace DentalData
{
    public static class License
    {
        public static bool? IsProducionBlankAlignmentAggregateAllowedByLicense(bool reportWhenMissing)
        {
            bool licensed = DongleChecks.IsFeatureLicensed("ProductionBlankAlignmentAggregate");
            if (!licensed && reportWhenMissing)
                DongleChecks.ReportMissingLicense(0);
            return licensed;
        }

        /// <summary>Whether the licence grants the occlusal rim design: it asks DongleChecks, which refuses.</summary>
        public static bool? IsOcclusalRimAllowed()
        {
            return DongleChecks.IsFeatureLicensed("OcclusalRim");
        }
    }
}
