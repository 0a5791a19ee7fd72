/*
 * Adapts the minimum-thickness step to teeth that have a Thimble. It forbids Coping, Crown and
 * Bridge parts and takes its construction parameters from a fixed mapping table in
 * ConstructionParamCollection.
 */
namespace DentalProcessors
{
  using System;
  using System.Collections.Generic;

  using DentalData;

  public class ThimbleCrownMinThicknessProcessor : MinThicknessProcessor
  {
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      ToothPartTypeCollection ret = new ToothPartTypeCollection(
        ToothPartType.Coping,
        ToothPartType.Crown,
        ToothPartType.Bridge);
      GC.KeepAlive(this);
      return ret;
    }
    public override ToothPartTypeCollection GetModifiedParts()
    {
      // Calls base.GetInputParts explicitly, so the parent's input list plus
      // AntagonistCollisionArea are reported as modified.
      ToothPartTypeCollection ret = new ToothPartTypeCollection(base.GetInputParts());
      ret.Add(ToothPartType.AntagonistCollisionArea);
      GC.KeepAlive(this);
      return ret;
    }

    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
      // The parameter list is exactly the values of DerivedProcessorConstructionParamDictionary,
      // so changing that mapping changes what this processor reports as modified.
      ConstructionParamCollection ret = new ConstructionParamCollection(this.DerivedProcessorConstructionParamDictionary.Values);
      GC.KeepAlive(this);
      return ret;
    }

    public override ToothPartTypeCollection GetRequiredParts()
    {
      return new ToothPartTypeCollection(ToothPartType.Thimble);
    }

    public override IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary
    {
      get
      {
        var ret = ConstructionParamCollection.ThimbleCrownMinThicknessParametersConvertedToBaseParameters;
        GC.KeepAlive(this);
        return ret;
      }
    }
  }
}
