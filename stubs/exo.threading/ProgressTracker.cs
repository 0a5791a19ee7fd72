// Stand-in for the CAD host's native progress tracker (exo.threading.ProgressTracker); not the host's code.
// Same layout as IProgressTracker, which it implements.
using System.Runtime.InteropServices;

namespace exo.threading
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ProgressTracker
    {
        public Supervisor* Supervisor;
    }
}
