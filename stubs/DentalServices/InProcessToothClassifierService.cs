// Stand-in for the CAD host's in-process tooth classifier (DentalServices.InProcessToothClassifierService); not the host's code.
namespace DentalServices
{
    public class InProcessToothClassifierService : IToothClassifierService
    {
    }
}
