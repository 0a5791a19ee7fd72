// Stand-in for the CAD host's service interface DentalServices.IMultiToothSegmentationService; not the host's code.
namespace DentalServices
{
    public interface IMultiToothSegmentationService
    {
    }
}
