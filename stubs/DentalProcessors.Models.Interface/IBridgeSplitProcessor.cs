// Stand-in for the CAD host's DentalProcessors.Models.Interface.IBridgeSplitProcessor (the bridge split step, as the
// processor factory knows it); not the host's code.
namespace DentalProcessors.Models.Interface
{
    public interface IBridgeSplitProcessor
    {
    }
}
