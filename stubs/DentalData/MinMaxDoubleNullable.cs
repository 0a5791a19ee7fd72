// Stand-in for the CAD host's DentalData.MinMaxDoubleNullable (a range whose ends may be open); not the host's code.
namespace DentalData
{
    public struct MinMaxDoubleNullable
    {
        public MinMaxDoubleNullable(double? min, double? max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>The smallest value; null: no lower end.</summary>
        public double? Min { get; set; }

        /// <summary>The largest value; null: no upper end.</summary>
        public double? Max { get; set; }
    }
}
