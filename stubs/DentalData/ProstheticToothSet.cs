// Stand-in for the CAD host's library of prosthetic tooth sets (DentalData.ProstheticToothSet); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class ProstheticToothSet
    {
        /// <summary>The tooth sets installed in the library, by name.</summary>
        public static List<string> Library { get; } = new List<string>();

        /// <summary>The names of the tooth sets that the scene's prosthetic teeth use and the library (or the given names) lacks.</summary>
        public static List<string> GetMissingToothSetsInScene(Jaw jaw, IEnumerable<string> available)
        {
            var known = new HashSet<string>(available ?? Library);
            return jaw.AllParts.Select(p => p.ToothSetName).Where(n => n != null && !known.Contains(n)).Distinct().ToList();
        }
    }
}
