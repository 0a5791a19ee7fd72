// Stand-in for the CAD host's DentalData.ToothLibraryLockedException (a tooth library file that the licence keeps
// locked); not the host's code.
using System;

namespace DentalData
{
    public class ToothLibraryLockedException : Exception
    {
        public ToothLibraryLockedException(string fileName)
            : base("The tooth library file is locked: " + fileName)
        {
            FileName = fileName;
        }

        public ToothLibraryLockedException(string fileName, string reason)
            : base("The tooth library file is locked (" + reason + "): " + fileName)
        {
            FileName = fileName;
        }

        public ToothLibraryLockedException(string fileName, Exception inner)
            : base("The tooth library file is locked: " + fileName, inner)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
