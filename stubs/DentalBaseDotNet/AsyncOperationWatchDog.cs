// Stand-in for the CAD host's watchdog of a long-running operation (DentalBaseDotNet.AsyncOperationWatchDog); not the host's code.
namespace DentalBaseDotNet
{
    public class AsyncOperationWatchDog
    {

        /// <summary>Set when the user asked to cancel the operation.</summary>
        public bool CancellationPending { get; set; }

        /// <summary>The progress shown for the operation: main steps, and sub steps of the current main step.</summary>
        public int MainStepCount { get; set; }

        public int ProgressMainStep { get; set; }

        public int SubStepCount { get; set; }

        public int ProgressSubStep { get; set; }

        /// <summary>Asks the operation to cancel.</summary>
        public void CancelAsync()
        {
            CancellationPending = true;
        }

        /// <summary>Ends the watchdog; it keeps nothing to free here.</summary>
        public void Dispose()
        {
        }

        private System.IntPtr m_Native;

        /// <summary>The native side of the watchdog (made once, kept for its life), with the cancel request as asked now.</summary>
        public unsafe solveren.threading.Supervisor* getNative()
        {
            if (m_Native == System.IntPtr.Zero)
                m_Native = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(solveren.threading.Supervisor));
            var native = (solveren.threading.Supervisor*)m_Native;
            native->CancellationPending = CancellationPending ? 1 : 0;
            return native;
        }

        ~AsyncOperationWatchDog()
        {
            if (m_Native != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.FreeHGlobal(m_Native);
        }
    }
}
