// Stand-in for the CAD host's DentalBaseDotNet.WeightFunction (how strongly a brush or a drag acts
// with the distance from its centre); not the host's code. It keeps the values it was made from.
namespace DentalBaseDotNet
{
    public class WeightFunction
    {
        /// <summary>A smooth fall-off over the width, with the shape values as given.</summary>
        public static WeightFunction smoothDistribution(double width, double shape1, double shape2, double shape3)
        {
            return new WeightFunction { Width = width, Shape = new[] { shape1, shape2, shape3 } };
        }

        /// <summary>The distance from the centre at which the weight has fallen to nothing.</summary>
        public double Width { get; private set; }

        public double[] Shape { get; private set; }
    }
}
