// Stand-in for the CAD host's filters of teeth that may form a bridge (DentalData.ToothBridgeFilters); not the host's code.
namespace DentalData
{
    public static class ToothBridgeFilters
    {
        /// <summary>Two neighbouring teeth may be in one bridge when they are in the same jaw.</summary>
        public static bool? IsPossibleBridgeNeighbour(Tooth a, Tooth b)
        {
            return a.IsUpper == b.IsUpper;
        }
    }
}
