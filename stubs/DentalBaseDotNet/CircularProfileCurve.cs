// Stand-in for the CAD host's cross-section profile of a connector (DentalBaseDotNet.CircularProfileCurve); not the host's code.
// Holds the profile's shape values.
using System;

namespace DentalBaseDotNet
{
    [Serializable]
    public class CircularProfileCurve
    {
        public double Ellipticity { get; set; }

        public double Circularity { get; set; }

        public double ExcentricX { get; set; }

        public double ExcentricY { get; set; }
    }
}
