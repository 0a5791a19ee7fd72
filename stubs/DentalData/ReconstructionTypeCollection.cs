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
    }
}
