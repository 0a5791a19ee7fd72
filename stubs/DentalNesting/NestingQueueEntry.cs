// Stand-in for the CAD host's DentalNesting.NestingQueueEntry (one reconstruction waiting in the nesting queue);
// not the host's code.
namespace DentalNesting
{
    public class NestingQueueEntry
    {
        public NestingQueueEntry(Reconstruction reconstruction, string fileName)
        {
            Reconstruction = reconstruction;
            FileName = fileName;
        }

        public Reconstruction Reconstruction { get; }

        public string FileName { get; }

        public NestingQueueEntryStatus Status { get; set; } = NestingQueueEntryStatus.Queued;
    }
}
