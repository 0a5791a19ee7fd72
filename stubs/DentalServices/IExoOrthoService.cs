// Stand-in for the CAD host's service interface DentalServices.IExoOrthoService; not the host's code.
namespace DentalServices
{
    public interface IExoOrthoService
    {
    }
}
