// Stand-in for the CAD host's texture (DentalBaseDotNet.ITexture); not the host's code. It keeps
// the texels it was made from; nothing is uploaded or drawn.
using System.Drawing;
using DentalData;

namespace DentalBaseDotNet
{
    public class ITexture
    {
        private ITexture(int dimension, Color[] texels)
        {
            Dimension = dimension;
            Texels = texels;
        }

        /// <summary>1 for a colour table, 2 for an image.</summary>
        public int Dimension { get; }

        public Color[] Texels { get; }

        /// <summary>A one-dimensional texture of discrete colours (one texel per colour).</summary>
        public static ITexture CreateDiscreteColorTexture1D(Scene scene, bool nearestFilter, Color[] colors)
        {
            return new ITexture(1, (Color[])colors.Clone());
        }

        public string Name { get; set; }

        /// <summary>The area of the texture the object maps into.</summary>
        public ABox3 CustomUserArea { get; set; } = new ABox3(Vec3.Zero, new Vec3(1, 1, 1));

        /// <summary>The second area; with a per-viewer custom area it is the same as CustomUserArea.</summary>
        public ABox3 CustomUserArea2
        {
            get { return CustomUserArea; }
            set { CustomUserArea = value; }
        }

        /// <summary>A one-dimensional ramp from the first colour to the second (one texel each).</summary>
        public static ITexture CreateFalseColorTexture1D(Viewer viewer, bool linearFilter, Color from, Color to, int middleSteps, bool clampToEdge)
        {
            return new ITexture(1, new[] { from, to });
        }

        /// <summary>A one-dimensional ramp from the first colour to the second (one texel each).</summary>
        public static ITexture CreateTwoColorTexture1D(Viewer viewer, Color from, Color to, bool linearFilter)
        {
            return new ITexture(1, new[] { from, to });
        }

        /// <summary>A one-dimensional ramp from the first colour to the second, without middle steps, not clamped.</summary>
        public static ITexture CreateFalseColorTexture1D(Viewer viewer, bool linearFilter, Color from, Color to)
        {
            return CreateFalseColorTexture1D(viewer, linearFilter, from, to, 0, false);
        }

        /// <summary>A one-dimensional ramp from the first colour to the second, for the scene's viewer.</summary>
        public static ITexture CreateTwoColorTexture1D(Scene scene, Color from, Color to, bool linearFilter)
        {
            return CreateTwoColorTexture1D((Viewer)scene, from, to, linearFilter);
        }

        /// <summary>Whether the texture holds no texel.</summary>
        public bool IsNull => Texels == null || Texels.Length == 0;

        /// <summary>The number of texels along the texture's first dimension (0 for an empty texture).</summary>
        public int Width => Texels?.Length ?? 0;
    }
}
