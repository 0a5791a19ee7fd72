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

        /// <summary>The views aligned with a direction (the directional views), custom ones included.</summary>
        public static ImplantPlanningViewTypeCollection DirectionAlignedWithCustom => new ImplantPlanningViewTypeCollection(ImplantPlanningViewType.implantPlanningViewFrontalAxial, ImplantPlanningViewType.implantPlanningViewDistalLingualOcclusalAxial);

        /// <summary>Every kind of view but the panoramic ones.</summary>
        public static ImplantPlanningViewTypeCollection AllExceptPanoramics => new ImplantPlanningViewTypeCollection(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((ImplantPlanningViewType[])System.Enum.GetValues(typeof(ImplantPlanningViewType)), t => t != ImplantPlanningViewType.Panoramic)));

        /// <summary>Every kind of planning view.</summary>
        public static ImplantPlanningViewTypeCollection All => new ImplantPlanningViewTypeCollection(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct((ImplantPlanningViewType[])System.Enum.GetValues(typeof(ImplantPlanningViewType)))));

        /// <summary>The views a nerve canal can be drawn in: every view.</summary>
        public static ImplantPlanningViewTypeCollection NerveDefinitionAllowed => All;

        /// <summary>The kinds of the planning views open now.</summary>
        public static ImplantPlanningViewTypeCollection CurrentlyOpen => new ImplantPlanningViewTypeCollection(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ImplantPlanningHelper.OpenedImplantPlanningViews, v => v.ImplantPlanningViewType)));

        /// <summary>The views the anchor pin step shows while no pin is focused: those that show no single implant.</summary>
        public static ImplantPlanningViewTypeCollection AnchorPinProcessorNoAnchorFocused => AllExceptPanoramics;
    }
}
