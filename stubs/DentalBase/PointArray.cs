// Stand-in for the CAD host's DentalBase.PointArray (a native array of points); not the host's code.
namespace DentalBase
{
    public unsafe struct PointArray
    {
        /// <summary>The points' coordinates, x y z one after another.</summary>
        public double* Coordinates;

        public int Count;
    }
}
