// Stand-in for the CAD host's colour settings (DentalData.Config.ColorParams); not the host's code.
using DentalBaseDotNet;

namespace DentalData
{
    public static partial class Config
    {
        public static class ColorParams
        {
            /// <summary>The material a part of the type is drawn with while it is freeformed (named after the type).</summary>
            public static RenderMaterial GetFreeformRenderMaterial(ToothPartType type)
            {
                return new RenderMaterial("Freeform" + type);
            }
        }
    }
}
