// Stand-in for the CAD host's DentalData.ModelAttachmentLibrary (the attachment library of a folder below the library
// directory: its entries by keyword); not the host's code. No library file is read here: it holds the entries added to it.
using System.Collections.Generic;

namespace DentalData
{
    public class ModelAttachmentLibrary : Dictionary<string, ModelAttachmentLibraryEntry>
    {
        public ModelAttachmentLibrary(string relativeDirectory)
        {
            RelativeDirectory = relativeDirectory;
        }

        public string RelativeDirectory { get; }
    }
}
