// Stand-in for the CAD host's DentalData.ImplantLibraryRegulatoryClearance (whether an implant library is cleared
// for the markets the software must comply with); not the host's code. The clearance is read from the library's
// signed files, and signature checks stay in force here: a library's signature is never valid, so a library is
// never cleared for a market the software requires.
using System.Collections.Generic;

namespace DentalData
{
    public static class ImplantLibraryRegulatoryClearance
    {
        /// <summary>The markets the software requires a clearance for, separated by commas (the setting for abutment design).</summary>
        public static string DetermineMarketClearancesRequiredBySoftware(bool forAbutmentCAD)
        {
            return string.Join(", ", Config.ApplicationSettings.RegulatoryMarketComplianceRequiredForAbutmentCAD);
        }

        /// <summary>
        /// Whether the implant's library is cleared for the required markets: with none required it is;
        /// otherwise its signature is not valid (it cannot be verified here) and every required market is missing.
        /// </summary>
        public static bool? LibraryHasRequiredRegulatoryMarketClearance(ImplantConfig implantConfig, string requiredMarkets, out List<string> missingClearances, out List<string> unavailableClearances, out bool invalidSignature)
        {
            missingClearances = new List<string>();
            unavailableClearances = new List<string>();
            invalidSignature = false;
            if (string.IsNullOrWhiteSpace(requiredMarkets))
                return true;
            foreach (string market in requiredMarkets.Split(','))
                missingClearances.Add(market.Trim());
            invalidSignature = true;
            return false;
        }
    }
}
