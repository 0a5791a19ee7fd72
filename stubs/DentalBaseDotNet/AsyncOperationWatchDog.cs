// Stand-in for the CAD host's watchdog of a long-running operation (DentalBaseDotNet.AsyncOperationWatchDog); not the host's code.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {

        /// <summary>Set when the user asked to cancel the operation.</summary>
        public bool CancellationPending { get; set; }

        /// <summary>How many main steps the operation reports progress over.</summary>
        public int MainStepCount { get; set; }

        /// <summary>Asks the operation to stop (CancellationPending).</summary>
        public void CancelAsync()
        {
            CancellationPending = true;
        }

        public void Dispose()
        {
        }

        public int ProgressMainStep { get; set; }

        public int SubStepCount { get; set; }

        public int ProgressSubStep { get; set; }
    }
}
