// Stand-in for the CAD host's 4D vector (DentalBaseDotNet.Vec4); not the host's code. The code only
// keeps lists of them (angle constraints of an axis handle).
namespace DentalBaseDotNet
{
    public struct Vec4
    {
        public double x;
        public double y;
        public double z;
        public double w;
    }
}
