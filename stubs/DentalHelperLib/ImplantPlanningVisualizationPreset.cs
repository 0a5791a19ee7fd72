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

        public override string ToString() => Name;
    }
}
