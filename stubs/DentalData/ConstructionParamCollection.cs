// Stand-in for the CAD host's set of construction parameters (DentalData.ConstructionParamCollection); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ConstructionParamCollection : List<ConstructionParam>
    {
        public ConstructionParamCollection(params ConstructionParam[] parameters)
            : base(parameters)
        {
        }
    }
}
