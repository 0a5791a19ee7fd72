// Stand-in for the CAD host's DentalHelperLib.RenderEffectSettingsHelper; not the host's code. It puts the effect and its parameters on the object (nothing is drawn).
using DentalBaseDotNet;

namespace DentalHelperLib
{
    public static class RenderEffectSettingsHelper
    {
        public static void SetRenderEffectSettings(ViewerObject obj, DentalConfig.RenderEffectSettings.RenderEffectSettings settings, bool inSecondaryViews)
        {
            obj.SetRenderEffect(settings.Effect);
            foreach (var parameter in settings.Parameters)
                obj.SetRenderEffectParameter(parameter.Key, parameter.Value);
        }
    }
}
