// Stand-in for the CAD host's service interface DentalServices.IToothClassifierService; not the host's code.
namespace DentalServices
{
    public interface IToothClassifierService
    {
    }
}
