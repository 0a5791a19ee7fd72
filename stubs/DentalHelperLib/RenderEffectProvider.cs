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

        /// <summary>Holds the realistic tooth effect back while it lives (for the jaw and scene given), and restores the former state when disposed.</summary>
        public sealed class TruSmileTemporaryDisabledLock : System.IDisposable
        {
            private readonly bool m_WasDisabled;

            public TruSmileTemporaryDisabledLock(DentalData.Jaw jaw, DentalData.Scene scene)
            {
                m_WasDisabled = TruSmileTemporaryDisabled;
                TruSmileTemporaryDisabled = true;
            }

            public void Dispose()
            {
                TruSmileTemporaryDisabled = m_WasDisabled;
            }
        }
    }
}
