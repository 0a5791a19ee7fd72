using DentalData;

namespace DentalProcessors
{
    public partial class ProstheticPlaneRegistrationProcessor
    {
        /// <summary>
        /// Has the forward axis of every part this registration moves estimated and kept with the
        /// part's mesh data (by the processor's EstimatedForwardAxisMetaDataService).
        /// </summary>
        private void EstimateForwardAxis()
        {
            foreach (ToothPart tp in GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
                EstimatedForwardAxisMetaDataService?.EstimateAndStoreForwardAxis(tp);
        }
    }
}
