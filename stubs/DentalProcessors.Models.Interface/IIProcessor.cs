// Stand-in for the CAD host's processor interface (DentalProcessors.Models.Interface.IIProcessor); not the host's code.
namespace DentalProcessors.Models.Interface
{
    public interface IIProcessor
    {
    }
}
