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

        public Vec3 Center { get; private set; }

        public Vec3 HalfAxisX { get; private set; }

        public Vec3 HalfAxisY { get; private set; }

        public Vec3 HalfAxisZ { get; private set; }

        /// <summary>An empty box (no center yet); ExtendBy gives it its first extent.</summary>
        public OBox3()
            : this(Vec3.NaN, Vec3.Zero, Vec3.Zero, Vec3.Zero)
        {
        }

        public bool IsEmpty => Center.isNaN_Or_Infinity;

        /// <summary>The eight corners.</summary>
        public Vec3[] GetCorners()
        {
            var corners = new Vec3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = Center + HalfAxisX * ((i & 1) == 0 ? -1 : 1) + HalfAxisY * ((i & 2) == 0 ? -1 : 1) + HalfAxisZ * ((i & 4) == 0 ? -1 : 1);
            return corners;
        }

        /// <summary>
        /// Grows the box to hold the other one as well: the smallest box in this box's orientation
        /// (the other's, when this one is empty or takeOrientationOfOther is set) around the corners of both.
        /// </summary>
        public void ExtendBy(OBox3 other, bool takeOrientationOfOther)
        {
            if (other == null || other.IsEmpty)
                return;
            OBox3 orientation = IsEmpty || takeOrientationOfOther ? other : this;
            Vec3[] axes = { Direction(orientation.HalfAxisX, Vec3.AxisX), Direction(orientation.HalfAxisY, Vec3.AxisY), Direction(orientation.HalfAxisZ, Vec3.AxisZ) };
            var points = new System.Collections.Generic.List<Vec3>(other.GetCorners());
            if (!IsEmpty)
                points.AddRange(GetCorners());
            Vec3 center = Vec3.Zero;
            var half = new Vec3[3];
            for (int a = 0; a < 3; a++)
            {
                double min = double.MaxValue, max = double.MinValue;
                foreach (Vec3 p in points)
                {
                    min = System.Math.Min(min, p.Dot(axes[a]));
                    max = System.Math.Max(max, p.Dot(axes[a]));
                }
                center += axes[a] * ((min + max) / 2);
                half[a] = axes[a] * ((max - min) / 2);
            }
            Center = center;
            HalfAxisX = half[0];
            HalfAxisY = half[1];
            HalfAxisZ = half[2];
        }

        private static Vec3 Direction(Vec3 halfAxis, Vec3 fallback)
        {
            return halfAxis.isZeroVector || halfAxis.isNaN_Or_Infinity ? fallback : halfAxis.GetNormalized();
        }

        /// <summary>The plane with the normal that touches the box on the normal's side (the box's face there).</summary>
        public CPlane GetPlane(Vec3 normal)
        {
            Vec3 n = normal.GetNormalized();
            double reach = System.Math.Abs(HalfAxisX.Dot(n)) + System.Math.Abs(HalfAxisY.Dot(n)) + System.Math.Abs(HalfAxisZ.Dot(n));
            return new CPlane(n, Center + n * reach);
        }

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

        /// <summary>The box round the objects' vertices (world coordinates), its x axis along the up direction.</summary>
        public OBox3(System.Collections.Generic.List<ViewerObject> objects, Vec3 up)
            : this(System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(objects, o => o.GetVerticesInWorld())), up,
                  up.Cross(System.Math.Abs(up.GetNormalized().x) < 0.9 ? Vec3.AxisX : Vec3.AxisY))
        {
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

        /// <summary>The box that holds nothing (no extent).</summary>
        public static OBox3 EmptyBox => new OBox3(Vec3.Zero, Vec3.Zero, Vec3.Zero, Vec3.Zero);

        /// <summary>The box's full size along its three axes.</summary>
        public Vec3 Extends => new Vec3(2 * HalfAxisX.Length, 2 * HalfAxisY.Length, 2 * HalfAxisZ.Length);

        /// <summary>An axis-aligned box as an oriented one.</summary>
        public static implicit operator OBox3(ABox3 box)
        {
            Vec3 half = box.Extends / 2.0;
            return new OBox3(box.Center, new Vec3(half.x, 0, 0), new Vec3(0, half.y, 0), new Vec3(0, 0, half.z));
        }

        /// <summary>The half lengths along the box's three axes.</summary>
        public Vec3 AxisLengths => new Vec3(HalfAxisX.GetLength(), HalfAxisY.GetLength(), HalfAxisZ.GetLength());

        /// <summary>The box about the same center with its axes longer by the factor.</summary>
        public OBox3 GetScaled(double factor)
        {
            return new OBox3(Center, HalfAxisX * factor, HalfAxisY * factor, HalfAxisZ * factor);
        }

        /// <summary>The box with its half axes longer by the offsets along x, y and z.</summary>
        public OBox3 GetExtendedAxisLengthOffset(double offsetX, double offsetY, double offsetZ)
        {
            return new OBox3(Center, Extend(HalfAxisX, offsetX), Extend(HalfAxisY, offsetY), Extend(HalfAxisZ, offsetZ));
        }

        /// <summary>Whether the boxes overlap: no axis of either box, nor a cross product of two of them, separates them.</summary>
        public bool Intersect(OBox3 other)
        {
            Vec3[] mine = { HalfAxisX, HalfAxisY, HalfAxisZ }, theirs = { other.HalfAxisX, other.HalfAxisY, other.HalfAxisZ };
            var axes = new System.Collections.Generic.List<Vec3>(mine);
            axes.AddRange(theirs);
            foreach (Vec3 a in mine)
                foreach (Vec3 b in theirs)
                    axes.Add(a.Cross(b));
            Vec3 d = other.Center - Center;
            foreach (Vec3 axis in axes)
            {
                if (axis.GetLength() < 1e-12)
                    continue;
                double reach = 0;
                foreach (Vec3 h in mine)
                    reach += System.Math.Abs(h.Dot(axis));
                foreach (Vec3 h in theirs)
                    reach += System.Math.Abs(h.Dot(axis));
                if (System.Math.Abs(d.Dot(axis)) > reach)
                    return false;
            }
            return true;
        }

        /// <summary>The corner of the index (0-7, as GetCorners orders them).</summary>
        public Vec3 GetCorner(int index)
        {
            return GetCorners()[index];
        }

        /// <summary>The largest and smallest signed distance of the corners from the plane through the point with the normal.</summary>
        public void GetSpan(Vec3 normal, out double max, out double min, Vec3 planePoint)
        {
            Vec3 n = normal.GetNormalized();
            max = double.NegativeInfinity;
            min = double.PositiveInfinity;
            foreach (Vec3 c in GetCorners())
            {
                double d = (c - planePoint).Dot(n);
                max = System.Math.Max(max, d);
                min = System.Math.Min(min, d);
            }
        }

        /// <summary>The length of the box's diagonal.</summary>
        public double DiagonalLength => (HalfAxisX + HalfAxisY + HalfAxisZ).GetLength() * 2;
    }
}
