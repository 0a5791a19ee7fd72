/*
 * Derives the PostBottom part from a PostPreparation part, reusing the crown bottom logic and its
 * control. It adds its own parameter list, uniform additional spacing, no min-thickness output,
 * and the tooth's endo crown post axis as the insertion axis. A tooth qualifies only with a crown
 * or coping reconstruction, an EndoCrownPost implant type and a finite post axis.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
  public class PostBottomProcessor : CrownBottomProcessor
  {
    public PostBottomProcessor()
    {
      ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
      this.m_DongleModuleID = 32;
    }

    public override bool MayGenerateMinThickness => false;

    public override bool UseUniformAdditionalSpacing => true;

    /// <summary>
    /// The list combines cement gap and preparation-line spacing, then smoothing and block-out,
    /// then drill compensation, then the post-specific values. Those values are the reference
    /// object, the additional gap and its maximum, the female volume depth, the floor cutbacks used
    /// without a post marker, the wall height, the base thickness around Z, and the uniform
    /// adaption settings.
    /// </summary>
    public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
    {
      DentalData.ConstructionParamCollection modifiedConstructionParameters = new DentalData.ConstructionParamCollection();
      modifiedConstructionParameters.AddRange((IEnumerable<DentalData.ConstructionParam>) new DentalData.ConstructionParamCollection(ConstructionParam.CementGapParameter, ConstructionParam.AdditionalCementGapParameter, ConstructionParam.DistanceToPreparationLineParameter));
      modifiedConstructionParameters.AddRange((IEnumerable<DentalData.ConstructionParam>) new DentalData.ConstructionParamCollection(ConstructionParam.SmoothingParameter, ConstructionParam.BlockOutParameter));
      modifiedConstructionParameters.AddRange((IEnumerable<DentalData.ConstructionParam>) new DentalData.ConstructionParamCollection(ConstructionParam.DrillCompensationParameter));
      modifiedConstructionParameters.Add(ConstructionParam.PostBottomReferenceObjectParameter);
      modifiedConstructionParameters.Add(ConstructionParam.AdditionalGapDistance);
      modifiedConstructionParameters.Add(ConstructionParam.AdditionalGapDistanceMaxValue);
      modifiedConstructionParameters.Add(ConstructionParam.InitialFemaleVolumeRelativeDepth);
      modifiedConstructionParameters.Add(ConstructionParam.InnerFloorAdditionalCutbackDistanceWithoutPostMarker);
      modifiedConstructionParameters.Add(ConstructionParam.InnerInnerFloorAdditionalCutbackDistanceWithoutPostMarker);
      modifiedConstructionParameters.Add(ConstructionParam.InnerWallHeightParameter);
      modifiedConstructionParameters.Add(ConstructionParam.MinThicknessOfBaseAroundZAxis);
      modifiedConstructionParameters.Add(ConstructionParam.UseXYRotationForUniformAdditionalAdaption);
      modifiedConstructionParameters.Add(ConstructionParam.AdditionalSpacingWeaknessFactorForUniformAdaption);
      modifiedConstructionParameters.Add(ConstructionParam.AdditionalSpacingGrowthMatrixForUniformAdaption);
      return modifiedConstructionParameters;
    }

    public override ToothPartTypeCollection GetInputParts() => new ToothPartTypeCollection(ToothPartType.PostPreparation);

    public override ToothPartTypeCollection GetModifiedParts() => new ToothPartTypeCollection(ToothPartType.PostBottom);

    /// <summary>
    /// Nothing else is reported as changed by this step.
    /// </summary>
    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
      return new ToothPartTypeCollection();
    }

    public override ToothPartTypeCollection GetRequiredParts() => (ToothPartTypeCollection) ToothPartType.PostPreparation;

    public override ReconstructionTypeCollection GetRequiredReconstructionType()
    {
      return new ReconstructionTypeCollection(ReconstructionType.Crown, ReconstructionType.Coping);
    }

    public override ImplantTypeCollection GetRequiredImplantTypes()
    {
      return new ImplantTypeCollection(ImplantType.EndoCrownPost);
    }

    /// <summary>
    /// With endo crown design disabled, every part type is forbidden, so the step cannot run.
    /// Otherwise only PostCrown is forbidden.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      return !DentalData.Config.ApplicationSettings.PermitEndoCrownDesign ? ToothPartTypeCollection.All : new ToothPartTypeCollection(ToothPartType.PostCrown);
    }

    public override bool? IsApplicableTooth(
      Tooth t,
      List<Tooth> tryTeeth,
      ref int toothPriority)
    {
      // Rejects a tooth whose post axis is NaN or infinite. Any other tooth gets null, which gives
      // no definite answer. The tooth must not be null here, because its axis is read directly.
      return t.AxisEndoCrownPost.isNaN_Or_Infinity ? new bool?(false) : new bool?();
    }

    /// <summary>
    /// The insertion axis is always the stored endo crown post axis; a null tooth yields NaN.
    /// </summary>
    public override Vec3 AxisInsertionForTooth(Tooth t) => t == null ? Vec3.NaN : t.AxisEndoCrownPost;

    /// <summary>Mirrors AxisInsertionForTooth: the axis goes back into the post axis, the crown's insertion axis stays.</summary>
    public override void SetAxisInsertion(Tooth t, Vec3 axis) => t.AxisEndoCrownPost = axis;

    /// <summary>
    /// A new list is built on every read. Only the conical post container's outer surface is
    /// excluded from block-out.
    /// </summary>
    protected override List<SurfaceType> DonotBlockOutTheseSurfaceTypes
    {
      get => new List<SurfaceType>(new SurfaceType[1]
      {
        SurfaceType.ConicalPostContainerOuterSurface
      });
    }
  }
}
