// Stand-in for the CAD host's ModelAttachmentsDotNet.IParameterProvider (what gives an attachment's parameter values by name); not the host's code.
namespace ModelAttachmentsDotNet
{
    public interface IParameterProvider
    {
        double GetParameter(string name);
    }
}
