// Stand-in for the CAD host's native progress tracker interface (solveren.threading.IProgressTracker; a
// ProgressTracker is handed on as one); not the host's code.
namespace solveren.threading
{
    public unsafe struct IProgressTracker
    {
        public Supervisor* Supervisor;
    }
}
