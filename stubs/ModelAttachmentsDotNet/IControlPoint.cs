// Stand-in for the CAD host's ModelAttachmentsDotNet.IControlPoint (a point of an attachment that other parts are placed by); not the host's code.
namespace ModelAttachmentsDotNet
{
    public interface IControlPoint
    {
    }
}
