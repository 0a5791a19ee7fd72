// Stand-in for the CAD host's case data (DentalData.Jaw): the teeth of both jaws of one case and
// its workflow flags; not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class Jaw
    {
        public Jaw(Scene scene)
        {
            Scene = scene;
        }

        public Scene Scene { get; }

        public string ProjectName { get; set; }

        public string ProjectDir { get; set; }

        public List<Tooth> Teeth { get; } = new List<Tooth>();

        public List<Tooth> UpperTeeth => Teeth.Where(t => t.IsUpper == true).ToList();

        public List<Tooth> LowerTeeth => Teeth.Where(t => t.IsUpper == false).ToList();

        public bool? ModelBuildingRequired { get; set; }

        public bool? ThimbleCrownWorkflowTriggeredByUser { get; set; }

        public bool? OverdentureWorkflowTriggeredByUser { get; set; }

        public bool? VirtualPreparationWorkflowTriggeredByUser { get; set; }

        public bool? OrthoWorkflowTriggeredByUser { get; set; }

        public bool SmileDesignOnlyModeRequested { get; set; }

        public void AddTooth(Tooth tooth)
        {
            tooth.Jaw = this;
            Teeth.Add(tooth);
        }

        /// <summary>Every part of the case, each once.</summary>
        public List<ToothPart> AllParts => Teeth.SelectMany(t => t.Parts).Distinct().ToList();

        public List<ToothPart> AllPartsOfType(ToothPartType type)
        {
            return AllParts.Where(p => p.PartType == type).ToList();
        }

        /// <summary>The parts of the given types, of the upper or lower jaw, or of both when upper is null.</summary>
        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types, bool? upper)
        {
            return AllParts.Where(p => types.Contains(p.PartType) && (upper == null || p.Teeth.Any(t => t.IsUpper == upper))).ToList();
        }
    

        /// <summary>The parts of the given types, of both jaws.</summary>
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types)
        {
            return AllParts.Where(p => types.Contains(p.PartType)).ToList();
        }
}
}
