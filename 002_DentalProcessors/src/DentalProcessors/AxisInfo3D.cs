/*
 * An axis as the insertion direction editors show it: the axis (from DentalData.AxisInfo) drawn
 * from a position with a length (scale; negative draws it the other way) in a colour, and the
 * tests that tell the editors when two axes of one restoration are too far apart to be inserted
 * together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public class AxisInfo3D
    {
        /// <summary>Two axes further apart than this cannot be inserted as one restoration.</summary>
        private const double ConflictAngleInDegrees = 10.0;

        private readonly AxisInfo m_Info;

        private Color m_AxisColor;

        public AxisInfo3D(AxisInfo info, Vec3 position, double scale, Color initialColor)
        {
            m_Info = info;
            Position = position;
            Scale = scale;
            m_AxisColor = initialColor;
        }

        public Vec3 Axis => m_Info.Axis;

        /// <summary>The axis with its drawn length and direction.</summary>
        public Vec3 AxisScaled => m_Info.Axis * Scale;

        public Vec3 Position { get; }

        public double Scale { get; }

        public bool IsInsertion => m_Info.IsInsertion;

        public bool IsAverage => m_Info.IsAverage;

        public bool IsOcclusal => m_Info.IsOcclusal;

        public Tooth SourceTooth => m_Info.SourceTeeth.FirstOrDefault();

        public List<Tooth> SourceTeeth => m_Info.SourceTeeth;

        /// <summary>While set, the axis keeps the colour it has and ignores new ones.</summary>
        public bool IsKeepingInitialColor { get; set; }

        public Color AxisColor
        {
            get { return m_AxisColor; }
            set
            {
                if (!IsKeepingInitialColor)
                    m_AxisColor = value;
            }
        }

        public static AxisInfo3D CreateInsertionAxisInfo3D(Tooth sourceTooth, ToothPart axisSource, Vec3 position, double scale, Color initialColor)
        {
            return new AxisInfo3D(AxisInfo.CreateInsertionAxis(sourceTooth, axisSource), position, scale, initialColor);
        }

        public static AxisInfo3D CreateOcclusalAxisInfo3D(Tooth sourceTooth, ToothPart axisSource, Vec3 position, double scale, Color initialColor)
        {
            return new AxisInfo3D(AxisInfo.CreateOcclusalAxis(sourceTooth, axisSource), position, scale, initialColor);
        }

        /// <summary>Both axes are of the same kind and come from the same teeth and parts.</summary>
        public bool HasSameSource(AxisInfo3D other)
        {
            return other != null && other.IsInsertion == IsInsertion
                && other.m_Info.SourceTeeth.SequenceEqual(m_Info.SourceTeeth)
                && other.m_Info.SourceParts.SequenceEqual(m_Info.SourceParts);
        }

        /// <summary>
        /// The axis of other teeth (another tooth, or a common axis even of this tooth's bridge) is
        /// too far from this one for both to be inserted together.
        /// </summary>
        public bool IsConflictingWithTooth(AxisInfo3D other)
        {
            return other != null && !other.SourceTeeth.SequenceEqual(SourceTeeth) && IsTooFarFrom(other);
        }

        /// <summary>The axis is too far from the common (average) axis; no average, no conflict.</summary>
        public bool IsConflictingWithAverage(AxisInfo3D average)
        {
            return average != null && IsTooFarFrom(average);
        }

        /// <summary>The angle between the axes exceeds the limit; an undefined axis is never too far.</summary>
        private bool IsTooFarFrom(AxisInfo3D other)
        {
            Vec3 a = Axis, b = other.Axis;
            if (a.isNaN_Or_Infinity || a.isZeroVector || b.isNaN_Or_Infinity || b.isZeroVector)
                return false;
            double cos = Math.Max(-1.0, Math.Min(1.0, a.GetNormalized().Dot(b.GetNormalized())));
            return Math.Acos(cos) * 180.0 / Math.PI > ConflictAngleInDegrees;
        }
    }
}
