// Stand-in for the CAD host's service interface DentalServices.ICrownGenerationServiceV2; not the host's code.
namespace DentalServices
{
    public interface ICrownGenerationServiceV2
    {
    }
}
