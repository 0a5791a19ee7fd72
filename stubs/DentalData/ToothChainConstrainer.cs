// Stand-in for the CAD host's native tooth chain constrainer (DentalData.ToothChainConstrainer: moves points of a chain
// towards targets within limits); not the host's code.
namespace DentalData
{
    public struct ToothChainConstrainer
    {
        /// <summary>The number of points the constrainer works on.</summary>
        public int PointCount;

        /// <summary>Which points it may move (one bit per point).</summary>
        public uint Mask;

        public float FirstWeight;

        public float SecondWeight;
    }
}
