/*
 * Contract for a processor that adapts restorations to the antagonist and to neighbouring teeth.
 * It covers desired distances per tooth part, which can be overridden, along with jaw and disk
 * settings and flags saying whether adjusting can run. It also holds the operations that cut,
 * auto-adjust or adapt parts approximally.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalProcessors.Models.Interface;
using System.Collections.Generic;

namespace DentalProcessors;

public interface IAdjustingOcclusionsProcessor : IIProcessor
{
    /// <summary>
    /// All three override methods take a nullable value, so null is an input distinct from zero.
    /// Each method targets a different kind of part or the dynamic case.
    /// </summary>
    void OverrideDistanceToAntagonistForReducedParts(DentalData.ToothPart p, double? v);

    void OverrideDistanceToAntagonistForAnatomicParts(DentalData.ToothPart p, double? v);

    void OverrideDistanceToAntagonistDynamic(DentalData.ToothPart p, double? v);

    /// <summary>
    /// Through the ref flag, the implementation reports whether the returned distance came from the
    /// dynamic parameter.
    /// </summary>
    float GetDesiredDistanceToAntagonistDynamic(DentalData.ToothPart p, ref bool valueComesFromDynamicParam);

    float GetDesiredDistanceToAntagonistStatic(DentalData.ToothPart p);

    /// <summary>
    /// The bool chooses between the dynamic and static desired distance, like the two separate
    /// methods above.
    /// </summary>
    float GetDesiredDistanceToAntagonist(DentalData.ToothPart p, bool dynamic);

    float GetDesiredDistanceToNeighbor(DentalData.ToothPart p);

    bool isAdaptRestorationsOnUpper(bool forDynamicOcclusions);

    void setAdaptRestorationsOnUpper(bool value, bool forDynamicOcclusions);

    bool isThereAreRestorationsOnBothJaws();

    void SetAdaptDisks(List<DiskCutterEditInterface> disks, bool upperJaw);

    bool adjustingToOcclusionsIsExecutable { get; }

    bool adjustingToNeighborsIsExecutable { get; }

    /// <summary>
    /// Takes a list of candidate teeth and returns a list of teeth for them.
    /// </summary>
    List<Tooth> AdjustingToNeighborsIsExecutableForTeeth(List<Tooth> tryTeeth);

    int ExcludedFeatureLabels { get; set; }

    void OverrideDistanceToNeighbor(DentalData.ToothPart p, double? v);

    bool CanCutOnEmergence(Tooth t);

    void setPullApproximalDepthForCut(double value);

    void CutOcclusions(bool dynamic);

    void AutoAdjustOcclusions(bool dynamic);

    bool DoMillingCompensationForByteSplintInTransientArea { get; set; }

    /// <summary>
    /// The three flags select shape preservation, pulling to the neighbour and blocking out
    /// neighbours. The result is a list of tooth parts.
    /// </summary>
    List<DentalData.ToothPart> AdaptApproximal(bool shapePreserving, bool pullToNeighbor, bool blockoutNeighbors);

    bool AdaptApproximalIfReducedShapeIsAdaptedAndNeighborAlsoHasAReducedShapeThenOnlyAdaptToReducedNeighbor_IsRelevant();

    bool IsPossibleApproximalAdaptablePartType(DentalData.ToothPart tp, bool? ShapePreservingMode);

    void MarkPreparationMarginOnUnsegmentedParts(List<FeatureLabelBackup> out_FeatureLabelBackup);

    /// <summary>
    /// Being nullable, this property has an unset state apart from true and false.
    /// </summary>
    bool? AdaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors { get; set; }

    bool AdaptToDisks { get; }
}
