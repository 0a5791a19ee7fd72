// Stand-in for the CAD host's implant planning helpers (DentalHelperLib.ImplantPlanningHelper); not
// the host's code. The viewer is not here: focusing and arranging views keep only what is read back.
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    public static class ImplantPlanningHelper
    {
        /// <summary>The implant types still to be placed in the planning; null when none is pending.</summary>
        public static ImplantTypeCollection ImplantTypesToBeSet { get; set; }

        /// <summary>The object the viewer was last focused on.</summary>
        public static ViewerObject FocusedViewerObject { get; private set; }

        /// <summary>Focuses the viewer on the object, with the zoom factor: here only remembered.</summary>
        public static void FocusViewerObject(ViewerObject obj, Jaw jaw, Scene scene, double zoom)
        {
            FocusedViewerObject = obj;
        }
    }
}
