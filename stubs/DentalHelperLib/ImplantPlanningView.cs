// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningView (a 2D/3D view of the implant
// planning, showing its own copies, "secondaries", of the case's objects); not the host's code.
// Nothing is shown here, so a view holds no copies.
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public class ImplantPlanningView
    {
        public ImplantPlanningView(ImplantPlanningViewType viewType)
        {
            ImplantPlanningViewType = viewType;
        }

        public ImplantPlanningViewType ImplantPlanningViewType { get; }

        /// <summary>The view's copy of the object: none here.</summary>
        public ViewerObject GetSecondary(ViewerObject primary)
        {
            return null;
        }

        /// <summary>The view's copy of the case's DICOM volume, or null when the view shows none.</summary>
        public DicomScan DicomObject { get; set; }
    }
}
