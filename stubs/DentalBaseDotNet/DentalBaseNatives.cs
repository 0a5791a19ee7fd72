// Stand-in for the CAD host's native helpers (DentalBaseDotNet.DentalBaseNatives); not the host's code.
using System;
using System.Drawing;

namespace DentalBaseDotNet
{
    public static class DentalBaseNatives
    {
        /// <summary>The false colour of a value in the range: blue at min, through green, to red at max (clamped).</summary>
        public static Color FalseColor(double value, double min, double max)
        {
            double t = max > min ? Math.Max(0, Math.Min(1, (value - min) / (max - min))) : 0;
            if (double.IsNaN(t))
                t = 0;
            return t < 0.5
                ? Color.FromArgb(0, (int)Math.Round(510 * t), (int)Math.Round(255 * (1 - 2 * t)))
                : Color.FromArgb((int)Math.Round(510 * (t - 0.5)), (int)Math.Round(255 * (2 - 2 * t)), 0);
        }
    }
}
