// Stand-in for the CAD host's set of reconstruction types (DentalData.ReconstructionTypeCollection); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ReconstructionTypeCollection : List<ReconstructionType>
    {
        public ReconstructionTypeCollection(params ReconstructionType[] types)
            : base(types)
        {
        }

        /// <summary>Teeth that are missing or carry no reconstruction.</summary>
        public static ReconstructionTypeCollection TeethMissingOrWithoutReconstruction => new ReconstructionTypeCollection(
            ReconstructionType.None, ReconstructionType.Missing, ReconstructionType.MissingTooth, ReconstructionType.AlreadyExtracted);
    }
}
