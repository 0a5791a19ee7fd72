using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
    public partial class LoadBridgeModelsProcessor
    {
        /// <summary>The bridge the step works on next among the bridges found.</summary>
        protected virtual List<Tooth> FindNextBridge(List<List<Tooth>> allBridges, List<Tooth> tryTeeth, ref int priority)
        {
            return null;
        }
    }
}
