// Stand-in for the CAD host's DentalProcessors.Models.Interface.Services.ICrownAndBridgeInfoService (what is known
// about a tooth's crown and bridge); not the host's code.
using DentalData;

namespace DentalProcessors.Models.Interface.Services
{
    public interface ICrownAndBridgeInfoService
    {
        /// <summary>Whether the tooth belongs to a bridge whose bottoms are made already.</summary>
        bool IsToothInBridgeWithBottomsDoneAlready(Tooth t);
    }
}
