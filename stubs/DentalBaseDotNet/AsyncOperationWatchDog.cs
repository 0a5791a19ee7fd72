// Stand-in for the CAD host's watchdog of a long-running operation (DentalBaseDotNet.AsyncOperationWatchDog); not the host's code.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {
    }
}
