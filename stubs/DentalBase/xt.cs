// Stand-in for the CAD host's native classes DentalBase.xt (mesh factory and jaw curve objects);
// not the host's code. Only their sizes are known here; they live in unmanaged memory.
using System.Runtime.InteropServices;

namespace DentalBase
{
    public class xt
    {
        /// <summary>Native mesh factory object (60 bytes, deleted with that size).</summary>
        [StructLayout(LayoutKind.Sequential, Size = 60)]
        public struct apq
        {
        }

        /// <summary>Native jaw curve object.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        public unsafe struct xu
        {
            /// <summary>The curve: a polyline of Count points in unmanaged memory, parameterised by its length from 0 to 1.</summary>
            public int Count;
            public yv* Points;

            public static xu* Create(yv[] points)
            {
                xu* curve = (xu*)Marshal.AllocHGlobal(sizeof(xu));
                curve->Count = points.Length;
                curve->Points = (yv*)Marshal.AllocHGlobal(System.Math.Max(1, points.Length) * sizeof(yv));
                for (int i = 0; i < points.Length; i++)
                    curve->Points[i] = points[i];
                return curve;
            }

            public static void Release(xu* curve)
            {
                if (curve == null)
                    return;
                Marshal.FreeHGlobal((System.IntPtr)curve->Points);
                Marshal.FreeHGlobal((System.IntPtr)curve);
            }

            private static float Distance(yv a, yv b)
            {
                float x = b.x - a.x, y = b.y - a.y, z = b.z - a.z;
                return (float)System.Math.Sqrt(x * x + y * y + z * z);
            }

            private static float Length(xu* curve)
            {
                float length = 0f;
                for (int i = 1; i < curve->Count; i++)
                    length += Distance(curve->Points[i - 1], curve->Points[i]);
                return length;
            }

            /// <summary>The segment that holds the parameter t (clamped to 0..1) and the fraction of t along it.</summary>
            private static int Segment(xu* curve, float t, out float fraction)
            {
                float target = System.Math.Max(0f, System.Math.Min(1f, t)) * Length(curve), walked = 0f;
                for (int i = 1; i < curve->Count; i++)
                {
                    float d = Distance(curve->Points[i - 1], curve->Points[i]);
                    if (walked + d >= target || i == curve->Count - 1)
                    {
                        fraction = d > 0f ? System.Math.Min(1f, (target - walked) / d) : 0f;
                        return i - 1;
                    }
                    walked += d;
                }
                fraction = 0f;
                return 0;
            }

            /// <summary>The point of the curve at the parameter t.</summary>
            public static yv Eval(xu* curve, float t)
            {
                if (curve->Count < 2)
                    return curve->Count == 1 ? curve->Points[0] : default(yv);
                int i = Segment(curve, t, out float f);
                yv a = curve->Points[i], b = curve->Points[i + 1];
                return new yv { x = a.x + (b.x - a.x) * f, y = a.y + (b.y - a.y) * f, z = a.z + (b.z - a.z) * f };
            }

            /// <summary>The derivative of the curve at the parameter t (the direction of its segment times the curve's length).</summary>
            public static yv Derivative(xu* curve, float t)
            {
                if (curve->Count < 2)
                    return default(yv);
                int i = Segment(curve, t, out _);
                yv a = curve->Points[i], b = curve->Points[i + 1];
                float d = Distance(a, b), length = Length(curve);
                return d > 0f ? new yv { x = (b.x - a.x) / d * length, y = (b.y - a.y) / d * length, z = (b.z - a.z) / d * length } : default(yv);
            }

            /// <summary>The parameter of the curve point nearest to pt.</summary>
            public static float NearestParameter(xu* curve, yv* pt)
            {
                float length = Length(curve), walked = 0f, best = 0f, bestDistance = float.MaxValue;
                for (int i = 1; i < curve->Count; i++)
                {
                    yv a = curve->Points[i - 1], b = curve->Points[i];
                    float dx = b.x - a.x, dy = b.y - a.y, dz = b.z - a.z, d2 = dx * dx + dy * dy + dz * dz;
                    float f = d2 > 0f ? ((pt->x - a.x) * dx + (pt->y - a.y) * dy + (pt->z - a.z) * dz) / d2 : 0f;
                    f = System.Math.Max(0f, System.Math.Min(1f, f));
                    float distance = Distance(new yv { x = a.x + dx * f, y = a.y + dy * f, z = a.z + dz * f }, *pt);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = length > 0f ? (walked + f * (float)System.Math.Sqrt(d2)) / length : 0f;
                    }
                    walked += (float)System.Math.Sqrt(d2);
                }
                return best;
            }
        }
    }
}
