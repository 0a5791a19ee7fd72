// Stand-in for the CAD host's plane (DentalBaseDotNet.CPlane): a normal through a point; not the host's code.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        public CPlane(Vec3 normal, Vec3 point)
        {
            Normal = normal.GetNormalized();
            Point = point;
        }

        public Vec3 Normal { get; }

        public Vec3 Point { get; }

        /// <summary>The vector without its part along the normal.</summary>
        public Vec3 projectVector(Vec3 v)
        {
            return v - Normal * v.Dot(Normal);
        }

        /// <summary>The foot of the point on the plane.</summary>
        public Vec3 projectPoint(Vec3 p)
        {
            return p - Normal * (p - Point).Dot(Normal);
        }
    }
}
