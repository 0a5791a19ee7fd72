// Stand-in for the CAD host's DentalBaseDotNet.CanvasObject (2D texts drawn over the 3D view); not
// the host's code. Keeps the texts added; draws nothing.
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    public class CanvasObject : ViewerObject
    {
        public CanvasObject(Viewer viewer)
            : base(viewer)
        {
        }

        /// <summary>The texts on the canvas: where, how large, colour, centred, text.</summary>
        public List<(Vec3 Position, float Size, System.Drawing.Color Color, bool Centered, string Text)> Texts { get; } = new List<(Vec3, float, System.Drawing.Color, bool, string)>();

        /// <summary>Whether the canvas is drawn over everything else.</summary>
        public bool DrawZTop { get; private set; }

        public void SetDrawZTop(bool top)
        {
            DrawZTop = top;
        }

        public void Clear()
        {
            Texts.Clear();
        }

        public void AddText(Vec3 position, float size, System.Drawing.Color color, bool centered, string text)
        {
            Texts.Add((position, size, color, centered, text));
        }

        /// <summary>The lines on the canvas, from start to end.</summary>
        public List<(Vec3 Start, Vec3 End)> Lines { get; } = new List<(Vec3, Vec3)>();

        public void AddLine(Vec3 start, Vec3 end)
        {
            Lines.Add((start, end));
        }

        /// <summary>A canvas in the scene's viewer.</summary>
        public CanvasObject(DentalData.Scene scene)
            : this(scene?.Viewer)
        {
        }
    }
}
