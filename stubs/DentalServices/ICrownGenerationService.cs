// Stand-in for the CAD host's service interface DentalServices.ICrownGenerationService; not the host's code.
namespace DentalServices
{
    public interface ICrownGenerationService
    {
    }
}
