using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class MergePartsProcessor
    {
        /// <summary>The teeth to merge, bridge by bridge.</summary>
        public virtual List<ToothList> FindBridgesToMerge(List<Tooth> ApplicableTeeth, bool ignoreWaxupsAndBiteSplints)
        {
            return null;
        }

        /// <summary>Merges the parts of one tooth that is in no bridge.</summary>
        protected virtual RetVal RunInternalOnSingleTooth(Tooth t)
        {
            return RetVal.OK;
        }
    }
}
