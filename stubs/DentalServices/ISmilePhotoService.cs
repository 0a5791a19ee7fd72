// Stand-in for the CAD host's service interface DentalServices.ISmilePhotoService; not the host's code.
namespace DentalServices
{
    public interface ISmilePhotoService
    {
    }
}
