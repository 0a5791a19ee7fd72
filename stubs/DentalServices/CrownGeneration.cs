// Stand-in for the CAD host's DentalServices.CrownGeneration (what the crown generation service works on); not the
// host's code.
using System.Collections.Generic;
using System.Linq;
using DentalData;

namespace DentalServices
{
    public static class CrownGeneration
    {
        /// <summary>The reconstruction types whose crowns the service generates: the crowns.</summary>
        public static ReconstructionTypeCollection ReconstructionTypesSupported => ReconstructionTypeCollection.Crowns;

        /// <summary>The bit of a part's confidential activation flags that a locked generated crown carries.</summary>
        public const int IsLockedCrown_IsConfidentialActivatedFlags = 0x100;

        /// <summary>The teeth of the jaw the service can make crowns for (of a supported type); null without a jaw.</summary>
        public static List<Tooth> CheckIfWholeCaseIsSuitableAndFindApplicableTeeth(Jaw jaw)
        {
            return jaw?.Teeth.Where(t => ReconstructionTypesSupported.Contains(t.ReconstructionType)).ToList();
        }
    }
}
