// Stand-in for the CAD host's welnodor.Maintenance.ExoAppInfo (usage statistics, another name of SolverenAppInfo);
// not the host's code. A thin name: it hands on to SolverenAppInfo.
namespace welnodor.Maintenance
{
    public static class ExoAppInfo
    {
        /// <summary>Counts one use of the feature (SolverenAppInfo.StatisticsLogUsage).</summary>
        public static void StatisticsLogUsage(string feature)
        {
            SolverenAppInfo.StatisticsLogUsage(feature);
        }
    }
}
