namespace JawModeling;

using System.Collections.Generic;

public partial class ControlPinnedBow
{
    /// <summary>A new bow in the first tooth's viewer, fitted to the teeth (as UpdateControlPinnedBowFor); null without teeth.</summary>
    public static ControlPinnedBow GenerateControlPinnedBowFor(List<FeatureToothPart> ftps, bool visible, bool storeCenters)
    {
        if (ftps == null || ftps.Count == 0)
            return null;
        var bow = new ControlPinnedBow(ftps[0].BaseToothPart.Viewer);
        bow.UpdateControlPinnedBowFor(ftps, visible, storeCenters);
        return bow;
    }
}
