/*
 * Points the minimum-thickness step at the parts linked to virtual preparations through two
 * ToothPartTypeCollection mappings. The minimum-thickness parts are modified directly and the
 * adapted tooth models indirectly. Nothing is required, and IsApplicableTooth returns null for
 * every tooth, so only the forbidden-part list restricts where it can be used.
 */
using System;
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors
{
  public class VirtualPreparationMinThicknessProcessor : MinThicknessProcessor
  {

    public override ToothPartTypeCollection GetForbiddenParts()
    {
      // Forbids OffsetSubstructureTop, all merged bridges or waxups, OffsetSubstructure,
      // ThimbleCrown and Thimble.
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.OffsetSubstructureTop).Join(ToothPartTypeCollection.MergedBridgesOrWaxups).Join(
        new ToothPartTypeCollection().Join(ToothPartType.OffsetSubstructure).Join(ToothPartType.ThimbleCrown).Join(ToothPartType.Thimble)
        );
      GC.KeepAlive(this);
      return ret;
    }
    public override ToothPartTypeCollection GetModifiedParts()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetInputParts()
    {
      // Inputs combine both mappings: the adapted tooth models and the minimum-thickness parts.
      ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
      ret.Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetRequiredParts()
    {
      return new ToothPartTypeCollection();
    }

    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
      return null;
    }


  }
}
