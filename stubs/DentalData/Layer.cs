// Stand-in for the CAD host's DentalData.Layer (the layers an attachment component can be forced onto); not the host's code.
namespace DentalData
{
    public static class Layer
    {
        public const int SurgicalGuideConnectorOrDepth = 1;

        public const int SurgicalGuideMagnet = 2;
    }
}
