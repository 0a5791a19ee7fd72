// Stand-in for the CAD host's DentalConfig.RenderEffectSettings.RenderEffectSettings (a render effect and its parameters); not the host's code.
using System.Collections.Generic;

namespace DentalConfig.RenderEffectSettings
{
    public class RenderEffectSettings
    {
        public string Effect { get; set; }

        public Dictionary<string, float> Parameters { get; set; } = new Dictionary<string, float>();
    }
}
