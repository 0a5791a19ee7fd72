// Stand-in for the CAD host's DentalData.SurgicalGuideAddSubtractStructure (a structure added to or cut from a guide, in
// the scene, with its settings); not the host's code.
namespace DentalData
{
    public class SurgicalGuideAddSubtractStructure : DentalBaseDotNet.ViewerObject
    {
        public SurgicalGuideAddSubtractStructure(StructureSettings settings)
        {
            Settings = settings;
        }

        public StructureSettings Settings { get; }
    }
}
