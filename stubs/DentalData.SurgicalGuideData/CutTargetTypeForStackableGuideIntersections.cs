// Stand-in for the CAD host's DentalData.SurgicalGuideData.CutTargetTypeForStackableGuideIntersections (one choice of
// cut target offered for stacked guides); not the host's code.
namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public class CutTargetTypeForStackableGuideIntersections
        {
            public CutTargetsForStackableGuideIntersections TargetType { get; set; }
        }
    }
}
