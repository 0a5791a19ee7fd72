// Stand-in for the CAD host's colour settings (DentalData.Config.ColorParams); not the host's code.
using System.Collections.Generic;
using System.Drawing;

namespace DentalData
{
    public static partial class Config
    {
        public static class ColorParams
        {
            /// <summary>The colours set by name; none is set here.</summary>
            public static Dictionary<string, Color> Colors { get; } = new Dictionary<string, Color>();

            /// <summary>The colour set under the name, else no colour (Color.Empty).</summary>
            public static Color GetColor(string name)
            {
                Color color;
                return Colors.TryGetValue(name, out color) ? color : Color.Empty;
            }
        }
    }
}
