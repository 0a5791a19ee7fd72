// Stand-in for the CAD host's service interface DentalServices.IImageFeatureDetectionService; not the host's code.
namespace DentalServices
{
    public interface IImageFeatureDetectionService
    {
    }
}
