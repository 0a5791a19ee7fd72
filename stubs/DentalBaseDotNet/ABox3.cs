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

        public Vec3 Min { get; }

        public Vec3 Max { get; }

        public Vec3 Center => (Min + Max) / 2.0;

        /// <summary>The size along each axis.</summary>
        public Vec3 Extends => Max - Min;

        /// <summary>The plane through the box's center with the normal.</summary>
        public CPlane GetPlane(Vec3 normal)
        {
            return new CPlane(normal, Center);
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
    }
}
