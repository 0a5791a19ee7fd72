// Stand-in for the CAD host's DentalData.SurgicalGuideData.GuideTypes (how a guide is supported);
// not the host's code. The names are those the sources use.
namespace DentalData
{
    public partial class SurgicalGuideData
    {
        public enum GuideTypes
        {
            Undefined = 0,
            ToothSupported,
            GingivaSupported,
            BoneSupported,
            GuideWithSplints,
            StencilAndBite,
            Mastermodel,
            BoneReductionGuide,
            GuideTypeNotSupported,
        }
    }
}
