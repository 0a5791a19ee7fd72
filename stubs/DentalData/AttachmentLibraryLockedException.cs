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

        /// <summary>The attachment library file may not be used (its library is not named).</summary>
        public AttachmentLibraryLockedException(string fileName)
            : base("The attachment library file is locked: " + fileName)
        {
            FileName = fileName;
        }

        /// <summary>The attachment library file may not be used: its encryption did not open (the inner exception).</summary>
        public AttachmentLibraryLockedException(string fileName, Exception inner)
            : base("The attachment library file is locked: " + fileName, inner)
        {
            FileName = fileName;
        }
    }
}
