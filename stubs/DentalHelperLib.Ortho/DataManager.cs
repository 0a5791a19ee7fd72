// Stand-in for the CAD host's DentalHelperLib.Ortho.DataManager (the ortho data of a case: planned and segmented
// teeth); not the host's code.
using DentalData;

namespace DentalHelperLib.Ortho
{
    public static class DataManager
    {
        /// <summary>The tooth's planned part (the intermediate step tooth with gingiva) if it has one, else its segmented tooth, else null.</summary>
        public static ToothPart GetPlannedToothPartIfExistsOtherwiseSegmentedToothPart(Tooth t)
        {
            return t[ToothPartType.TT_OrthoIntermediateStepToothGingiva] ?? t[ToothPartType.TT_OrthoSegmentedTooth];
        }
    }
}
