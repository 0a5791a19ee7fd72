// Stand-in for the CAD host's DentalNesting.NestingQueueEntryStatus (the state of an entry of the nesting queue);
// not the host's code.
namespace DentalNesting
{
    public enum NestingQueueEntryStatus
    {
        Unknown,
        NotQueued,
        Queued,
        Nested,
    }
}
