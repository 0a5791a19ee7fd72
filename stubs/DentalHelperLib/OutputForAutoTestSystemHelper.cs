// Stand-in for the CAD host's output for its automatic test system (DentalHelperLib.OutputForAutoTestSystemHelper); not the host's code.
using System.Collections.Generic;

namespace DentalHelperLib
{
    public static class OutputForAutoTestSystemHelper
    {
        /// <summary>The connector sizes measured on a bridge (one entry per connector).</summary>
        public class BridgeConstraintsData
        {
            public List<double> AreaValues { get; set; } = new List<double>();

            public List<double> WidthValues { get; set; } = new List<double>();

            public List<double> HeightValues { get; set; } = new List<double>();
        }
    }
}
