// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningVisualizationPreset (an arrangement of
// the implant planning views that a step opens with); not the host's code. The named presets differ
// by name; no view is opened here.
namespace DentalHelperLib
{
    public class ImplantPlanningVisualizationPreset
    {
        private ImplantPlanningVisualizationPreset(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static ImplantPlanningVisualizationPreset StandardCAD { get; } = new ImplantPlanningVisualizationPreset(nameof(StandardCAD));

        public static ImplantPlanningVisualizationPreset AnchorPinProcessorDefault { get; } = new ImplantPlanningVisualizationPreset(nameof(AnchorPinProcessorDefault));

        public static ImplantPlanningVisualizationPreset ChangeImplantTypeProcessorDefaultPresetWithJawPlaneDefined { get; } = new ImplantPlanningVisualizationPreset(nameof(ChangeImplantTypeProcessorDefaultPresetWithJawPlaneDefined));

        public static ImplantPlanningVisualizationPreset ChangeImplantTypeProcessorDefaultPresetWithJawRidgeDefined { get; } = new ImplantPlanningVisualizationPreset(nameof(ChangeImplantTypeProcessorDefaultPresetWithJawRidgeDefined));

        public static ImplantPlanningVisualizationPreset CorrectPlacementForBackwardPlanningProcessorPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(CorrectPlacementForBackwardPlanningProcessorPreset));

        public static ImplantPlanningVisualizationPreset DefaultPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(DefaultPreset));

        public static ImplantPlanningVisualizationPreset DirectionalViewsDefault { get; } = new ImplantPlanningVisualizationPreset(nameof(DirectionalViewsDefault));

        public static ImplantPlanningVisualizationPreset InspectionModeDefaultPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(InspectionModeDefaultPreset));

        public static ImplantPlanningVisualizationPreset JawPlaneProcessorVisualizationDefaultPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(JawPlaneProcessorVisualizationDefaultPreset));

        public static ImplantPlanningVisualizationPreset JawRidgeDefinitionProcessorVisualizationDefaultPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(JawRidgeDefinitionProcessorVisualizationDefaultPreset));

        public static ImplantPlanningVisualizationPreset LoadSecondDicomDatasetAndExtractMeshProcessorDefault { get; } = new ImplantPlanningVisualizationPreset(nameof(LoadSecondDicomDatasetAndExtractMeshProcessorDefault));

        public static ImplantPlanningVisualizationPreset MandibularCanalDefinitionProcessorDefaultPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(MandibularCanalDefinitionProcessorDefaultPreset));

        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorDefault { get; } = new ImplantPlanningVisualizationPreset(nameof(RegisterDicomProcessorDefault));

        public static ImplantPlanningVisualizationPreset RegisterDicomProcessorFocusedOnMainViewerPreset { get; } = new ImplantPlanningVisualizationPreset(nameof(RegisterDicomProcessorFocusedOnMainViewerPreset));

        public override string ToString() => Name;

        /// <summary>An arrangement of the views of the kinds (named after them).</summary>
        public ImplantPlanningVisualizationPreset(ImplantPlanningViewTypeCollection viewTypes)
            : this(string.Join("+", viewTypes))
        {
            ViewTypes = viewTypes;
        }

        /// <summary>The kinds of views the arrangement opens; null for the named presets.</summary>
        public ImplantPlanningViewTypeCollection ViewTypes { get; }
    }
}
