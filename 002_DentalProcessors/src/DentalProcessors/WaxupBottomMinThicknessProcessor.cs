/*
 * Applies the minimum-thickness step to waxup parts. It reads the anatomic-first waxup types plus
 * WaxupBottomSupport, modifies the waxups, AntagonistCollisionArea and, when the setting allows,
 * BarProfile. A tooth qualifies only if the inherited GetWaxupBottomOrPreparationPart finds a part
 * on it.
 */
using System;
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
  public class WaxupBottomMinThicknessProcessor : MinThicknessProcessor
  {
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.OffsetSubstructureTop).Join(ToothPartTypeCollection.MergedBridgesOrWaxups).Join(
        new ToothPartTypeCollection(ToothPartType.OffsetSubstructure, ToothPartType.ThimbleCrown, ToothPartType.Thimble)
        );
      GC.KeepAlive(this);
      return ret;
    }
    public override ToothPartTypeCollection GetModifiedParts()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartTypeCollection.WaxupsAnatomicFirst);
      ret.Add(ToothPartType.AntagonistCollisionArea);
      if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
        ret.Add(ToothPartType.BarProfile);
      GC.KeepAlive(this);
      return ret;
    }
    public override ToothPartTypeCollection GetInputParts()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartTypeCollection.WaxupsAnatomicFirst.Join(ToothPartType.WaxupBottomSupport));
      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetRequiredParts()
    {
      return new ToothPartTypeCollection();
    }

    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
      // A null tooth, or one with no WaxupBottom, no VirtualPreparation and no qualifying split
      // denture bar, is rejected with false; otherwise the method returns null.
      if (t != null && GetWaxupBottomOrPreparationPart(t) != null)
      {
        GC.KeepAlive(this);
        return null;
      }

      bool? ret = false;
      GC.KeepAlive(this);
      return ret;
    }


  }
}
