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

        /// <summary>The tooth sets installed in the library, by name.</summary>
        public static List<string> Library { get; } = new List<string>();

        /// <summary>The names of the tooth sets that the scene's prosthetic teeth use and the library (or the given names) lacks.</summary>
        public static List<string> GetMissingToothSetsInScene(Jaw jaw, IEnumerable<string> available)
        {
            var known = new HashSet<string>(available ?? Library);
            return jaw.AllParts.Select(p => p.ToothSetName).Where(n => n != null && !known.Contains(n)).Distinct().ToList();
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

        /// <summary>
        /// Whether the teeth are made in the duplicate denture workflow: a tooth is reconstructed as
        /// a duplicate denture (tooth); null for no teeth.
        /// </summary>
        public static bool? UseDuplicateDentureToothWorkflow(List<DentalData.Tooth> teeth)
        {
            if (teeth == null || teeth.Count == 0)
                return null;
            return teeth.Exists(t => t.ReconstructionType == ReconstructionType.DuplicateDenture || t.ReconstructionType == ReconstructionType.DuplicateDentureTooth);
        }

        /// <summary>Whether the tooth is worked on in the duplicate denture workflow (as a list of one tooth).</summary>
        public static bool? UseDuplicateDentureToothWorkflow(DentalData.Tooth tooth)
        {
            return UseDuplicateDentureToothWorkflow(new List<DentalData.Tooth> { tooth });
        }

        /// <summary>The set's teeth.</summary>
        public List<Tooth> Teeth { get; } = new List<Tooth>();

        /// <summary>One tooth of a set, known by its number (two with the same number are equal).</summary>
        public class Tooth
        {
            public Tooth(int number)
            {
                Number = number;
            }

            public int Number { get; }

            public override bool Equals(object obj) => obj is Tooth other && other.Number == Number;

            public override int GetHashCode() => Number;
        }

        /// <summary>A set of posterior teeth (premolars and molars).</summary>
        public class PosteriorSet : ProstheticToothSet
        {
        }

        /// <summary>The file the set was read from.</summary>
        public string FileName { get; set; }

        /// <summary>The folder of the prosthetic tooth sets within the library folder.</summary>
        public static string LibraryDirectoryName => "ProstheticToothSets";

        /// <summary>Whether the prosthetic tooth is scaled: its placement stretches an axis (by more than a millionth).</summary>
        public static bool IsProstheticToothScaled(ToothPart part)
        {
            if (part == null)
                return false;
            DentalBaseDotNet.Matrix4 m = part.MatrixToWorld;
            foreach (DentalBaseDotNet.Vec3 axis in new[] { DentalBaseDotNet.Vec3.AxisX, DentalBaseDotNet.Vec3.AxisY, DentalBaseDotNet.Vec3.AxisZ })
                if (System.Math.Abs(m.MultDirMatrix(axis).GetLength() - 1.0) > 1e-6)
                    return true;
            return false;
        }

        /// <summary>Whether the tooth's mesh format lets it be scaled: not when the mesh may only be written encrypted.</summary>
        public static bool IsProstheticToothScalingAllowedByMeshFileFormat(ToothPart part)
        {
            return part != null && !part.SaveMeshToFileAllowCryptoOnly;
        }

        /// <summary>Whether connectors may join the prosthetic tooth: unless its mesh data forbids it ("ProstheticToothBridgeConnectorsAllowed" 0).</summary>
        public static bool IsProstheticToothAllowedForBridgeConnectors(ToothPart part)
        {
            return part != null && (part.GetMeshData_Int("ProstheticToothBridgeConnectorsAllowed") ?? 1) != 0;
        }

        /// <summary>Whether the tooth's denture base with teeth is made as a monoblock (its monoblock mode is set); null without a tooth.</summary>
        public static bool? IsProstheticBaseWithTeethProtheticMonoblockConfigurationMode(DentalData.Tooth tooth)
        {
            if (tooth == null)
                return null;
            return tooth.GetConstructionParamAsEnum(ConstructionParam.ProstheticMonoblockMode, ProstheticMonoblockMode.Unknown) != ProstheticMonoblockMode.Unknown;
        }
    }
}
