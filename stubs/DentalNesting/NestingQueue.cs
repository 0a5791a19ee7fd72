// Stand-in for the CAD host's DentalNesting.NestingQueue (the reconstructions waiting in a directory to be nested
// later); not the host's code. The entries are kept in memory: each names the file the host would write into the
// directory, nothing is written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalData;

namespace DentalNesting
{
    public class NestingQueue : IDisposable
    {
        public NestingQueue(string directory)
        {
            Directory = directory;
        }

        public string Directory { get; }

        public List<NestingQueueEntry> Entries { get; } = new List<NestingQueueEntry>();

        /// <summary>Adds the reconstruction as an entry; the entry's file is named after the reconstruction and numbered.</summary>
        public NestingQueueEntry Enqueue(Reconstruction reconstruction)
        {
            string fileName = Path.Combine(Directory ?? "", $"{reconstruction.Name}.{Entries.Count + 1}.nestingqueue");
            var entry = new NestingQueueEntry(reconstruction, fileName);
            Entries.Add(entry);
            reconstruction.SaveFileName = fileName;
            return entry;
        }

        public bool Contains(ToothPart part)
        {
            return Entries.Any(e => e.Reconstruction.Parts.Contains(part));
        }

        /// <summary>Loading is not asynchronous here: there is nothing to wait for.</summary>
        public void WaitLoadingAsyncToFinishIfRunning()
        {
        }

        public void Dispose()
        {
            Entries.Clear();
        }
    }
}
