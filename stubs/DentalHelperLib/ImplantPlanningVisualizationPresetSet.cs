// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningVisualizationPresetSet (the sets of
// view arrangements on the main window's four preset buttons); not the host's code.
using System.Collections.Generic;

namespace DentalHelperLib
{
    public static class ImplantPlanningVisualizationPresetSet
    {
        public static List<ImplantPlanningVisualizationPreset> DefaultMainWindowPresetButtonsSet4 => new List<ImplantPlanningVisualizationPreset>
        {
            ImplantPlanningVisualizationPreset.StandardCAD, ImplantPlanningVisualizationPreset.DefaultPreset,
            ImplantPlanningVisualizationPreset.DirectionalViewsDefault, ImplantPlanningVisualizationPreset.InspectionModeDefaultPreset,
        };

        /// <summary>The jawbone segmentation shows the volume: the directional views first.</summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForJawboneSegmentationProcessor4 => new List<ImplantPlanningVisualizationPreset>
        {
            ImplantPlanningVisualizationPreset.DirectionalViewsDefault, ImplantPlanningVisualizationPreset.StandardCAD,
            ImplantPlanningVisualizationPreset.DefaultPreset, ImplantPlanningVisualizationPreset.InspectionModeDefaultPreset,
        };

        /// <summary>The sinus segmentation shows the volume: the directional views first.</summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForDicomSinusSegmentationProcessor4 => MainWindowsPresetButtonsSetForJawboneSegmentationProcessor4;


        /// <summary>The mandibular canal step traces the canal in the volume: the directional views first.</summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForMandibularCanalDefinitioProcessor4 => MainWindowsPresetButtonsSetForJawboneSegmentationProcessor4;

        /// <summary>The backward planning's placement correction shows the models: the standard view first.</summary>
        public static List<ImplantPlanningVisualizationPreset> MainWindowsPresetButtonsSetForCorrectPlacementForBackwardPlanningProcessor4 => DefaultMainWindowPresetButtonsSet4;
    }
}
