// Stand-in for the CAD host's range of two numbers (DentalData.MinMaxDouble); not the host's code.
namespace DentalData
{
    public struct MinMaxDouble
    {
        public MinMaxDouble(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }

        public double Max { get; set; }
    }
}
