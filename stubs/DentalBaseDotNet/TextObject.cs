// Stand-in for the CAD host's text label shown in the viewer (DentalBaseDotNet.TextObject); not the host's code.
namespace DentalBaseDotNet
{
    public class TextObject : ViewerObject
    {
        public TextObject(Vec3 position, string text, double size, System.Drawing.Color color)
        {
            Text = text;
            Size = size;
            ColorDiffuse = color;
            MatrixToWorld = Matrix4.Translation(position);
        }

        public string Text { get; }

        public double Size { get; }

        /// <summary>The label always faces the viewer.</summary>
        public bool BillboardMode { get; set; }
    }
}
