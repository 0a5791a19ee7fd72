// Stand-in for the CAD host's model attachment manager interface (ModelAttachmentsDotNet.IModelAttachmentManager); not the host's code.
namespace ModelAttachmentsDotNet
{
    public interface IModelAttachmentManager
    {
    }
}
