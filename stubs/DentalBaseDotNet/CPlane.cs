// Stand-in for the CAD host's plane (DentalBaseDotNet.CPlane); not the host's code.
namespace DentalBaseDotNet
{
    public struct CPlane
    {
        /// <summary>The plane with the normal through the point.</summary>
        public CPlane(Vec3 normal, Vec3 point)
        {
            Normal = normal.GetNormalized();
            Point = point;
        }

        public Vec3 Normal { get; }

        public Vec3 Point { get; }

        /// <summary>The point moved along the normal onto the plane.</summary>
        public Vec3 projectPoint(Vec3 p)
        {
            Vec3 d = p - Point;
            return p - Normal * (d.x * Normal.x + d.y * Normal.y + d.z * Normal.z);
        }

        /// <summary>The vector without its part along the normal.</summary>
        public Vec3 projectVector(Vec3 v)
        {
            return v - Normal * v.Dot(Normal);
        }

        /// <summary>A plane that is not set: normal and point are NaN.</summary>
        public static CPlane NaN => new CPlane(Vec3.NaN, Vec3.NaN);

        /// <summary>Set and with a normal that is not zero.</summary>
        public bool isValid()
        {
            return !Normal.isNaN_Or_Infinity && !Point.isNaN_Or_Infinity && !Normal.isZeroVector;
        }

        public bool IsValid => isValid();

        /// <summary>The signed distance of the point from the plane (positive on the normal's side).</summary>
        public double GetDistance(Vec3 p)
        {
            return (p - Point).Dot(Normal);
        }

        /// <summary>The plane with the normal at the distance from the origin (the points p with normal . p = distance, for a unit normal).</summary>
        public CPlane(Vec3 normal, double distance)
            : this(normal, normal.GetNormalized() * distance)
        {
        }

        /// <summary>The plane z = 0.</summary>
        public static CPlane ZPlane => new CPlane(new Vec3(0, 0, 1), 0.0);

        /// <summary>The same plane facing the other way.</summary>
        public static CPlane operator -(CPlane plane) => new CPlane(-plane.Normal, plane.Point);

        /// <summary>A plane that is not set: zero normal at the origin.</summary>
        public static CPlane Zero => default(CPlane);

        /// <summary>The plane x = 0.</summary>
        public static CPlane XPlane => new CPlane(new Vec3(1, 0, 0), 0.0);

        /// <summary>Makes the plane invalid.</summary>
        public void invalidate()
        {
            this = NaN;
        }

        /// <summary>The plane moved along its normal by the distance.</summary>
        public CPlane GetTranslated(double distance)
        {
            return new CPlane(Normal, Point + Normal.GetNormalized() * distance);
        }

        /// <summary>A unit vector in the plane.</summary>
        public Vec3 BasisVector0 => Normal.GetOrthogonalVector().GetNormalized();

        /// <summary>The unit vector in the plane at right angles to BasisVector0 (normal x BasisVector0).</summary>
        public Vec3 BasisVector1 => Normal.Cross(BasisVector0).GetNormalized();
    }
}
