// Stand-in for the CAD host's ModelAttachmentsDotNet.IMeshController (a mesh controller as its manager hands it out);
// not the host's code.
namespace ModelAttachmentsDotNet
{
    public interface IMeshController
    {
        bool HasInputPriority();
    }
}
