// Stand-in for the CAD host's DentalGUIHelper.IDentalCADWindow (what a step may ask of the host's main window); not the
// host's code. There is no main window here: nothing implements it.
using System.Collections.Generic;
using DentalHelperLib;

namespace DentalGUIHelper
{
    public interface IDentalCADWindow
    {
        /// <summary>Shows the presets on the main window's implant planning preset buttons, in their order.</summary>
        void ChangeImplantPlanningPresetButtonsContentAndBehaviour(List<ImplantPlanningVisualizationPreset> presets);
    }
}
