// Stand-in for the CAD host's set of implant types (DentalData.ImplantTypeCollection); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantTypeCollection : List<ImplantType>
    {
        public ImplantTypeCollection(params ImplantType[] types)
            : base(types)
        {
        }
    }
}
