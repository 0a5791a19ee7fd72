// Stand-in for the CAD host's DentalData.SurgicalGuideData.CutTargetsForStackableGuideIntersections (which of two
// stacked guides loses the area where they intersect); not the host's code.
namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public enum CutTargetsForStackableGuideIntersections
        {
            BaseGuide = 0,
            StackedGuide = 1,
        }
    }
}
