// Stand-in for the CAD host's service interface DentalServices.IModelRepoService; not the host's code.
namespace DentalServices
{
    public interface IModelRepoService
    {
    }
}
