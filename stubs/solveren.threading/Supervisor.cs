// Stand-in for the CAD host's native supervisor of a long-running operation (solveren.threading.Supervisor, the
// native side of an AsyncOperationWatchDog); not the host's code.
namespace solveren.threading
{
    public struct Supervisor
    {
        /// <summary>Non-zero when the operation is to be cancelled.</summary>
        public int CancellationPending;
    }
}
