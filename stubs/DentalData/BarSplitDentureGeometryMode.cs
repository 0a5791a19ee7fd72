// Stand-in for the CAD host's DentalData.BarSplitDentureGeometryMode (what a split denture on a bar replicates
// of the bar's pillars); not the host's code. Members: the names the sources use.
namespace DentalData
{
    public enum BarSplitDentureGeometryMode
    {
        NotOverridden,
        ReplicatePillarsWaxupAsBarShapeWithAttachments,
        ReplicatePillarsOriginalAsBarShapeWithAttachments,
        ReplicatePillarsOriginalAsAttachments,
    }
}
