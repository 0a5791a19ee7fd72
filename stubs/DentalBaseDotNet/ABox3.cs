// Stand-in for the CAD host's axis-aligned box (DentalBaseDotNet.ABox3); not the host's code.
namespace DentalBaseDotNet
{
    public class ABox3
    {
        public ABox3(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public Vec3 Min { get; set; }

        public Vec3 Max { get; private set; }

        public Vec3 Center => (Min + Max) / 2.0;

        /// <summary>The size along each axis.</summary>
        public Vec3 Extends => Max - Min;

        /// <summary>The plane with the normal that touches the box on the normal's side (the box's face there).</summary>
        public CPlane GetPlane(Vec3 normal)
        {
            Vec3 n = normal.GetNormalized(), half = Extends / 2.0;
            double reach = System.Math.Abs(half.x * n.x) + System.Math.Abs(half.y * n.y) + System.Math.Abs(half.z * n.z);
            return new CPlane(n, Center + n * reach);
        }

        /// <summary>The box's eight corners.</summary>
        public System.Collections.Generic.List<Vec3> Corners
        {
            get
            {
                var corners = new System.Collections.Generic.List<Vec3>();
                foreach (double x in new[] { Min.x, Max.x })
                    foreach (double y in new[] { Min.y, Max.y })
                        foreach (double z in new[] { Min.z, Max.z })
                            corners.Add(new Vec3(x, y, z));
                return corners;
            }
        }

        /// <summary>An empty box (it holds no point until extended).</summary>
        public ABox3()
            : this(new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), new Vec3(double.MinValue, double.MinValue, double.MinValue))
        {
        }

        /// <summary>Whether the box holds no point.</summary>
        public bool IsEmpty => Min.x > Max.x || Min.y > Max.y || Min.z > Max.z;

        /// <summary>Grows the box to hold the other box; an empty box adds nothing.</summary>
        public void ExtendBy(ABox3 other)
        {
            if (other == null || other.IsEmpty)
                return;
            Min = new Vec3(System.Math.Min(Min.x, other.Min.x), System.Math.Min(Min.y, other.Min.y), System.Math.Min(Min.z, other.Min.z));
            Max = new Vec3(System.Math.Max(Max.x, other.Max.x), System.Math.Max(Max.y, other.Max.y), System.Math.Max(Max.z, other.Max.z));
        }
    }
}
