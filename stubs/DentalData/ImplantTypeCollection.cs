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

        /// <summary>The implant types without an abutment: every type whose name says so.</summary>
        public static ImplantTypeCollection ImplantWithoutAbutments => new ImplantTypeCollection(System.Enum.GetValues(typeof(ImplantType)).Cast<ImplantType>().Distinct()
            .Where(t => t.ToString().IndexOf("WithoutAbutment", System.StringComparison.OrdinalIgnoreCase) >= 0).ToArray());

        /// <summary>The implant types that need the implant library: every type with an implant in its name, but those that say there is none.</summary>
        public static ImplantTypeCollection ImplantTypesRequireImplantLibrary => new ImplantTypeCollection(System.Enum.GetValues(typeof(ImplantType)).Cast<ImplantType>().Distinct()
            .Where(t => t.ToString().IndexOf("Implant", System.StringComparison.OrdinalIgnoreCase) >= 0 && !t.ToString().StartsWith("No")).ToArray());

        /// <summary>The implant types a planned implant is set for: every type whose implant comes from the implant library.</summary>
        public static ImplantTypeCollection ImplantPlanningTypesToBeSet => ImplantTypesRequireImplantLibrary;

        /// <summary>The implant types the model implant step passes over: those without an implant.</summary>
        public static ImplantTypeCollection IgnoreInModelImplantProcessor => new ImplantTypeCollection(ImplantType.None, ImplantType.Unspecified, ImplantType.NoneForCrOrAbOnlyWithoutImplant);
    }
}
