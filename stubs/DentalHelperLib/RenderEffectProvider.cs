// Stand-in for the CAD host's DentalHelperLib.RenderEffectProvider (the realistic tooth rendering
// effect); not the host's code. Nothing is drawn: the effect is off and not held back.
namespace DentalHelperLib
{
    public static class RenderEffectProvider
    {
        public static bool TruSmileEnabled { get; set; }

        public static bool TruSmileTemporaryDisabled { get; set; }
    }
}
