// Stand-in for the CAD host's usage statistics (welnodor.Maintenance.SolverenAppInfo); not the host's code.
// Keeps the count of each use it is told of; sends nothing anywhere.
using System.Collections.Generic;

namespace welnodor.Maintenance
{
    public static class SolverenAppInfo
    {
        /// <summary>How often each feature was used in this run.</summary>
        public static Dictionary<string, int> UsageCounts { get; } = new Dictionary<string, int>();

        public static void StatisticsLogUsage(string feature)
        {
            lock (UsageCounts)
            {
                int count;
                UsageCounts.TryGetValue(feature, out count);
                UsageCounts[feature] = count + 1;
            }
        }
    }
}
