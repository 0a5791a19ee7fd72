// Stand-in for the CAD host's DentalNesting.Nesting (the nesting engine: places parts into material blocks);
// not the host's code. It places reconstructions by their bounding boxes into one round blank, row by row.
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    public class Nesting : IDisposable
    {
        public static bool IsInitialized { get; private set; }

        public static bool BlankLibraryAndMachineDescriptorsInitialized { get; private set; }

        public static void InitStatic()
        {
            IsInitialized = true;
        }

        public static void InitBlankLibraryAndMachineDescriptors()
        {
            BlankLibraryAndMachineDescriptorsInitialized = true;
        }

        public void Dispose()
        {
        }

        public Nesting()
            : this(98.5, 20)
        {
        }

        /// <summary>A nesting into a round blank of the diameter and height (mm).</summary>
        public Nesting(double blankDiameter, double blankHeight)
        {
            BlankDiameter = blankDiameter;
            BlankHeight = blankHeight;
        }

        public double BlankDiameter { get; }

        public double BlankHeight { get; }

        /// <summary>The gap kept between two bounding boxes and to the blank's rim (mm).</summary>
        public double Spacing { get; set; } = 2;

        /// <summary>The nested reconstructions, in the order they were placed.</summary>
        public List<Reconstruction> Reconstructions { get; } = new List<Reconstruction>();

        private double m_RowX, m_RowY, m_RowDepth;

        /// <summary>
        /// Places the reconstruction's bounding box after the last one of the current row, or at the start of a
        /// new row, within the square inside the round blank; returns false (and places nothing) when it does not fit.
        /// </summary>
        public bool Add(Reconstruction reconstruction)
        {
            Vec3 size = reconstruction.Size;
            double half = (BlankDiameter / 2 - Spacing) / Math.Sqrt(2);
            if (Reconstructions.Count == 0)
            {
                m_RowX = m_RowY = -half;
                m_RowDepth = 0;
            }
            double x = m_RowX, y = m_RowY, depth = m_RowDepth;
            if (x + size.x > half)
            {
                x = -half;
                y += depth + Spacing;
                depth = 0;
            }
            if (x + size.x > half || y + size.y > half || size.z > BlankHeight)
                return false;
            reconstruction.NestedPosition = new Vec3(x, y, -size.z / 2);
            Reconstructions.Add(reconstruction);
            m_RowX = x + size.x + Spacing;
            m_RowY = y;
            m_RowDepth = Math.Max(depth, size.y);
            return true;
        }

        public bool Contains(ToothPart part)
        {
            return Reconstructions.Any(r => r.Parts.Contains(part));
        }

        /// <summary>Takes every reconstruction out of the blank; the flag (forget the blank's settings too) changes nothing here.</summary>
        public void Clear(bool all)
        {
            foreach (Reconstruction r in Reconstructions)
                r.NestedPosition = null;
            Reconstructions.Clear();
        }
    }
}
