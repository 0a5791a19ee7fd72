// Stand-in for the CAD host's DentalData.DenturePresetProductionBlankAlignmentMode (how a denture preset places the teeth in a
// production blank); not the host's code. None: no blank.
namespace DentalData
{
    public enum DenturePresetProductionBlankAlignmentMode
    {
        None = 0,
        AlignInProductionBlank = 1,
    }
}
