// Stand-in for the CAD host's native progress tracker (solveren.threading.ProgressTracker, reporting an operation's
// progress to its supervisor); not the host's code.
namespace solveren.threading
{
    public unsafe struct ProgressTracker
    {
        /// <summary>The supervisor the progress is reported to.</summary>
        public Supervisor* Supervisor;
    }
}
