/*
 * The rigid motion (rotation and translation, no scaling) that carries one set of points onto another as closely as
 * possible (least squares): the placement steps register a tooth bow onto preparations, teeth or earlier models with it.
 * Three or more pairs: Horn's closed form (the rotation is the eigenvector of the largest eigenvalue of a symmetric
 * 4x4 matrix, found by Jacobi rotations). Two pairs: the smallest rotation that turns the one segment onto the other.
 * One pair: the translation.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public static class RigidPointFit
    {
        /// <summary>The motion M with to[i] ≈ M.Mult(from[i]); null without pairs or with unequal or non-finite lists.</summary>
        public static Matrix4? Fit(IList<Vec3> from, IList<Vec3> to)
        {
            if (from == null || to == null || from.Count == 0 || from.Count != to.Count)
                return null;
            foreach (Vec3 p in from)
                if (p.isNaN_Or_Infinity) return null;
            foreach (Vec3 p in to)
                if (p.isNaN_Or_Infinity) return null;
            Vec3 cf = Vec3.Zero, ct = Vec3.Zero;
            for (int i = 0; i < from.Count; i++)
            {
                cf += from[i];
                ct += to[i];
            }
            cf /= from.Count;
            ct /= to.Count;
            if (from.Count == 1)
                return Matrix4.Translation(ct - cf);
            if (from.Count == 2)
            {
                Vec3 a = from[1] - from[0], b = to[1] - to[0];
                if (a.GetLength() < 1e-9 || b.GetLength() < 1e-9)
                    return Matrix4.Translation(ct - cf);
                return Matrix4.Rotation(a, b, cf) * Matrix4.Translation(ct - cf);
            }
            // The cross-covariance S of the centred points.
            var s = new double[3, 3];
            for (int i = 0; i < from.Count; i++)
            {
                Vec3 p = from[i] - cf, q = to[i] - ct;
                double[] pv = { p.x, p.y, p.z }, qv = { q.x, q.y, q.z };
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        s[r, c] += pv[r] * qv[c];
            }
            double sxx = s[0, 0], sxy = s[0, 1], sxz = s[0, 2], syx = s[1, 0], syy = s[1, 1], syz = s[1, 2], szx = s[2, 0], szy = s[2, 1], szz = s[2, 2];
            var n = new double[4, 4]
            {
                { sxx + syy + szz, syz - szy, szx - sxz, sxy - syx },
                { syz - szy, sxx - syy - szz, sxy + syx, szx + sxz },
                { szx - sxz, sxy + syx, -sxx + syy - szz, syz + szy },
                { sxy - syx, szx + sxz, syz + szy, -sxx - syy + szz },
            };
            double[] quaternion = LargestEigenvector(n);
            double w = quaternion[0];
            var axis = new Vec3(quaternion[1], quaternion[2], quaternion[3]);
            double sinHalf = axis.GetLength();
            Matrix4 rotation = sinHalf < 1e-12 ? Matrix4.Identity : Matrix4.Rotation(axis, 2 * Math.Atan2(sinHalf, w));
            return Matrix4.Translation(-cf) * rotation * Matrix4.Translation(ct);
        }

        /// <summary>The unit eigenvector of the largest eigenvalue of a symmetric 4x4 matrix (cyclic Jacobi).</summary>
        private static double[] LargestEigenvector(double[,] matrix)
        {
            var a = (double[,])matrix.Clone();
            var v = new double[4, 4];
            for (int i = 0; i < 4; i++)
                v[i, i] = 1;
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = 0;
                for (int p = 0; p < 4; p++)
                    for (int q = p + 1; q < 4; q++)
                        off += a[p, q] * a[p, q];
                if (off < 1e-24)
                    break;
                for (int p = 0; p < 4; p++)
                    for (int q = p + 1; q < 4; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300)
                            continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0)
                            t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1), sn = t * c;
                        for (int k = 0; k < 4; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - sn * akq;
                            a[k, q] = sn * akp + c * akq;
                        }
                        for (int k = 0; k < 4; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - sn * aqk;
                            a[q, k] = sn * apk + c * aqk;
                        }
                        for (int k = 0; k < 4; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - sn * vkq;
                            v[k, q] = sn * vkp + c * vkq;
                        }
                    }
            }
            int best = 0;
            for (int i = 1; i < 4; i++)
                if (a[i, i] > a[best, best])
                    best = i;
            var result = new double[4];
            double length = 0;
            for (int i = 0; i < 4; i++)
            {
                result[i] = v[i, best];
                length += result[i] * result[i];
            }
            length = Math.Sqrt(length);
            for (int i = 0; i < 4; i++)
                result[i] /= length;
            return result;
        }
    }
}
