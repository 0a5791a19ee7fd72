// Stand-in for the CAD host's service interface DentalServices.IMidasSegmentationService; not the host's code.
namespace DentalServices
{
    public interface IMidasSegmentationService
    {
    }
}
