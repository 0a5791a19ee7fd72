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

        ~AsyncOperationWatchDog()
        {
            if (m_Native != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.FreeHGlobal(m_Native);
        }

        /// <summary>
        /// The native supervisor of the operation (made on first use, freed with the watchdog), with
        /// the cancel request as asked now. Its callers name it solveren.threading.Supervisor or
        /// exo.threading.Supervisor (one thing under two names): both read the flag at its start.
        /// </summary>
        public unsafe void* getNative()
        {
            if (m_Native == System.IntPtr.Zero)
                m_Native = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(solveren.threading.Supervisor));
            ((solveren.threading.Supervisor*)m_Native)->CancellationPending = CancellationPending ? 1 : 0;
            return (void*)m_Native;
        }
    }
}
