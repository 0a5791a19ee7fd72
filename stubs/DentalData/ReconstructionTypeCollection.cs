// Stand-in for the CAD host's set of reconstruction types (DentalData.ReconstructionTypeCollection); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class ReconstructionTypeCollection : List<ReconstructionType>
    {
        public ReconstructionTypeCollection(params ReconstructionType[] types)
            : base(types)
        {
        }

        /// <summary>Every reconstruction type whose name contains one of the words.</summary>
        private static ReconstructionTypeCollection Named(params string[] words)
        {
            return new ReconstructionTypeCollection(System.Enum.GetValues(typeof(ReconstructionType)).Cast<ReconstructionType>().Distinct()
                .Where(t => words.Any(w => t.ToString().IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0)).ToArray());
        }

        public static ReconstructionTypeCollection Waxups => Named("Waxup");

        /// <summary>Teeth that are missing or carry no reconstruction.</summary>
        public static ReconstructionTypeCollection TeethMissingOrWithoutReconstruction => new ReconstructionTypeCollection(
            ReconstructionType.None, ReconstructionType.Missing, ReconstructionType.MissingTooth, ReconstructionType.AlreadyExtracted);

        public static ReconstructionTypeCollection All => new ReconstructionTypeCollection(System.Enum.GetValues(typeof(ReconstructionType)).Cast<ReconstructionType>().Distinct().ToArray());

        public static ReconstructionTypeCollection Inlays => Named("Inlay", "Onlay");
    }
}
