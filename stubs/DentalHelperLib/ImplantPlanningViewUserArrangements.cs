// Stand-in for the CAD host's DentalHelperLib.ImplantPlanningViewUserArrangements (the user's arrangements of the
// planning views per step, kept in a file of the user's); not the host's code. The file holds a line per step:
// the step's name, a tab and the name of its arrangement.
using System.Collections.Generic;
using System.IO;

namespace DentalHelperLib
{
    public class ImplantPlanningViewUserArrangements
    {
        public string FileName { get; set; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DentalCAD", "ImplantPlanningViewUserArrangements.txt");

        /// <summary>The arrangement's name for each step.</summary>
        public Dictionary<string, string> ArrangementOfStep { get; } = new Dictionary<string, string>();

        /// <summary>Reads the arrangements from the file; without the file there are none.</summary>
        public void ReadFromFile()
        {
            ArrangementOfStep.Clear();
            if (!File.Exists(FileName))
                return;
            foreach (string line in File.ReadAllLines(FileName))
            {
                string[] fields = line.Split('\t');
                if (fields.Length == 2)
                    ArrangementOfStep[fields[0]] = fields[1];
            }
        }

        /// <summary>Keeps the preset as the step's arrangement (in memory; the file is only read here).</summary>
        public void AddArrangementForProcessor(string processorName, ImplantPlanningVisualizationPreset preset)
        {
            ArrangementOfStep[processorName] = preset.ToString();
        }
    }
}
