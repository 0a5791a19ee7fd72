// Stand-in for the CAD host's DentalBaseDotNet.Ray (a ray: a start point and a direction); not the host's code.
namespace DentalBaseDotNet
{
    public struct Ray
    {
        public Ray(Vec3 origin, Vec3 direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Vec3 Origin { get; set; }

        public Vec3 Direction { get; set; }

        /// <summary>Where the ray's line meets the plane (into point); false when it runs parallel to it.</summary>
        public bool Intersect(CPlane plane, ref Vec3 point)
        {
            double d = Direction.Dot(plane.Normal);
            if (d == 0)
                return false;
            point = Origin + Direction * ((plane.Point - Origin).Dot(plane.Normal) / d);
            return true;
        }

        /// <summary>A ray with a finite start and a direction (the default ray has none).</summary>
        public bool isValid => !Origin.isNaN_Or_Infinity && !Direction.isNaN_Or_Infinity && !Direction.isZeroVector;
    }
}
