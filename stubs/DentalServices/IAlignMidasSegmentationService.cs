// Stand-in for the CAD host's service interface DentalServices.IAlignMidasSegmentationService; not the host's code.
namespace DentalServices
{
    public interface IAlignMidasSegmentationService
    {
    }
}
