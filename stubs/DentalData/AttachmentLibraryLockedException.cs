// Stand-in for the CAD host's DentalData.AttachmentLibraryLockedException (an attachment library file that may not be used); not the host's code.
using System;

namespace DentalData
{
    public class AttachmentLibraryLockedException : Exception
    {
        public AttachmentLibraryLockedException(string libName, string fileName)
            : base("Attachment library " + libName + " is locked: " + fileName)
        {
            LibName = libName;
            FileName = fileName;
        }

        public string LibName { get; }

        public string FileName { get; }
    }
}
