// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.IAttachmentMetaDataService; not the host's code.
using DentalData;

namespace DentalProcessors.Models.Interface.Services
{
    /// <summary>Sets up the metadata of an attachment just loaded from the library (by the step that loaded it).</summary>
    public interface IAttachmentMetaDataService
    {
        void AttachmentInitCurrentLoadedLibraryAttachmentMetaData(ToothPart attachment, IIProcessor processorThatLoadedAttachment);
    }
}
