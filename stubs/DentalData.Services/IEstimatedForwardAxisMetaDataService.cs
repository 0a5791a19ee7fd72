// Stand-in for the CAD host's DentalData.Services.IEstimatedForwardAxisMetaDataService (estimates a
// scan's forward axis and keeps it with the part's mesh data); not the host's code.
using DentalData;

namespace DentalData.Services
{
    public interface IEstimatedForwardAxisMetaDataService
    {
        /// <summary>Estimates the part's forward axis and keeps it with the part's mesh data.</summary>
        void EstimateAndStoreForwardAxis(ToothPart part);
    }
}
