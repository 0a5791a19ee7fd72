// Stand-in for the CAD host's service interface DentalServices.IBiteSplintService; not the host's code.
namespace DentalServices
{
    public interface IBiteSplintService
    {
    }
}
