// Stand-in for the CAD host's watchdog of a long-running operation (DentalBaseDotNet.AsyncOperationWatchDog); not the host's code.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {

        /// <summary>Set when the user asked to cancel the operation.</summary>
        public bool CancellationPending { get; set; }

        /// <summary>Asks the operation to stop: it sees CancellationPending.</summary>
        public void CancelAsync()
        {
            CancellationPending = true;
        }
    }
}
