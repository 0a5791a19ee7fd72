// Stand-in for the CAD host's axis description (DentalData.AxisInfo): an axis with the teeth and
// parts it comes from and whether it is an insertion axis; not the host's code.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class AxisInfo
    {
        private AxisInfo(Vec3 axis, bool isInsertion, Tooth tooth, ToothPart part)
        {
            Axis = axis;
            IsInsertion = isInsertion;
            if (tooth != null)
                SourceTeeth.Add(tooth);
            if (part != null)
                SourceParts.Add(part);
        }

        public Vec3 Axis { get; private set; }

        public bool IsInsertion { get; }

        public List<Tooth> SourceTeeth { get; } = new List<Tooth>();

        public List<ToothPart> SourceParts { get; } = new List<ToothPart>();

        /// <summary>The tooth's insertion axis, else the part's own axis.</summary>
        public static AxisInfo CreateInsertionAxis(Tooth tooth, ToothPart part)
        {
            Vec3 axis = tooth.AxisInsertion;
            if ((axis.isNaN_Or_Infinity || axis.isZeroVector) && part != null)
                axis = part.AxisOcclusal;
            return new AxisInfo(axis, true, tooth, part);
        }

        public static AxisInfo CreateOcclusalAxis(Tooth tooth, ToothPart part)
        {
            return new AxisInfo(tooth.AxisOcclusal, false, tooth, part);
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
            var info = new AxisInfo(Vec3.NaN, isInsertion, null, null);
            Vec3 sum = Vec3.Zero;
            foreach (ToothPart part in parts)
            {
                info.SourceParts.Add(part);
                foreach (Tooth t in part.Teeth)
                {
                    if (info.SourceTeeth.Contains(t))
                        continue;
                    info.SourceTeeth.Add(t);
                    Vec3 axis = axisOf(t);
                    if (!axis.isNaN_Or_Infinity)
                        sum += axis;
                }
            }
            info.Axis = sum.isZeroVector ? Vec3.NaN : sum.GetNormalized();
            return info;
        }
    }
}
