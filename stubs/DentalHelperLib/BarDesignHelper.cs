// Stand-in for the CAD host's DentalHelperLib.BarDesignHelper (questions about the bar design);
// not the host's code.
using DentalData;

namespace DentalHelperLib
{
    public static class BarDesignHelper
    {
        /// <summary>Whether the bar carries a split denture: the bar's control marks it so in its mesh data ("BarControlSplitDenture" above 0).</summary>
        public static bool IsSplitDentureBar(ToothPart bar)
        {
            return bar != null && (bar.GetMeshData_Int("BarControlSplitDenture") ?? 0) > 0;
        }
    }
}
