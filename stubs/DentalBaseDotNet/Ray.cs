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

        /// <summary>A ray with a finite start and a direction (the default ray has none).</summary>
        public bool isValid => !Origin.isNaN_Or_Infinity && !Direction.isNaN_Or_Infinity && !Direction.isZeroVector;
    }
}
