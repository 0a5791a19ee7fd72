// Stand-in for the CAD host's service interface DentalServices.ISmileVidService; not the host's code.
namespace DentalServices
{
    public interface ISmileVidService
    {
    }
}
