// Stand-in for the CAD host's DentalNesting.MaterialBlockLibrary (the library of material blocks, the blanks that
// parts are nested into, read from a directory); not the host's code. It loads at once: nothing runs in the
// background, so the completion handler is called from the constructor.
using System.Collections.Generic;
using System.ComponentModel;
using DentalBaseDotNet;

namespace DentalNesting
{
    public class MaterialBlockLibrary
    {
        public MaterialBlockLibrary(string path, bool loadAsync, bool loadPrototypes, RunWorkerCompletedEventHandler loadingCompleted, bool reportErrors)
        {
            Path = path;
            loadingCompleted?.Invoke(this, new RunWorkerCompletedEventArgs(this, null, false));
        }

        /// <summary>The directory the library was read from.</summary>
        public string Path { get; }

        /// <summary>Writes the block prototypes into the directory; the stand-in has none to write.</summary>
        public static void CreatePrototypes(string path, bool overwrite, AsyncOperationWatchDog watchDog, bool reportErrors)
        {
        }

        /// <summary>Loading is not asynchronous here: there is nothing to wait for.</summary>
        public void WaitLoadingAsyncToFinishIfRunning()
        {
        }

        /// <summary>The entry's state, with its reconstruction.</summary>
        public KeyValuePair<NestingQueueEntryStatus, object> NestingQueueEntryStatusQuery(NestingQueueEntry entry)
        {
            return new KeyValuePair<NestingQueueEntryStatus, object>(entry.Status, entry.Reconstruction);
        }
    }
}
