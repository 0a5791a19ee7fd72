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

        private unsafe exo.threading.Supervisor* m_Native;

        /// <summary>The native supervisor of the operation (made on first use, freed with the watchdog); it carries the cancel request.</summary>
        public unsafe exo.threading.Supervisor* getNative()
        {
            if (m_Native == null)
                m_Native = (exo.threading.Supervisor*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(exo.threading.Supervisor));
            m_Native->CancellationPending = CancellationPending;
            return m_Native;
        }

        unsafe ~AsyncOperationWatchDog()
        {
            if (m_Native != null)
                System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)m_Native);
        }
    }
}
