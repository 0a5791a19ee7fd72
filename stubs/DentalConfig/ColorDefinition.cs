// Stand-in for the CAD host's DentalConfig.ColorDefinition (a named colour with its opacity); not the host's code.
namespace DentalConfig
{
    public class ColorDefinition
    {
        public string Name { get; set; }

        public System.Drawing.Color Color { get; set; }

        public float Opacity { get; set; } = 1f;
    }
}
