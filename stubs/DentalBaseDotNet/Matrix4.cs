// Stand-in for the CAD host's 4x4 transformation matrix (DentalBaseDotNet.Matrix4); not the host's code.
// Row-major; a point is transformed as a column vector (M * p). As the code's comments say of
// the host's matrices, A * B applies A first, then B (the product B·A of linear algebra).
using System;
using System.Linq;

namespace DentalBaseDotNet
{
    public struct Matrix4
    {
        // Never changed after construction, so copies may share it; the default matrix is the identity.
        private readonly double[] m_Values;

        private double[] Values => m_Values ?? IdentityValues();

        public Matrix4(double m00, double m01, double m02, double m03,
                       double m10, double m11, double m12, double m13,
                       double m20, double m21, double m22, double m23,
                       double m30, double m31, double m32, double m33)
        {
            m_Values = new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }

        private Matrix4(double[] values)
        {
            m_Values = values;
        }

        private static double[] IdentityValues() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public double this[int row, int column] => Values[row * 4 + column];

        public static Matrix4 Identity => new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public static Matrix4 Translation(Vec3 t)
        {
            return new Matrix4(1, 0, 0, t.x, 0, 1, 0, t.y, 0, 0, 1, t.z, 0, 0, 0, 1);
        }

        /// <summary>Rotation by angle (radians) about an axis through the origin (Rodrigues).</summary>
        public static Matrix4 Rotation(Vec3 axis, double angle)
        {
            Vec3 a = axis.GetNormalized();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new Matrix4(
                t * a.x * a.x + c, t * a.x * a.y - s * a.z, t * a.x * a.z + s * a.y, 0,
                t * a.x * a.y + s * a.z, t * a.y * a.y + c, t * a.y * a.z - s * a.x, 0,
                t * a.x * a.z - s * a.y, t * a.y * a.z + s * a.x, t * a.z * a.z + c, 0,
                0, 0, 0, 1);
        }

        /// <summary>The transformation that applies a first, then b.</summary>
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += b[i, k] * a[k, j];
            return new Matrix4(r);
        }

