using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;

namespace DentalConstruction
{
    /// <summary>
    /// The outline a bone reduction mask is made for: the corners (world coordinates) of the
    /// polygon the user drew, at most MaxPoints, and the reduction direction (of length one,
    /// pointing out of the bone, back at the viewer the outline was drawn in).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Arc
    {
        public const int MaxPoints = 64;

        public int PointCount;

        public fixed double Points[MaxPoints * 3];

        public Vec3 Direction;

        public Vec3 GetPoint(int index)
        {
            return new Vec3(Points[3 * index], Points[3 * index + 1], Points[3 * index + 2]);
        }

        /// <summary>Takes the corners (the first MaxPoints of them) and the direction.</summary>
        public void Set(IList<Vec3> points, Vec3 direction)
        {
            PointCount = System.Math.Min(points.Count, MaxPoints);
            for (int i = 0; i < PointCount; i++)
            {
                Points[3 * i] = points[i].x;
                Points[3 * i + 1] = points[i].y;
                Points[3 * i + 2] = points[i].z;
            }
            Direction = direction.GetNormalized();
        }
    }
}
