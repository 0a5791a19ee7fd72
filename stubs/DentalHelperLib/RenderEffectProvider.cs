// Stand-in for the CAD host's DentalHelperLib.RenderEffectProvider (the realistic tooth rendering
// effect); not the host's code. Nothing is drawn: the effect is off and not held back.
namespace DentalHelperLib
{
    public static class RenderEffectProvider
    {
        public static bool TruSmileEnabled { get; set; }

        public static bool TruSmileTemporaryDisabled { get; set; }

        /// <summary>Puts the realistic tooth effect on the part; nothing is drawn here.</summary>
        public static void ApplyTruSmile(DentalData.ToothPart part, bool enable, bool now)
        {
        }
    }
}
