// Stand-in for the CAD host's DentalData.ProstheticBaseProcessor (the host's step that makes a denture's base);
// not the host's code.
using System.Collections.Generic;
using DentalHelperLib;

namespace DentalData
{
    public class ProstheticBaseProcessor : IProcessor
    {
        /// <summary>Redraws the production blank visualization of the teeth; nothing is drawn here and nothing is read back.</summary>
        public static void UpdateRenderEffectProductionBlankVisualization(List<Tooth> teeth)
        {
        }
    }
}
