// Stand-in for the CAD host's 3D vector (DentalBaseDotNet.Vec3); not the host's code.
using System;

namespace DentalBaseDotNet
{
    public struct Vec3
    {
        public double x;
        public double y;
        public double z;

        public Vec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vec3 Zero => new Vec3(0, 0, 0);

        public double GetLength()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>The vector scaled to length one; a zero vector stays zero.</summary>
        public Vec3 GetNormalized()
        {
            double length = GetLength();
            return length > 0 ? this / length : this;
        }

        public Vec3 Cross(Vec3 b)
        {
            return new Vec3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vec3 operator *(Vec3 a, double f) => new Vec3(a.x * f, a.y * f, a.z * f);

        public static Vec3 operator /(Vec3 a, double f) => new Vec3(a.x / f, a.y / f, a.z / f);

        public override string ToString() => $"({x}, {y}, {z})";

        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);

        public bool isNaN => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z);

        public bool isNaN_Or_Infinity => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);

        public double Length => GetLength();

        public double Dot(Vec3 b)
        {
            return x * b.x + y * b.y + z * b.z;
        }

        /// <summary>Coordinate-wise equality as double.Equals has it (so NaN equals NaN).</summary>
        public static bool operator ==(Vec3 a, Vec3 b) => a.x.Equals(b.x) && a.y.Equals(b.y) && a.z.Equals(b.z);

        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vec3 v && this == v;

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919);

        public static Vec3 AxisX => new Vec3(1, 0, 0);

        public static Vec3 AxisY => new Vec3(0, 1, 0);

        public static Vec3 AxisZ => new Vec3(0, 0, 1);

        public bool isZeroVector => x == 0 && y == 0 && z == 0;

        public double distanceTo(Vec3 b)
        {
            return (this - b).GetLength();
        }

        /// <summary>The angle between the two vectors in radians (0 to pi).</summary>
        public double CalculateInnerAngle(Vec3 b)
        {
            double cos = GetNormalized().Dot(b.GetNormalized());
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
        }

        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);

        /// <summary>The coordinate 0 (x), 1 (y) or 2 (z).</summary>
        public double this[int index]
        {
            get { return index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException(); }
            set
            {
                if (index == 0)
                    x = value;
                else if (index == 1)
                    y = value;
                else if (index == 2)
                    z = value;
                else
                    throw new IndexOutOfRangeException();
            }
        }

        /// <summary>A unit vector at right angles to this one (built from the world axis least parallel to it).</summary>
        public Vec3 GetOrthogonalVector()
        {
            Vec3 axis = Math.Abs(x) <= Math.Abs(y) && Math.Abs(x) <= Math.Abs(z) ? AxisX : Math.Abs(y) <= Math.Abs(z) ? new Vec3(0, 1, 0) : AxisZ;
            return Cross(axis).GetNormalized();
        }

        /// <summary>The angle from this vector to b in radians (-pi to pi), positive when turning right-handed about the axis.</summary>
        public double CalculateInnerAngleRightHandedSigned(Vec3 b, Vec3 axis)
        {
            double angle = CalculateInnerAngle(b);
            return Cross(b).Dot(axis) < 0 ? -angle : angle;
        }

        /// <summary>The smallest of the three coordinates.</summary>
        public double Min => System.Math.Min(x, System.Math.Min(y, z));

        /// <summary>The vector without its part along the normal (its projection onto the plane across the normal).</summary>
        public Vec3 ProjectThisVectorOnPlaneWithGivenNormal(Vec3 normal)
        {
            return this - normal * (Dot(normal) / normal.Dot(normal));
        }

        public double SquareLength => x * x + y * y + z * z;

        /// <summary>The angle between the vectors in degrees (0 to 180).</summary>
        public double CalculateInnerAngleInDegree(Vec3 b)
        {
            return CalculateInnerAngle(b) * 180.0 / Math.PI;
        }

        public bool isInfinity => double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);

        /// <summary>Whether the vectors differ in no coordinate by more than 1e-6.</summary>
        public bool isAlmostEqual(Vec3 other)
        {
            return Math.Abs(x - other.x) <= 1e-6 && Math.Abs(y - other.y) <= 1e-6 && Math.Abs(z - other.z) <= 1e-6;
        }

        /// <summary>Scales this vector to length one; a zero vector stays zero. Whether it could be scaled (its length was finite and not zero).</summary>
        public bool Normalize()
        {
            bool scalable = !isNaN_Or_Infinity && SquareLength > 0;
            this = GetNormalized();
            return scalable;
        }

        /// <summary>The vector made orthogonal to the axis (its part along the axis taken away).</summary>
        public Vec3 GetOrthogonalized(Vec3 axis)
        {
            return ProjectThisVectorOnPlaneWithGivenNormal(axis);
        }

        /// <summary>Whether every coordinate equals the other's within single precision (relative 1e-6).</summary>
        public bool isAlmostEqual_SinglePrecision(Vec3 other)
        {
            for (int i = 0; i < 3; i++)
            {
                double a = this[i], b = other[i];
                if (Math.Abs(a - b) > 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b))))
                    return false;
            }
            return true;
        }

        public static Vec3 ZeroVector => Zero;

        public double GetX() => x;

        public double GetY() => y;

        public double GetZ() => z;

        /// <summary>Adds the vector to this one (the += of the host's vectors).</summary>
        public void op_AdditionAssignment(Vec3 b)
        {
            x += b.x;
            y += b.y;
            z += b.z;
        }

        /// <summary>Divides this vector by the number (the /= of the host's vectors).</summary>
        public void op_DivisionAssignment(double f)
        {
            x /= f;
            y /= f;
            z /= f;
        }
    }
}
