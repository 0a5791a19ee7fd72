// Stand-in for the CAD host's DentalData.ProstheticToothSet (a set of prosthetic teeth of a denture); not the host's code.
using System.Collections.Generic;
using System.Linq;
namespace DentalData
{
    public class ProstheticToothSet
    {
        /// <summary>Whether the prosthetic tooth may be scaled: when its mesh data allows it ("ProstheticToothScalingAllowed" positive).</summary>
        public static bool IsProstheticToothScalingAllowed(ToothPart part)
        {
            return (part?.GetMeshData_Int("ProstheticToothScalingAllowed") ?? 0) > 0;
        }

        /// <summary>
        /// Whether the teeth are made in the duplicate denture workflow: a tooth is reconstructed as
        /// a duplicate denture (tooth); null for no teeth.
        /// </summary>
        public static bool? UseDuplicateDentureToothWorkflow(List<Tooth> teeth)
        {
            if (teeth == null || teeth.Count == 0)
                return null;
            return teeth.Exists(t => t.ReconstructionType == ReconstructionType.DuplicateDenture || t.ReconstructionType == ReconstructionType.DuplicateDentureTooth);
        }

        /// <summary>The tooth sets installed in the library, by name.</summary>
        public static List<string> Library { get; } = new List<string>();

        /// <summary>The names of the tooth sets that the scene's prosthetic teeth use and the library (or the given names) lacks.</summary>
        public static List<string> GetMissingToothSetsInScene(Jaw jaw, IEnumerable<string> available)
        {
            var known = new HashSet<string>(available ?? Library);
            return jaw.AllParts.Select(p => p.ToothSetName).Where(n => n != null && !known.Contains(n)).Distinct().ToList();
        }

        /// <summary>Whether the tooth is worked on in the duplicate denture workflow (as a list of one tooth).</summary>
        public static bool? UseDuplicateDentureToothWorkflow(Tooth tooth)
        {
            return UseDuplicateDentureToothWorkflow(new List<Tooth> { tooth });
        }

        public string UniqueIdentifier { get; set; }

        public string Supplier { get; set; }

        public string Series { get; set; }

        public string Name { get; set; }

        /// <summary>The installed tooth set of the identifier: no tooth set library is installed here, so none (null).</summary>
        public static ProstheticToothSet GetToothSetByIdentifier(string uniqueIdentifier, string libraryDirectory)
        {
            return null;
        }
    }
}
