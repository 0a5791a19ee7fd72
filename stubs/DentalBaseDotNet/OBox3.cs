// Stand-in for the CAD host's oriented box (DentalBaseDotNet.OBox3); not the host's code.
namespace DentalBaseDotNet
{
    public class OBox3
    {
        /// <summary>A box at center with its three half axes.</summary>
        public OBox3(Vec3 center, Vec3 halfAxisX, Vec3 halfAxisY, Vec3 halfAxisZ)
        {
            Center = center;
            HalfAxisX = halfAxisX;
            HalfAxisY = halfAxisY;
            HalfAxisZ = halfAxisZ;
        }

        public Vec3 Center { get; }

        public Vec3 HalfAxisX { get; }

        public Vec3 HalfAxisY { get; }

        public Vec3 HalfAxisZ { get; }

        /// <summary>The half axis 0 (x), 1 (y) or 2 (z).</summary>
        public Vec3 GetAxis(int index)
        {
            return index == 0 ? HalfAxisX : index == 1 ? HalfAxisY : HalfAxisZ;
        }

        /// <summary>
        /// The smallest box around the points with its x axis along the up direction and its z axis
        /// at right angles to up and front (its y axis along the front direction, made orthogonal).
        /// </summary>
        public OBox3(System.Collections.Generic.List<Vec3> points, Vec3 up, Vec3 front)
        {
            Vec3 x = up.GetNormalized();
            Vec3 y = (front - x * front.Dot(x)).GetNormalized();
            Vec3 z = x.Cross(y);
            Vec3 min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
            foreach (Vec3 p in points)
            {
                var local = new Vec3(p.Dot(x), p.Dot(y), p.Dot(z));
                min = new Vec3(System.Math.Min(min.x, local.x), System.Math.Min(min.y, local.y), System.Math.Min(min.z, local.z));
                max = new Vec3(System.Math.Max(max.x, local.x), System.Math.Max(max.y, local.y), System.Math.Max(max.z, local.z));
            }
            Vec3 c = (min + max) / 2, h = (max - min) / 2;
            Center = x * c.x + y * c.y + z * c.z;
            HalfAxisX = x * h.x;
            HalfAxisY = y * h.y;
            HalfAxisZ = z * h.z;
        }

        /// <summary>The box with each half axis longer by the offset.</summary>
        public OBox3 GetExtendedAxisLengthOffset(double offset)
        {
            return new OBox3(Center, Extend(HalfAxisX, offset), Extend(HalfAxisY, offset), Extend(HalfAxisZ, offset));
        }

        private static Vec3 Extend(Vec3 halfAxis, double offset)
        {
            double length = halfAxis.GetLength();
            return length > 0 ? halfAxis * ((length + offset) / length) : halfAxis;
        }

        /// <summary>Whether the point (world coordinates) lies in the box.</summary>
        public bool Contains(Vec3 p)
        {
            Vec3 d = p - Center;
            foreach (Vec3 axis in new[] { HalfAxisX, HalfAxisY, HalfAxisZ })
            {
                double length = axis.GetLength();
                if (length == 0 ? d.Dot(axis) != 0 : System.Math.Abs(d.Dot(axis) / length) > length)
                    return false;
            }
            return true;
        }
    }
}
