// Stand-in for the CAD host's DentalData.PartialFrameworkGingivaAdaptToothPocketWizardMode (how the wizard adapts a partial framework's tooth pockets to the gingiva; the later modes keep pontic parts out of the virtual gingiva); not the host's code.
// Members: every name the sources use; the order is the one their comparisons imply.
namespace DentalData
{
    public enum PartialFrameworkGingivaAdaptToothPocketWizardMode
    {
        DontGenerate,
        Off_ReductionMode,
        AdaptGingivaToCollarBottomGingiva,
        ToothPocketGingiva_ShellAndReinforceMatrixMode,
        HoleForDentalImplantTopCoveryScrews,
        MergePonticPartOfHolePocketAsVirtualGingivaIsForbidden,
        UndercutResolvePonticAdjacent2,
    }
}
