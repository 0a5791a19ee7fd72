// Stand-in for the CAD host's DentalData.VirtualGingivaMergeWithToothMode (whether a tooth is merged with the virtual gingiva; below UndefinedByConstructionParameter: not merged, above: merged); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum VirtualGingivaMergeWithToothMode
    {
        Undef = -1,
        UndefinedByConstructionParameter = 0,
        Auto = 1,
        OnlyInFullDentureOverdenture = 2,
        ForceASAPWorkflow = 3,
    }
}
