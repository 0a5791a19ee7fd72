// Stand-in for the CAD host's DentalData.SurgicalGuideData.PillarData (how the pillar of a tooth's
// sleeve is made: the sleeve axis and the pillar's measures); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public class PillarData
        {
            public Vec3 sleeveAxis;

            public Vec3 pointOnSleeveAxis;

            public float pillarThickness;

            public float pillarHeight;

            public float smoothEdgesRadius;
        }
    }
}
