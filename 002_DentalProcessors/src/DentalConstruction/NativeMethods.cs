using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBaseDotNet;

namespace DentalConstruction
{
    /// <summary>
    /// The native functions of the bone reduction masks: their edit objects live in unmanaged
    /// memory (Marshal.AllocHGlobal), as the masks hold them by pointer.
    /// </summary>
    public static unsafe partial class NativeMethods
    {
        /// <summary>A new edit object for the outline swept along direction from bottom to top; its shape box is computed.</summary>
        public static GingivaMaskEditObject* CreateGingivaMaskEditObject(IList<Vec3> outline, Vec3 direction, double bottom, double top)
        {
            var maskEditObject = (GingivaMaskEditObject*)Marshal.AllocHGlobal(sizeof(GingivaMaskEditObject));
            *maskEditObject = default(GingivaMaskEditObject);
            maskEditObject->Arc.Set(outline, direction);
            maskEditObject->Bottom = bottom;
            maskEditObject->Top = top;
            UpdateReductionMaskShape(maskEditObject, &maskEditObject->Arc);
            return maskEditObject;
        }

        public static void DeleteGingivaMaskEditObject(GingivaMaskEditObject* maskEditObject)
        {
            if (maskEditObject != null)
                Marshal.FreeHGlobal((IntPtr)maskEditObject);
        }

        /// <summary>Two unit vectors across the direction, at right angles to it and to each other.</summary>
        public static void GetFrame(Vec3 direction, out Vec3 u, out Vec3 v)
        {
            Vec3 d = direction.GetNormalized();
            u = d.Cross(Math.Abs(d.x) < 0.9 ? Vec3.AxisX : Vec3.AxisY).GetNormalized();
            v = d.Cross(u);
        }

        /// <summary>
        /// Takes the arc's outline into the edit object (when it is another arc) and computes the
        /// box of the shape: the outline's extent across the direction and the depth from bottom to top.
        /// </summary>
        public static void UpdateReductionMaskShape(GingivaMaskEditObject* shapeobj, Arc* arc)
        {
            if (shapeobj == null || arc == null)
                return;
            if (arc != &shapeobj->Arc)
                shapeobj->Arc = *arc;
            Vec3 u, v;
            GetFrame(shapeobj->Arc.Direction, out u, out v);
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            for (int i = 0; i < shapeobj->Arc.PointCount; i++)
            {
                Vec3 p = shapeobj->Arc.GetPoint(i);
                minU = Math.Min(minU, p.Dot(u));
                maxU = Math.Max(maxU, p.Dot(u));
                minV = Math.Min(minV, p.Dot(v));
                maxV = Math.Max(maxV, p.Dot(v));
            }
            shapeobj->Width = shapeobj->Arc.PointCount > 0 ? maxU - minU : 0;
            shapeobj->Height = shapeobj->Arc.PointCount > 0 ? maxV - minV : 0;
            shapeobj->Depth = shapeobj->Top - shapeobj->Bottom;
        }

        /// <summary>The mask has vanished when its outline has fewer than three corners left.</summary>
        public static bool ReductionMaskVanishes(GingivaMaskEditObject* shapeobj)
        {
            return shapeobj == null || shapeobj->Arc.PointCount < 3;
        }

        /// <summary>The area the outline encloses, seen along its direction (shoelace formula in the mask's frame).</summary>
        public static double GetOutlineArea(GingivaMaskEditObject* shapeobj)
        {
            Vec3 u, v;
            GetFrame(shapeobj->Arc.Direction, out u, out v);
            double twiceArea = 0;
            int n = shapeobj->Arc.PointCount;
            for (int i = 0; i < n; i++)
            {
                Vec3 a = shapeobj->Arc.GetPoint(i), b = shapeobj->Arc.GetPoint((i + 1) % n);
                twiceArea += a.Dot(u) * b.Dot(v) - b.Dot(u) * a.Dot(v);
            }
            return Math.Abs(twiceArea) / 2;
        }

        /// <summary>Whether the point, seen along the direction, lies inside the outline (even-odd rule).</summary>
        public static bool IsInsideOutline(GingivaMaskEditObject* shapeobj, Vec3 point)
        {
            Vec3 u, v;
            GetFrame(shapeobj->Arc.Direction, out u, out v);
            double px = point.Dot(u), py = point.Dot(v);
            bool inside = false;
            int n = shapeobj->Arc.PointCount;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vec3 a = shapeobj->Arc.GetPoint(i), b = shapeobj->Arc.GetPoint(j);
                double ax = a.Dot(u), ay = a.Dot(v), bx = b.Dot(u), by = b.Dot(v);
                if ((ay > py) != (by > py) && px < (bx - ax) * (py - ay) / (by - ay) + ax)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>The point's height along the direction above the plane of the outline's first corner.</summary>
        public static double GetHeight(GingivaMaskEditObject* shapeobj, Vec3 point)
        {
            return (point - shapeobj->Arc.GetPoint(0)).Dot(shapeobj->Arc.Direction);
        }
    }
}
