// Stand-in for the CAD host's native supervisor of a long-running operation (exo.threading.Supervisor); not the host's code.
// It holds whether the operation is to be cancelled.
using System.Runtime.InteropServices;

namespace exo.threading
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Supervisor
    {
        public bool CancellationPending;
    }
}
