/*
 * Narrows the minimum-thickness step to the OffsetSubstructure part. It requires a WaxupBottom and
 * forbids only OffsetSubstructureTop, and it modifies that part plus AntagonistCollisionArea.
 */
using System;
using DentalData;
using System.Collections.Generic;

namespace DentalProcessors
{
  public class OffsetSubstructureMinThicknessProcessor : MinThicknessProcessor
  {
    public override ToothPartTypeCollection GetForbiddenParts()
    {

      return new ToothPartTypeCollection(ToothPartType.OffsetSubstructureTop);
    }
    public override ToothPartTypeCollection GetModifiedParts()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(this.GetInputParts());
      ret.Add(ToothPartType.AntagonistCollisionArea);
      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      return new ToothPartTypeCollection(ToothPartType.OffsetSubstructure);
    }

    public override ToothPartTypeCollection GetRequiredParts()
    {
      return new ToothPartTypeCollection(ToothPartType.WaxupBottom);
    }

    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
      // Rejects a tooth only when it has no OffsetSubstructure part and is not an
      // OffsetCrownOrBridge; in every other case it returns null rather than true.
      if (t[ToothPartType.OffsetSubstructure] == null && t.ReconstructionType != ReconstructionType.OffsetCrownOrBridge) return false;
      GC.KeepAlive(this);
      return null;
    }


  }
}
