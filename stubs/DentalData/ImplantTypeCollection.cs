// Stand-in for the CAD host's set of implant types (DentalData.ImplantTypeCollection); not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class ImplantTypeCollection : List<ImplantType>
    {
        public ImplantTypeCollection(params ImplantType[] types)
            : base(types)
        {
        }

        /// <summary>The implant types of abutments: every type whose name contains "Abutment".</summary>
        public static ImplantTypeCollection ImplantAbutments => new ImplantTypeCollection(System.Enum.GetValues(typeof(ImplantType)).Cast<ImplantType>().Distinct()
            .Where(t => t.ToString().IndexOf("Abutment", System.StringComparison.OrdinalIgnoreCase) >= 0).ToArray());
    }
}
