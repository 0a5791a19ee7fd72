// Stand-in for the CAD host's DentalData.BoneReductionMask (a bone reduction mask as the case keeps
// it); not the host's code.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    public class BoneReductionMask
    {
        /// <summary>The corners of the mask's outline, in world coordinates.</summary>
        public List<Vec3> Outline { get; set; } = new List<Vec3>();

        /// <summary>The reduction direction the outline was drawn along.</summary>
        public Vec3 Direction { get; set; } = Vec3.AxisZ;

        /// <summary>Where the mask starts and ends along the direction, from the plane of the outline's first corner.</summary>
        public double Bottom { get; set; }

        public double Top { get; set; }
    }
}
