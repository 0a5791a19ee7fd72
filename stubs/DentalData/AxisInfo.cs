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

        public Vec3 Axis { get; }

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
    }
}
