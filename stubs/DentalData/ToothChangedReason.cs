// Stand-in for the CAD host's DentalData.ToothChangedReason (what changed on a tooth, as flags); not the host's code.
using System;

namespace DentalData
{
    [Flags]
    public enum ToothChangedReason
    {
        None = 0,
        Geometry = 1,
        NewModelPart = 2,
        PartType = 4,
    }
}
