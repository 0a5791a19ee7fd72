// Stand-in for the CAD host's axis description (DentalData.AxisInfo): an axis with the teeth and
// parts it comes from and whether it is an insertion axis; not the host's code.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class AxisInfo
    {
        private readonly System.Func<Vec3> m_AxisOfSources;

        private AxisInfo(System.Func<AxisInfo, Vec3> axisOfSources, bool isInsertion, Tooth tooth, ToothPart part)
        {
            m_AxisOfSources = () => axisOfSources(this);
            IsInsertion = isInsertion;
            if (tooth != null)
                SourceTeeth.Add(tooth);
            if (part != null)
                SourceParts.Add(part);
        }

        /// <summary>The axis as its teeth and parts have it now.</summary>
        public Vec3 Axis => m_AxisOfSources();

        /// <summary>The common axis of several parts' teeth.</summary>
        public bool IsAverage { get; private set; }

        /// <summary>A tooth's occlusal axis.</summary>
        public bool IsOcclusal { get; private set; }

        public bool IsInsertion { get; }

        public List<Tooth> SourceTeeth { get; } = new List<Tooth>();

        public List<ToothPart> SourceParts { get; } = new List<ToothPart>();

        /// <summary>The tooth's insertion axis, else the part's own axis.</summary>
        public static AxisInfo CreateInsertionAxis(Tooth tooth, ToothPart part)
        {
            return new AxisInfo(info =>
            {
                Vec3 axis = tooth.AxisInsertion;
                if ((axis.isNaN_Or_Infinity || axis.isZeroVector) && part != null)
                    axis = part.AxisOcclusal;
                return axis;
            }, true, tooth, part);
        }

        public static AxisInfo CreateOcclusalAxis(Tooth tooth, ToothPart part)
        {
            return new AxisInfo(info => tooth.AxisOcclusal, false, tooth, part) { IsOcclusal = true };
        }

        /// <summary>The normalized sum of the insertion axes of the parts' teeth (each tooth once).</summary>
        public static AxisInfo CreateAverageInsertionAxis(List<ToothPart> parts)
        {
            return Average(parts, t => t.AxisInsertion, true);
        }

        /// <summary>The normalized sum of the abutment top axes of the parts' teeth (each tooth once).</summary>
        public static AxisInfo CreateAverageAbutmentAxis(List<ToothPart> parts)
        {
            return Average(parts, t => t.AxisAbutmentTop, true);
        }

        private static AxisInfo Average(List<ToothPart> parts, System.Func<Tooth, Vec3> axisOf, bool isInsertion)
        {
            var info = new AxisInfo(average =>
            {
                Vec3 sum = Vec3.Zero;
                foreach (Tooth t in average.SourceTeeth)
                {
                    Vec3 axis = axisOf(t);
                    if (!axis.isNaN_Or_Infinity)
                        sum += axis;
                }
                return sum.isZeroVector ? Vec3.NaN : sum.GetNormalized();
            }, isInsertion, null, null) { IsAverage = true };
            foreach (ToothPart part in parts)
            {
                info.SourceParts.Add(part);
                foreach (Tooth t in part.Teeth)
                {
                    if (!info.SourceTeeth.Contains(t))
                        info.SourceTeeth.Add(t);
                }
            }
            return info;
        }

        /// <summary>
        /// The colour of the index-th of count axes (bridges and single teeth): hues evenly apart
        /// around the colour wheel, starting at red.
        /// </summary>
        public static System.Drawing.Color DetermineAxisColor(int index, int count)
        {
            double hue = count > 0 ? 6.0 * (index % count) / count : 0.0;
            int sector = (int)hue;
            int rising = (int)System.Math.Round(255 * (hue - sector)), falling = 255 - rising;
            switch (sector)
            {
                case 0: return System.Drawing.Color.FromArgb(255, rising, 0);
                case 1: return System.Drawing.Color.FromArgb(falling, 255, 0);
                case 2: return System.Drawing.Color.FromArgb(0, 255, rising);
                case 3: return System.Drawing.Color.FromArgb(0, falling, 255);
                case 4: return System.Drawing.Color.FromArgb(rising, 0, 255);
                default: return System.Drawing.Color.FromArgb(255, 0, falling);
            }
        }
    }
}