        /// <summary>Transforms a point (translation included).</summary>
        public Vec3 Mult(Vec3 p)
        {
            double w = this[3, 0] * p.x + this[3, 1] * p.y + this[3, 2] * p.z + this[3, 3];
            var r = new Vec3(
                this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
                this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
                this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
            return w != 0 && w != 1 ? r / w : r;
        }

        public override string ToString()
        {
            return string.Join(" ", Values);
        }

        /// <summary>Scaling by the factors of s about the center point.</summary>
        public static Matrix4 Scaling(Vec3 s, Vec3 center)
        {
            return new Matrix4(s.x, 0, 0, center.x * (1 - s.x), 0, s.y, 0, center.y * (1 - s.y), 0, 0, s.z, center.z * (1 - s.z), 0, 0, 0, 1);
        }

        /// <summary>
        /// From coordinates in the system (axes x, y, z at origin) to world coordinates. An axis given as zero is made
        /// from the other two (right-handed), as the callers that give only two axes read it.
        /// </summary>
        public static Matrix4 TransformationToCoordinateSystem(Vec3 x, Vec3 y, Vec3 z, Vec3 origin)
        {
            if (x.isZeroVector)
                x = y.Cross(z);
            else if (y.isZeroVector)
                y = z.Cross(x);
            else if (z.isZeroVector)
                z = x.Cross(y);
            return new Matrix4(x.x, y.x, z.x, origin.x, x.y, y.y, z.y, origin.y, x.z, y.z, z.z, origin.z, 0, 0, 0, 1);
        }

        public static Matrix4 TransformationToCoordinateSystem(Vec3 x, Vec3 y, Vec3 z)
        {
            return TransformationToCoordinateSystem(x, y, z, Vec3.Zero);
        }

        /// <summary>From world coordinates to coordinates in the system: the inverse of TransformationToCoordinateSystem.</summary>
        public static Matrix4 TransformationFromCoordinateSystem(Vec3 x, Vec3 y, Vec3 z, Vec3 origin)
        {
            return TransformationToCoordinateSystem(x, y, z, origin).Inverse();
        }

        /// <summary>Transforms a direction (the translation is left out).</summary>
        public Vec3 MultDirMatrix(Vec3 d)
        {
            return new Vec3(
                this[0, 0] * d.x + this[0, 1] * d.y + this[0, 2] * d.z,
                this[1, 0] * d.x + this[1, 1] * d.y + this[1, 2] * d.z,
                this[2, 0] * d.x + this[2, 1] * d.y + this[2, 2] * d.z);
        }

        /// <summary>The inverse matrix (Gauss-Jordan with pivoting); a singular matrix gives NaN entries.</summary>
        public Matrix4 Inverse()
        {
            var a = (double[])Values.Clone();
            var r = IdentityValues();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c]))
                        p = i;
                for (int j = 0; j < 4; j++)
                {
                    double t = a[c * 4 + j]; a[c * 4 + j] = a[p * 4 + j]; a[p * 4 + j] = t;
                    t = r[c * 4 + j]; r[c * 4 + j] = r[p * 4 + j]; r[p * 4 + j] = t;
                }
                double d = a[c * 4 + c];
                for (int j = 0; j < 4; j++)
                {
                    a[c * 4 + j] /= d;
                    r[c * 4 + j] /= d;
                }
                for (int i = 0; i < 4; i++)
                {
                    double f = a[i * 4 + c];
                    if (i == c || f == 0)
                        continue;
                    for (int j = 0; j < 4; j++)
                    {
                        a[i * 4 + j] -= f * a[c * 4 + j];
                        r[i * 4 + j] -= f * r[c * 4 + j];
                    }
                }
            }
            return new Matrix4(r);
        }

        /// <summary>Whether any entry is NaN or infinite.</summary>
        public bool isNaN_Or_Infinity
        {
            get
            {
                foreach (double v in Values)
                    if (double.IsNaN(v) || double.IsInfinity(v))
                        return true;
                return false;
            }
        }

        /// <summary>Whether every entry is zero.</summary>
        public bool isZero
        {
            get
            {
                foreach (double v in Values)
                    if (v != 0)
                        return false;
                return true;
            }
        }

        /// <summary>The matrix with every entry zero.</summary>
        public static Matrix4 Zero => new Matrix4(new double[16]);

        /// <summary>Whether every entry differs from the other's by at most 1e-9.</summary>
        public bool isAlmostEqual(Matrix4 other)
        {
            for (int i = 0; i < 16; i++)
                if (Math.Abs(Values[i] - other.Values[i]) > 1e-9)
                    return false;
            return true;
        }

        public static Vec3 operator *(Matrix4 m, Vec3 p) => m.Mult(p);

        /// <summary>Whether every element equals the other's within single precision (relative 1e-6); NaN equals nothing.</summary>
        public bool isAlmostEqual_SinglePrecision(Matrix4 other)
        {
            for (int i = 0; i < 16; i++)
            {
                double a = Values[i], b = other.Values[i];
                if (!(Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)))))
                    return false;
            }
            return true;
        }
    
        /// <summary>Uniform scaling by the factor about the center point.</summary>
        public static Matrix4 Scaling(double factor, Vec3 center)
        {
            return Scaling(new Vec3(factor, factor, factor), center);
        }

        /// <summary>Rotation by angle (radians) about the axis through the point.</summary>
        public static Matrix4 Rotation(Vec3 axis, double angle, Vec3 point)
        {
            return Translation(-point) * Rotation(axis, angle) * Translation(point);
        }

        /// <summary>
        /// The matrix with its 3x3 part made a rotation (Gram-Schmidt on the axis columns, keeping
        /// the handedness); the translation stays. With startWithZ the z axis is kept as it points,
        /// else the x axis.
        /// </summary>
        public Matrix4 GetOrthonormalized3(bool startWithZ)
        {
            var x = new Vec3(this[0, 0], this[1, 0], this[2, 0]);
            var y = new Vec3(this[0, 1], this[1, 1], this[2, 1]);
            var z = new Vec3(this[0, 2], this[1, 2], this[2, 2]);
            double handedness = x.Cross(y).Dot(z) < 0 ? -1 : 1;
            Vec3 first = (startWithZ ? z : x).GetNormalized();
            Vec3 yAxis = (y - first * y.Dot(first)).GetNormalized();
            Vec3 third = (startWithZ ? yAxis.Cross(first) : first.Cross(yAxis)) * handedness;
            Vec3 xAxis = startWithZ ? third : first, zAxis = startWithZ ? first : third;
            return new Matrix4(xAxis.x, yAxis.x, zAxis.x, this[0, 3], xAxis.y, yAxis.y, zAxis.y, this[1, 3], xAxis.z, yAxis.z, zAxis.z, this[2, 3], 0, 0, 0, 1);
        }

        /// <summary>The rotation that turns direction from onto direction to, about the point center.</summary>
        public static Matrix4 Rotation(Vec3 from, Vec3 to, Vec3 center)
        {
            Vec3 a = from.GetNormalized(), b = to.GetNormalized();
            Vec3 axis = a.Cross(b);
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Dot(b))));
            if (axis.GetLength() < 1e-12)
            {
                if (angle < 1e-6)
                    return Identity;
                axis = a.Cross(Math.Abs(a.x) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0));
            }
            return Translation(-center) * Rotation(axis, angle) * Translation(center);
        }

        /// <summary>Whether the matrix is exactly the identity.</summary>
        public bool isIdentity => Values.SequenceEqual(IdentityValues());

        /// <summary>Scaling by the factors of s about the origin.</summary>
        public static Matrix4 Scaling(Vec3 s)
        {
            return Scaling(s, Vec3.Zero);
        }

        /// <summary>The row of the host's layout (row vectors: rows 0-2 the images of the axes, row 3 the translation), first three entries.</summary>
        public Vec3 GetRow3(int row)
        {
            return new Vec3(this[0, row], this[1, row], this[2, row]);
        }

        /// <summary>
        /// The rotation that turns the direction from onto the direction to, about their common
        /// normal; when they point opposite ways, the half turn about the preferred axis.
        /// </summary>
        public static Matrix4 RotationWithPreferredAxis(Vec3 from, Vec3 to, Vec3 preferredAxis)
        {
            Vec3 f = from.GetNormalized(), t = to.GetNormalized();
            double cos = Math.Max(-1.0, Math.Min(1.0, f.Dot(t)));
            Vec3 axis = f.Cross(t);
            if (axis.Length < 1e-12)
                return cos > 0 ? Identity : Rotation(preferredAxis, Math.PI);
            return Rotation(axis, Math.Acos(cos));
        }

        /// <summary>Whether the two matrices are equal in every entry.</summary>
        public static bool operator ==(Matrix4 a, Matrix4 b)
        {
            for (int i = 0; i < 16; i++)
                if (a.Values[i] != b.Values[i])
                    return false;
            return true;
        }

        public static bool operator !=(Matrix4 a, Matrix4 b) => !(a == b);

        public override bool Equals(object obj) => obj is Matrix4 m && this == m;

        public override int GetHashCode() => Values.Aggregate(17, (h, v) => h * 31 + v.GetHashCode());

        [ThreadStatic]
        private static double[] s_WritableValues;

        /// <summary>
        /// The element itself, to be read or written. The first write to a matrix gives it values of its own (so a
        /// copy made before keeps its values); copies made after that share them until the matrix is replaced.
        /// </summary>
        private ref double Element(int row, int column)
        {
            if (m_Values == null || !ReferenceEquals(m_Values, s_WritableValues))
            {
                this = new Matrix4((double[])Values.Clone());
                s_WritableValues = m_Values;
            }
            return ref m_Values[row * 4 + column];
        }

        // The host's elements _ij, row i and column j of its layout (row vectors: rows 0-2 the images of the axes,
        // row 3 the translation): the element [j, i] here.
        public ref double _00 => ref Element(0, 0);

        public ref double _01 => ref Element(1, 0);

        public ref double _02 => ref Element(2, 0);

        public ref double _10 => ref Element(0, 1);

        public ref double _11 => ref Element(1, 1);

        public ref double _12 => ref Element(2, 1);

        public ref double _20 => ref Element(0, 2);

        public ref double _21 => ref Element(1, 2);

        public ref double _22 => ref Element(2, 2);

        public ref double _30 => ref Element(0, 3);

        public ref double _31 => ref Element(1, 3);

        public ref double _32 => ref Element(2, 3);

        /// <summary>Sets a row of the host's layout (see GetRow3): row 3 is the translation.</summary>
        public void SetRow(int row, Vec3 v)
        {
            double[] values = (double[])Values.Clone();
            values[row] = v.x;
            values[4 + row] = v.y;
            values[8 + row] = v.z;
            this = new Matrix4(values);
        }

        /// <summary>
        /// The matrix with its 3x3 part replaced by the nearest orthogonal one (polar decomposition by the averaging
        /// iteration); with scale, times the part's mean scale. The translation stays.
        /// </summary>
        public Matrix4 GetNearestOrthogonalMatrix3(bool scale)
        {
            double[] q = { this[0, 0], this[0, 1], this[0, 2], this[1, 0], this[1, 1], this[1, 2], this[2, 0], this[2, 1], this[2, 2] };
            double det0 = Det3(q);
            for (int iteration = 0; iteration < 100; iteration++)
            {
                double det = Det3(q);
                if (det == 0 || double.IsNaN(det))
                    break;
                // The inverse transposed is the cofactor matrix over the determinant.
                double[] cof = {
                    q[4] * q[8] - q[5] * q[7], q[5] * q[6] - q[3] * q[8], q[3] * q[7] - q[4] * q[6],
                    q[2] * q[7] - q[1] * q[8], q[0] * q[8] - q[2] * q[6], q[1] * q[6] - q[0] * q[7],
                    q[1] * q[5] - q[2] * q[4], q[2] * q[3] - q[0] * q[5], q[0] * q[4] - q[1] * q[3] };
                double change = 0;
                for (int k = 0; k < 9; k++)
                {
                    double next = 0.5 * (q[k] + cof[k] / det);
                    change = Math.Max(change, Math.Abs(next - q[k]));
                    q[k] = next;
                }
                if (change < 1e-15)
                    break;
            }
            double s = scale ? Math.Pow(Math.Abs(det0), 1.0 / 3.0) : 1.0;
            return new Matrix4(q[0] * s, q[1] * s, q[2] * s, this[0, 3], q[3] * s, q[4] * s, q[5] * s, this[1, 3], q[6] * s, q[7] * s, q[8] * s, this[2, 3], this[3, 0], this[3, 1], this[3, 2], this[3, 3]);
        }

        private static double Det3(double[] q)
        {
            return q[0] * (q[4] * q[8] - q[5] * q[7]) - q[1] * (q[3] * q[8] - q[5] * q[6]) + q[2] * (q[3] * q[7] - q[4] * q[6]);
        }

        /// <summary>The determinant of the whole 4x4 matrix.</summary>
        public double Det4
        {
            get
            {
                double[] m = Values;
                double det = 0;
                for (int c = 0; c < 4; c++)
                {
                    double[] minor = new double[9];
                    int k = 0;
                    for (int r = 1; r < 4; r++)
                        for (int cc = 0; cc < 4; cc++)
                            if (cc != c)
                                minor[k++] = m[r * 4 + cc];
                    double d3 = minor[0] * (minor[4] * minor[8] - minor[5] * minor[7]) - minor[1] * (minor[3] * minor[8] - minor[5] * minor[6]) + minor[2] * (minor[3] * minor[7] - minor[4] * minor[6]);
                    det += (c % 2 == 0 ? 1 : -1) * m[c] * d3;
                }
                return det;
            }
        }

        /// <summary>
        /// Splits the matrix into its translation, rotation (the orthonormalized columns), scale (the
        /// columns' lengths) and shear (what is left of the linear part once rotation and scale are taken out).
        /// </summary>
        public void GetTransform(ref Vec3 translate, ref Matrix4 rotate, ref Vec3 scale, ref Matrix4 shear)
        {
            translate = new Vec3(this[0, 3], this[1, 3], this[2, 3]);
            Vec3 cx = new Vec3(this[0, 0], this[1, 0], this[2, 0]), cy = new Vec3(this[0, 1], this[1, 1], this[2, 1]), cz = new Vec3(this[0, 2], this[1, 2], this[2, 2]);
            scale = new Vec3(cx.GetLength(), cy.GetLength(), cz.GetLength());
            rotate = GetOrthonormalized3(false);
            Matrix4 linear = new Matrix4(this[0, 0], this[0, 1], this[0, 2], 0, this[1, 0], this[1, 1], this[1, 2], 0, this[2, 0], this[2, 1], this[2, 2], 0, 0, 0, 0, 1);
            // linear = shear, then scale, then rotation (applied in that order): shear = linear taken back through rotation and scale.
            Matrix4 rotation = new Matrix4(rotate[0, 0], rotate[0, 1], rotate[0, 2], 0, rotate[1, 0], rotate[1, 1], rotate[1, 2], 0, rotate[2, 0], rotate[2, 1], rotate[2, 2], 0, 0, 0, 0, 1);
            shear = linear * rotation.Inverse() * Scaling(new Vec3(1 / scale.x, 1 / scale.y, 1 / scale.z));
        }

        /// <summary>
        /// The rotation about the point that turns axis onto refAxis, about the preferred axis where both
        /// directions lie across it (by the angle between their parts across it); the shortest rotation otherwise.
        /// </summary>
        public static Matrix4 RotationWithPreferredAxis(Vec3 axis, Vec3 refAxis, Vec3 preferredAxis, Vec3 point)
        {
            Vec3 p = preferredAxis.GetNormalized();
            Vec3 a = axis - p * axis.Dot(p), b = refAxis - p * refAxis.Dot(p);
            if (p.isNaN_Or_Infinity || a.GetLength() < 1e-9 || b.GetLength() < 1e-9)
                return Rotation(axis, refAxis, point);
            double angle = a.CalculateInnerAngleRightHandedSigned(b, p);
            return Rotation(p, angle, point);
        }
    }
}
