// Stand-in for the CAD host's DentalData.AdjustingOcclusionsParam (the occlusion thresholds of one
// tooth's cusps); not the host's code.
namespace DentalData
{
    public class AdjustingOcclusionsParam
    {
        public int toothnumber;
        public double threshold_cusp1;
        public double threshold_cusp2;
        public double threshold_cusp3;
        public double threshold_cusp4;
        public double threshold_cusp5;
        /// <summary>The number of the cusp that must reach occlusion; -1 for none.</summary>
        public int cusp_requires_occlusion = -1;
    }
}
