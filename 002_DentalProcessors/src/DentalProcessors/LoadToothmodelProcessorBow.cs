using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
    public partial class LoadToothmodelProcessor
    {
        /// <summary>Registers the loaded bow onto the preparations of the teeth; false when it was not registered.</summary>
        protected virtual bool RegisterBowWithPreparations(List<Tooth> teeth, bool mayEstimateAxis)
        {
            return false;
        }
    }
}
