// Stand-in for the CAD host's DentalConfig.MathUtils.MathExtensions (number helpers); not the host's code.
using System;

namespace DentalConfig.MathUtils
{
    public static class MathExtensions
    {
        /// <summary>The value rounded up to the decimals, as text (5.501 with 2 decimals: "5.51").</summary>
        public static string ToStringCeilingDecimals(double value, int decimals)
        {
            double scale = Math.Pow(10, decimals);
            return (Math.Ceiling(value * scale) / scale).ToString();
        }

        /// <summary>The value rounded down to the decimals, as text (5.509 with 2 decimals: "5.5").</summary>
        public static string ToStringFloorDecimals(double value, int decimals)
        {
            double scale = Math.Pow(10, decimals);
            return (Math.Floor(value * scale) / scale).ToString();
        }
    }
}
