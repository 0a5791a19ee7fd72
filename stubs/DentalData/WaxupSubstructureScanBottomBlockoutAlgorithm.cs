// Stand-in for the CAD host's DentalData.WaxupSubstructureScanBottomBlockoutAlgorithm (how the bottom under a wax-up on a
// substructure scan is blocked out; the value of the construction parameter of that name); not the host's code.
// Members: every name the sources use.
namespace DentalData
{
    public enum WaxupSubstructureScanBottomBlockoutAlgorithm
    {
        Undefined,
        Invalid,
        None,
        BarPreparation,
        BlockOut,
        GeneratedBottom,
        UnsegmentedJawBlockOut,
        JawScanUnsegmented,
        VirtualWaxUpBottom,
        VirtualWaxUpBottomIfAvailableElseVirtualWaxUpBottom,
    }
}
