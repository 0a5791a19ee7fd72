// Stand-in for the CAD host's ModelAttachmentsDotNet.IAttachmentScope (an attachment or a component as the frame its parts are placed in); not the host's code.
namespace ModelAttachmentsDotNet
{
    public interface IAttachmentScope
    {
    }
}
