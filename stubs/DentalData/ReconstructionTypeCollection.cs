// Stand-in for the CAD host's set of reconstruction types (DentalData.ReconstructionTypeCollection); not the host's code.
using System;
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

        public ReconstructionTypeCollection(IEnumerable<ReconstructionType> types)
            : base(types)
        {
        }

        public ReconstructionTypeCollection Join(ReconstructionType type)
        {
            Add(type);
            return this;
        }

        /// <summary>Every reconstruction type whose name contains one of the words.</summary>
        private static ReconstructionTypeCollection Named(params string[] words)
        {
            return new ReconstructionTypeCollection(System.Enum.GetValues(typeof(ReconstructionType)).Cast<ReconstructionType>().Distinct()
                .Where(t => words.Any(w => t.ToString().IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0)).ToArray());
        }

        /// <summary>The types of a tooth that gets no reconstruction.</summary>
        public static ReconstructionTypeCollection TeethWithoutReconstruction => new ReconstructionTypeCollection(ReconstructionType.None, ReconstructionType.NoReconstruction);

        public static ReconstructionTypeCollection Reduced => Named("Reduced");

        public static ReconstructionTypeCollection ReducedAndOffsetSurfaces => Named("Reduced", "Offset");

        public static ReconstructionTypeCollection Waxups => Named("Waxup");

        /// <summary>Teeth that are missing or carry no reconstruction.</summary>
        public static ReconstructionTypeCollection TeethMissingOrWithoutReconstruction => new ReconstructionTypeCollection(
            ReconstructionType.None, ReconstructionType.Missing, ReconstructionType.MissingTooth, ReconstructionType.AlreadyExtracted);

        /// <summary>Every reconstruction type.</summary>
        public static ReconstructionTypeCollection All => new ReconstructionTypeCollection(Enum.GetValues(typeof(ReconstructionType)).Cast<ReconstructionType>().Distinct());
    }
}
