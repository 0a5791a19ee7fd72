// Stand-in for the CAD host's DentalData.PrinterPresetLibrary (the 3D printer presets whose parameters the
// model builder uses); not the host's code. No preset is installed here: the selected preset is the one
// set, and it brings no parameters.
using System.Collections.Generic;

namespace DentalData
{
    public class PrinterPresetLibrary
    {
        public static PrinterPresetLibrary SingleInstance { get; } = new PrinterPresetLibrary();

        /// <summary>The name of the selected preset, or null.</summary>
        public string SelectedPresetName { get; set; }

        /// <summary>Puts the selected preset's parameters on the teeth (all of the jaw planned on when null): no preset holds any here.</summary>
        public void UpdateConstructionParameterFromPreset(bool force, List<Tooth> teeth)
        {
        }
    }
}
