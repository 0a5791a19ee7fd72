// Stand-in for the CAD host's DentalBaseDotNet.RenderMaterial (the material an object is drawn
// with); not the host's code. Nothing is drawn, so it holds only its name.
namespace DentalBaseDotNet
{
    public class RenderMaterial
    {
        public RenderMaterial(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public System.Drawing.Color ColorDiffuse { get; set; } = System.Drawing.Color.White;

        /// <summary>A plain material of the colour.</summary>
        public static RenderMaterial GetDefaultRenderMaterial(System.Drawing.Color color)
        {
            return new RenderMaterial("Default") { ColorDiffuse = color };
        }

        /// <summary>A material without a name yet.</summary>
        public RenderMaterial()
            : this(null)
        {
        }

        public System.Drawing.Color ColorSpecular { get; set; } = System.Drawing.Color.White;

        public double ColorShininess { get; set; }
    }
}
