// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningViewTypeCollection (sets of implant planning view kinds); not the host's code.
using System.Collections.Generic;
using DentalData;

namespace DentalHelperLib
{
    public class ImplantPlanningViewTypeCollection : List<ImplantPlanningViewType>
    {
        public ImplantPlanningViewTypeCollection(params ImplantPlanningViewType[] types)
            : base(types)
        {
        }

        public static ImplantPlanningViewTypeCollection Panoramics => new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.Panoramic);
    }
}
