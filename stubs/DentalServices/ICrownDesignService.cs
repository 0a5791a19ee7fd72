// Stand-in for the CAD host's service interface DentalServices.ICrownDesignService; not the host's code.
namespace DentalServices
{
    public interface ICrownDesignService
    {
    }
}
