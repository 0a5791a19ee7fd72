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
    }
}
