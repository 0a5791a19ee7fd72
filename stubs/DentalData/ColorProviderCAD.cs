// Stand-in for the CAD host's colour provider (DentalData.ColorProviderCAD, the object behind the configuration's colour
// table); not the host's code. A thin name: it hands on to Config.ColorParams.
using System.Drawing;

namespace DentalData
{
    public class ColorProviderCAD
    {
        /// <summary>The configuration's colour provider.</summary>
        public static ColorProviderCAD Current { get; } = new ColorProviderCAD();

        /// <summary>The colour of the name in the colour table, or the default when the table has none.</summary>
        public Color GetColor(string name, Color defaultColor)
        {
            Color c = Config.ColorParams.GetColor(name);
            return c.IsEmpty ? defaultColor : c;
        }
    }
}
