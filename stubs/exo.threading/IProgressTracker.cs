// Stand-in for the CAD host's native progress interface (exo.threading.IProgressTracker); not the host's code.
using System.Runtime.InteropServices;

namespace exo.threading
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IProgressTracker
    {
        /// <summary>The supervisor the progress is reported to (and asked for cancellation).</summary>
        public Supervisor* Supervisor;
    }
}
