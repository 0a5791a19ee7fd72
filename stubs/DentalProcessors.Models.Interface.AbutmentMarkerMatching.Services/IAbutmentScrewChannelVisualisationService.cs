// Stand-in for the CAD host's interface of the screw channel display of abutment matching
// (DentalProcessors.Models.Interface.AbutmentMarkerMatching.Services.IAbutmentScrewChannelVisualisationService); not the host's code.
using DentalData;

namespace DentalProcessors.Models.Interface.AbutmentMarkerMatching.Services
{
    public interface IAbutmentScrewChannelVisualisationService
    {
        void DisplayDefaultScrewChannelIfAngulated(Tooth currentTooth);

        void ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
    }
}
