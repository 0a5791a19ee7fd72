// Stand-in for the CAD host's service behind DentalProcessors.Models.Interface.Services.ICrownAndBridgeInfoService
// (what is known about a tooth's crown and bridge); not the host's code.
using System.Linq;
using DentalData;
using DentalProcessors.Models.Interface.Services;

namespace DentalServices
{
    public class CrownAndBridgeInfoService : ICrownAndBridgeInfoService
    {
        /// <summary>Whether the tooth is in a bridge (teeth joined by their parts) of which every member holds a bottom part.</summary>
        public bool IsToothInBridgeWithBottomsDoneAlready(Tooth t)
        {
            if (t?.Jaw == null)
                return false;
            ToothList bridge = ToothSorter.FindBridges(t.Jaw.Teeth, false).FirstOrDefault(b => b.Contains(t));
            return bridge != null && bridge.All(member => member.GetPartByType(ToothPartTypeCollection.Bottoms) != null);
        }
    }
}
