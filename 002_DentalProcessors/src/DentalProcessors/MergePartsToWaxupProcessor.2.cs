/*
 * Decides which teeth the waxup-merge step may run on, sets a priority for that choice, and picks
 * the mesh part each tooth contributes to the merge. GetApplicableTeeth starts from the base class
 * result and returns an empty list when the DentalProcessorDLL flag is off. Outside a
 * thimble-crown pass it screens out bridges of prereduced pontics, then runs every remaining tooth
 * through the seven-flag IsApplicableTooth. The flags gathered across all teeth can force the
 * shared priority to zero, and in wizard mode the result can be narrowed to one jaw by calling
 * itself once per jaw. The static IsPonticThatMustBemergedUsingVirtualWaxupScan feeds the
 * per-tooth check, and Dispose removes and disposes the parts held in _temporaryPreparedParts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib;
using DentalServices;

namespace DentalProcessors
{
  public class MergePartsToWaxupProcessor : MergePartsProcessor
  {
    /// <summary>
    /// Only the values are used here: CleanupTemporaryPreparedParts removes and disposes each one
    /// while holding a lock on this dictionary.
    /// </summary>
    protected readonly Dictionary<ToothPart, ToothPart> _temporaryPreparedParts = new Dictionary<ToothPart, ToothPart>();

    public MergePartsToWaxupProcessor() : base() 
    {
      ControlTypeName = "DentalProcessorControls.MergePartsToWaxupProcessorControl";
      m_DongleModuleID = 10;
      JawMovementAllowed = false;
    }

    /// <summary>
    /// The ref priority is the shared result: several branches below reset it to 0 while keeping
    /// the list. A null or empty base result is returned unchanged, before the DentalProcessorDLL
    /// flag is checked.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
      if (applicableTeeth == null || applicableTeeth.Count == 0)
        return applicableTeeth;
      if (!DentalProcessorDLL.HasMergePartsToWaxupDongle)
        return new List<Tooth>();

      // The bridge screen runs only when no thimble-crown merge pass is active, meaning
      // InThimbleCrownMergePassOfTeeth is null.
      if (applicableTeeth.Count > 0 && InThimbleCrownMergePassOfTeeth == null)
      {
        List<Tooth> ponticTeeth = new List<Tooth>();
        foreach (Tooth t in applicableTeeth)
        {
          // A tooth with both a left pontic body and a chairside library model skips the
          // design-mode and prereduced tests below and goes straight to the gingiva test.
          bool chairsideLibraryModelOrMockupToothModelMergedToWaxup = ((t[ToothPartType.PONTIC_LEFT_BODY] != null && t[ToothPartType.CHAIRSIDE_LIBRARY_MODEL] != null));
          // A stored 0 means unset and falls back to the settings default. A tooth is then skipped
          // if the mode is 0 or less, if it has neither a full thimble crown nor a normal pontic
          // body, or if that part is not prereduced or the mode is 1 or less. For example, a
          // prereduced crown with mode 1 is skipped.
          int designMode = t.GetConstructionParamAsInteger(ConstructionParam.THIMBLECROWN_DESIGN_MODE, 0);
          if (designMode == 0)
            designMode = Config.ApplicationSettings.ThimbleCrownDesignModeDefault;
          if (!chairsideLibraryModelOrMockupToothModelMergedToWaxup)
          {
            if (designMode <= 0)
              continue;
            ToothPart tp = t[ToothPartType.FULL_THIMBLECROWN];
            if (tp == null)
            {
              tp = t[ToothPartType.PONTIC_NORMAL_BODY];
              if (tp == null)
                continue;
            }
            if (!LoadToothmodelProcessor.IsPrereducedThimbleCrown(tp).GetValueOrDefault() || designMode <= 1)
              continue;
          }
          // A candidate needs a prereduced-gingiva part and no merged waxup-with-gingiva-rib part.
          if (t[ToothPartType.WAXUP_AND_VGINGIVA_RIB_MERGED] == null && t[ToothPartType.THIMBLECROWN_PRERED_GINGIVA] != null)
            ponticTeeth.Add(t);
        }
        if (ponticTeeth.Count > 0)
        {
          // backupAll is a copy, so applicableTeeth keeps every tooth while the teeth of each
          // bridge found among the candidates are taken out of the copy.
          List<Tooth> backupAll = new List<Tooth>(applicableTeeth);
          ToothPartTypeCollection onlyBridgeCrowns = new ToothPartTypeCollection(
            ToothPartType.BRIDGE_MERGED, ToothPartType.THIMBLECROWN_PRERED_GINGIVA);
          List<ToothList> bridges = ToothSorter.FindBridges(ponticTeeth, true, true, onlyBridgeCrowns);
          if (bridges != null && bridges.Count > 0)
          { // remove bridges from applicable list.
            foreach (ToothList l in bridges)
            {
              foreach (Tooth cand in l)
                backupAll.Remove(cand);
            }
          }
          List<Tooth> _applicableTeeth = backupAll;
          // The base class is asked again, with priority reset to 0, only when the screen removed
          // some teeth but not all of them. If nothing was removed, the copy is used as it stands.
          if (backupAll.Count > 0 && backupAll.Count < applicableTeeth.Count)
          {
            priority = 0;
            _applicableTeeth = base.GetApplicableTeeth(backupAll, ref priority);
          }

          // The reduced list replaces the result only under the forbid setting or during wizard
          // calculation. Otherwise the full list is kept, and the priority drops to 0 only when
          // every tooth belonged to a bridge. For example, three teeth in one bridge, with the
          // setting off and no wizard, stay applicable with priority 0.
          if (Config.ApplicationSettings.ThimbleCrownForbidGenerateVirtualWaxup
              || CalculateApplicableTeethForWizard == true)
            applicableTeeth = _applicableTeeth;
          else if (backupAll.Count == 0)
            priority = 0;
        }
      }

      if (applicableTeeth == null || applicableTeeth.Count == 0)
        return applicableTeeth;

      // The loop runs backwards so that RemoveAt does not shift teeth not yet visited. The four
      // flags add up over all teeth, while adjustedPriority is a per-tooth copy that is thrown
      // away. Only an explicit false removes a tooth, because null counts as kept.
      int i = applicableTeeth.Count - 1;
      bool anyToothHasHighPriority = false;
      bool bottomMissingCase = false;
      bool hasAnyWaxupOrWaxupRecoType = false;
      bool hasReconstructionTypePonticCrownMismatch = false;
      for (; i >= 0; --i)
      {
        Tooth currentTooth = applicableTeeth[i];
        int adjustedPriority = priority;
        bool? isApplicableTooth = IsApplicableTooth(currentTooth, tryTeeth, ref adjustedPriority, ref anyToothHasHighPriority, ref bottomMissingCase, ref hasAnyWaxupOrWaxupRecoType, ref hasReconstructionTypePonticCrownMismatch);
        if (!isApplicableTooth.GetValueOrDefault(true))
          applicableTeeth.RemoveAt(i);
      }
      // If no tooth had a waxup or a waxup-like reconstruction type and the disabling setting is
      // on, the priority is zeroed. A pontic/crown mismatch avoids this only when the exception
      // setting is also on.
      if (!hasAnyWaxupOrWaxupRecoType && Config.ApplicationSettings.VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypes && (!hasReconstructionTypePonticCrownMismatch || !Config.ApplicationSettings.VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypesExceptForReconstructionTypePonticCrownMismatch))
        priority = 0;
      // The priority also becomes 0 when no tooth raised high priority, or when any tooth hit a
      // missing-bottom case.
      if (!anyToothHasHighPriority || bottomMissingCase)
        priority = 0;
      // In wizard mode the teeth are split by jaw; IsLower being false or null puts a tooth in
      // upper.
      if (CalculateApplicableTeethForWizard == true && applicableTeeth.Count > 0 && priority > 0)
      {
        List<Tooth> lower = new List<Tooth>();
        List<Tooth> upper = new List<Tooth>();
        bool cachedToothsAreInlcuded = false;
        foreach (Tooth t in applicableTeeth)
        {
          if (IsToothInApplicableToothCache(t))
            cachedToothsAreInlcuded = true;
          if (t.IsLower == true)
            lower.Add(t);
          else
            upper.Add(t);
        }
        // The split is tried only with both jaws present and no tooth in the applicable-tooth
        // cache. Each recursive call gets teeth from one jaw only, so it cannot split again.
        if (lower.Count > 0 && upper.Count > 0 && !cachedToothsAreInlcuded)
        {
          bool? upperIsPreferred = null;
          int priorityForUpper = 0, priorityForLower = 0;
          List<Tooth> lowerApplicableTeeth = GetApplicableTeeth(lower, ref priorityForLower);
          List<Tooth> upperApplicableTeeth = GetApplicableTeeth(upper, ref priorityForUpper);
          // The empty-list choices below survive only when both jaw priorities are positive and
          // unequal, because every other pair of priorities overwrites them. Examples: upper 5 and
          // lower 0 picks upper; equal priorities give null and both jaws stay; upper 5 and lower
          // 3 with an empty lower result picks upper.
          if (lowerApplicableTeeth == null || lowerApplicableTeeth.Count == 0)
            upperIsPreferred = true;
          if (upperApplicableTeeth == null || upperApplicableTeeth.Count == 0)
            upperIsPreferred = false;
          if (priorityForLower != priorityForUpper)
          {
            if ((priorityForUpper > 0 && priorityForLower <= 0))
              upperIsPreferred = true;
            else if ((priorityForUpper <= 0 && priorityForLower > 0))
              upperIsPreferred = false;
            else if (priorityForUpper <= 0 && priorityForLower <= 0)
              upperIsPreferred = null;
          }
          else
            upperIsPreferred = null;
          // When one jaw wins, its list replaces the result and its own priority becomes the
          // returned priority.
          if (upperIsPreferred != null)
          {
            if (upperIsPreferred == true)
            {
              applicableTeeth = upper;
              priority = priorityForUpper;
            }
            else
            {
              applicableTeeth = lower;
              priority = priorityForLower;
            }
          }
        }
      }
      return applicableTeeth;
    }

    /// <summary>
    /// Returns false to remove the tooth and null to keep it; it never returns true. toothPriority
    /// is not used here. The flags are only ever set to true, except when the snapshot is restored
    /// on the neighbour-link early exit, so one call can raise flags for the whole tooth list.
    /// </summary>
    protected virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority, ref bool anyToothHasHighPriority, ref bool bottomMissingCase, ref bool hasAnyWaxupOrWaxupRecoType, ref bool hasReconstructionTypePonticCrownMismatch)
    {
      bool excludeBlock = false;
      if (t != null)
      {
        // A null tooth, or one whose reconstruction type is in TeethWithoutReconstruction, falls
        // through to the final false.
        ReconstructionTypeCollection withoutReco = ReconstructionTypeCollection.TeethWithoutReconstruction;
        if (!withoutReco.Contains(t.ReconstructionType))
        {
          // This snapshot lets the neighbour-link early exit undo any high priority raised by this
          // tooth.
          bool anyToothHadHighPriority = anyToothHasHighPriority;
          bool onlyMockupTooth = (Config.ApplicationSettings.VirtualWaxupBottomAllowOnlyForMockupToothInChairsideMode == true && Config.ApplicationSettings.ChairsideMode == true && t.ReconstructionType == ReconstructionType.MOCKUP_CERAMIC);
          bool mockupMissing = (t.ReconstructionType == ReconstructionType.MOCKUP_CERAMIC) && !DentalProcessorDLL.MockupToothAllowed;
          // If the virtual gingiva design is disabled (and the chairside mockup exception does not
          // apply), or a mockup tooth is not allowed, the checks are skipped and the tooth is kept
          // as null without touching any flag.
          if ((!Config.ApplicationSettings.VirtualGingivaDesignModeDisabled) || (onlyMockupTooth))
          {
            if ((!mockupMissing))
            {
              ToothPart existingWaxup = t[ToothPartType.WAXUP];
              if (existingWaxup != null)
              {
                hasAnyWaxupOrWaxupRecoType = true;
              }
              // The lookup covers the input parts minus merged bridges or waxups and the two
              // connector library-model gingiva parts, plus GINGIVA. A tooth with none of them is
              // removed.
              ToothPartTypeCollection gingivaParts1 = GetInputParts().Minus(ToothPartTypeCollection.MergedBridgesOrWaxups);
              ToothPartTypeCollection gingivaParts = gingivaParts1.Minus(new ToothPartTypeCollection(ToothPartType.VIRTUAL_GINGIVA_CONNECTOR_LIB_MODEL_GINGIVA_PART, ToothPartType.VIRTUAL_GINGIVA_CONNECTOR_LIB_MODEL_GINGIVA_PART_PREPARED));
              ToothPart part1 = t.GetPartByType(gingivaParts.Join(ToothPartType.GINGIVA));
              if (part1 == null)
                return false;
              // A mismatch means a full-body pontic or full thimble crown, one of the five listed
              // reconstruction types, an abutment or crown, and neither a waxup nor a waxup
              // connection.
              if (part1.PartType == ToothPartType.PONTIC_FULL_BODY || part1.PartType == ToothPartType.FULL_THIMBLECROWN)
              {
                if (t.ReconstructionType == ReconstructionType.WaxupPonticAndCrown || t.ReconstructionType == ReconstructionType.HybridPonticAndCrown || t.ReconstructionType == ReconstructionType.WaxupCrownGingivaDesign || t.ReconstructionType == ReconstructionType.OverlayCrown || t.ReconstructionType == ReconstructionType.OverlayPonticAndCrown)
                {
                  if (t[ToothPartType.ABUTMENT] != null || t[ToothPartType.CROWN] != null)
                  {
                    if (existingWaxup == null && t[ToothPartType.WAXUP_CONNECTION] == null)
                      hasReconstructionTypePonticCrownMismatch = true;
                  }
                }
              }

              bool extraPonticOrMockup = false;
              // A pontic that needs the virtual waxup scan raises three flags. Waxup connections,
              // stubs, and insert, local or mockup types only mark the tooth as waxup-like.
              if (IsPonticThatMustBemergedUsingVirtualWaxupScan(t))
              {
                hasAnyWaxupOrWaxupRecoType = true;
                anyToothHasHighPriority = true;
                extraPonticOrMockup = true;
              }
              else if (t[ToothPartType.WAXUP_CONNECTION] != null || t[ToothPartType.WAXUP_PART_STUB] != null || t.ReconstructionType == ReconstructionType.PonticTypeInsertNoGap || t.ReconstructionType == ReconstructionType.PonticTypeInsert || t.ReconstructionType == ReconstructionType.PonticTypeLocal || t.ReconstructionType == ReconstructionType.MOCKUP_CERAMIC)
              {
                hasAnyWaxupOrWaxupRecoType = true;
              }

              // A waxup that this processor did not produce excludes the tooth. A waxup made by
              // this processor skips the design-mode checks and goes straight to the implant
              // bottom checks.
              if (existingWaxup != null)
              {
                if (!existingWaxup.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
                  excludeBlock = true;
              }
              else
              {
                bool hasThimbleCrownShape = ((t[ToothPartType.THIMBLECROWN_PRERED_GINGIVA] != null) || (t[ToothPartType.PRETOOLED_PONTIC_TYPE_INSERT] != null));
                // A design mode of _NOT_APPLICABLE excludes the tooth outright.
                VirtualGingivaDesignMode mode = VirtualGingivaDesignHelper.GetDesignMode(t);
                if (mode == VirtualGingivaDesignMode._NOT_APPLICABLE)
                  excludeBlock = true;
                else
                {
                  // A bridge-library pontic has a full pontic body and either a non-pontic type
                  // (other than VirtualTemporaryBridge) with a crown or a screw-retained abutment,
                  // or a non-screw-retained abutment connector on a type other than TiLibCrown. A
                  // connector that spans a single tooth also raises high priority.
                  bool bridgeLibPonticCase = false;
                  ToothPart p = t[ToothPartType.PONTIC_FULL_BODY];
                  if (p != null)
                  {
                    if (!DentalData.ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.VirtualTemporaryBridge &&
                      (t[ToothPartType.CROWN]!=null || (t.ImplantTypeIsScrewRetained && t[ToothPartType.ABUTMENT]!=null)))
                        bridgeLibPonticCase = true;
                    else if (t[ToothPartType.ABUTMENT_CONNECTOR_NOT_SCREW_RETAINED] != null && t.ReconstructionType!=ReconstructionType.TiLibCrown)
                    {
                      bridgeLibPonticCase = true;
                      if (t[ToothPartType.ABUTMENT_CONNECTOR_NOT_SCREW_RETAINED].Teeth.Count == 1)
                        anyToothHasHighPriority = true;
                    }
                  }

                  // This is true when the tooth links to a neighbour through a connector
                  // library-model gingiva part, is not a temporary crown placeholder, and has no
                  // crown.
                  bool neighborLinkStopsBottomblock = (((t.ConnectToMesialNeighbor || t.ConnectToDistalNeighbor) && t[ToothPartType.VIRTUAL_GINGIVA_CONNECTOR_LIB_MODEL_GINGIVA_PART] != null) &&
                    t.ReconstructionType != ReconstructionType.TemporaryCrownPlaceholder && t[ToothPartType.CROWN] == null);

                  // This is true when the tooth has none of the connecting parts, no pretooled
                  // insert and no prereduced gingiva.
                  bool noVirtualGingivaType = (t.GetPartByType(
                  DentalData.ToothPartTypeCollection.ConnectingParts.Join(
                    new ToothPartTypeCollection(ToothPartType.PRETOOLED_PONTIC_TYPE_INSERT, ToothPartType.THIMBLECROWN_PRERED_GINGIVA)
                    ))==null);

                  // This early exit keeps the tooth as null, but it restores the high-priority
                  // flag and sets bottomMissingCase, which later zeroes the shared priority. It
                  // also skips the implant bottom checks below.
                  if (noVirtualGingivaType && (bridgeLibPonticCase || extraPonticOrMockup) && neighborLinkStopsBottomblock)
                  {
                    anyToothHasHighPriority = anyToothHadHighPriority;
                    bottomMissingCase = true;
                    return null;
                  }

                  if (noVirtualGingivaType && !bridgeLibPonticCase)
                  {
                    // A lone local pontic with the single-separated setting on, no neighbour links
                    // and mode 1 or less is promoted. Every other tooth on this path is excluded.
                    if (t.ReconstructionType == ReconstructionType.PonticTypeLocal && Config.ApplicationSettings.VirtualWaxupPonticAllowSingleSeparatedPonticCase && (t.ConnectToMesialNeighbor == false && t.ConnectToDistalNeighbor == false && (int)mode <= 1 ))
                      anyToothHasHighPriority = true;
                    else
                      excludeBlock = true;
                  }
                  else if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
                  {
                    // Waxup reconstruction types are promoted here whether or not a thimble-crown
                    // shape exists.
                    anyToothHasHighPriority = true;
                  }
                  else if ((p == null || !p.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor))) &&
                    !hasReconstructionTypePonticCrownMismatch)
                  {
                    // Only a bridge-library pontic reaches this branch without a gingiva type, and
                    // it is excluded unless it has a thimble-crown shape. With a gingiva type, the
                    // tooth is excluded only when it has no shape and the mode is 0 or less.
                    if (noVirtualGingivaType == true)
                    {
                      if (!hasThimbleCrownShape)
                        excludeBlock = true;
                    }
                    else if (!hasThimbleCrownShape && (int)mode <= 0)
                      excludeBlock = true;
                  }

                  // A tooth that was not excluded is promoted when its mode is above 1 or it has a
                  // thimble-crown shape.
                  if (!excludeBlock && ((int)mode > 1 || hasThimbleCrownShape))
                    anyToothHasHighPriority = true;
                }
              }

              // These bottom checks run before the excludeBlock return, so an excluded tooth can
              // still set bottomMissingCase. The cases are a screw-retained implant without an
              // abutment, an abutment implant without a crown, and a monolithic framework on a
              // non-pontic, non-mockup type with neither a crown nor a custom abutment.
              if (t.ImplantType != ImplantType.MonolithicFrameworkOnly)
              {
                if (t.ImplantTypeIsScrewRetained == true)
                {
                  if (t[ToothPartType.ABUTMENT] == null)
                  {
                    bottomMissingCase = true;
                    return false;
                  }
                }
                else if (t.ImplantTypeHasAbutment == true && t[ToothPartType.CROWN] == null)
                {
                  bottomMissingCase = true;
                  return false;
                }
              }
              else if (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.PonticTypeLocal && t.ReconstructionType != ReconstructionType.MOCKUP_CERAMIC && t[ToothPartType.CROWN] == null && t[ToothPartType.ABUTTED_CUSTOMABUTMENT] == null)
              {
                bottomMissingCase = true;
                return false;
              }
              if (excludeBlock)
                return false;
            }
          }
          // Null means the tooth stays in the list.
          return null;
        }
      }
      return false;
    }

    /// <summary>
    /// Single-tooth entry point with fresh flags. GetApplicableTeeth calls the seven-flag overload
    /// directly instead. For a kept tooth without high priority, a negative priority is lifted to 0
    /// (for example -2 becomes 0, while 3 stays 3). With high priority and a missing bottom, a
    /// positive priority drops to 0.
    /// </summary>
    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
      bool anyToothHasHighPriority = false;
      bool bottomMissingCase = false;
      bool hasAnyWaxupOrWaxupRecoType = false;
      bool hasReconstructionTypePonticCrownMismatch = false;
      bool? res = IsApplicableTooth(t, tryTeeth, ref toothPriority, ref anyToothHasHighPriority, ref bottomMissingCase, ref hasAnyWaxupOrWaxupRecoType, ref hasReconstructionTypePonticCrownMismatch);
      if (res.GetValueOrDefault(true) == true)
      {
        if (anyToothHasHighPriority == false)
        {
          if (toothPriority < 0)
            toothPriority = 0;
        }
        else if (bottomMissingCase == true && toothPriority > 0)
          toothPriority = 0;
      }
      return res;
    }

    public override ToothPartTypeCollection GetModifiedParts()
    {
      return new ToothPartTypeCollection(ToothPartType.WAXUP, ToothPartType.WAXUP_CONNECTION, ToothPartType.WAXUP_PART_STUB);
    }

    /// <summary>
    /// WAXUP_PART_STUB appears both here and among the directly modified parts.
    /// </summary>
    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
      return new ToothPartTypeCollection(ToothPartType.WAXUP_PART_STUB, ToothPartType.DENTIN, ToothPartType.THIN_SHELL_MERGED);
    }

    /// <summary>
    /// A local copy of the property is read once. During an active thimble-crown pass, meaning a
    /// non-empty dictionary, nothing is forbidden.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      Dictionary<Tooth, bool?> InThimbleCrownMergePassOfTeeth = this.InThimbleCrownMergePassOfTeeth;
      if (InThimbleCrownMergePassOfTeeth!=null && InThimbleCrownMergePassOfTeeth.Count>0)
        return new ToothPartTypeCollection();
      return ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.BRIDGE_SEPARATOR).Join(new ToothPartTypeCollection(
          ToothPartType.PONTIC_INSERT, 
          ToothPartType.PONTIC_TYPE_INSERT_SADDLE, 
          ToothPartType.PONTIC_TYPE_INSERT_STAFFEL));
    }

    /// <summary>
    /// This method returns the preferred type of inputpart - normal InputPart or thimble crown.
    /// </summary>
    /// <param name="t"></param>
    /// <param name="out_parteedsToBeClosed"></param>
    /// <returns></returns>
    public virtual ToothPart GetInputPartToMerge(Tooth t, out bool out_parteedsToBeClosed)
    {
      out_parteedsToBeClosed = false;
      // Fallback order: full thimble crown, full pontic body, then (if the pass marks this tooth
      // true) a thimble-crown shape that overrides both, then the other pontic bodies and the
      // crown hull, with the scan coping last.
      ToothPart p = t[ToothPartType.FULL_THIMBLECROWN];
      if (p == null)
        p = t[ToothPartType.PONTIC_FULL_BODY];
      bool isThimbleCrown = false;
      bool? useThimbleCrownShape;
      // A tooth missing from the dictionary, or a null dictionary, gives null, which leaves the
      // thimble-crown shape unused.
      if (InThimbleCrownMergePassOfTeeth != null && InThimbleCrownMergePassOfTeeth.ContainsKey(t))
        useThimbleCrownShape = InThimbleCrownMergePassOfTeeth[t];
      else
        useThimbleCrownShape = null;
      // If the shape lookup returns null, the part picked before is kept and isThimbleCrown stays
      // false.
      if (useThimbleCrownShape.GetValueOrDefault())
      {
        ToothPart thimbleCrownPart = GetThimbleCrownShapeToMerge(t);
        if (thimbleCrownPart != null)
        {
          isThimbleCrown = true;
          p = thimbleCrownPart;
        }
      }
      if (p == null)
        p = t[ToothPartType.PONTIC_NORMAL_BODY];
      if (p == null)
        p = t[ToothPartType.PONTIC_ON_SCREW];
      if (p == null)
        p = t[ToothPartType.PONTIC_BODY];
      if (p == null)
        p = t[ToothPartType.PONTIC_ON_STANDARD_ABUTMENT];
      if (p == null)
        p = t[ToothPartType.FULL_CROWN_HULL];
      if (p == null) // last resort: scan coping
        p = t[ToothPartType.SCAN_COPING];
      // A part without a mesh makes the method return null; it does not fall back to the next part
      // type.
      if (p != null && p.GetMesh() != null)
      {
        p.ApplyTransformationToMesh();
        // Pontic-like parts, the screw pontic library part, bridge separators and chairside models
        // count as already closed. Any other part, such as a crown hull or scan coping, is flagged
        // as needing to be closed.
        if (ToothPartTypeCollection.Pontics.Contains(p.PartType) || p.PartType == ToothPartType.PONTIC_ON_SCREW_LIB || p.PartType == ToothPartType.BRIDGE_SEPARATOR || p.PartType == ToothPartType.CHAIRSIDE_LIBRARY_MODEL)
          out_parteedsToBeClosed = false;
        else
          out_parteedsToBeClosed = true;
        // A thimble-crown shape already processed by ConvertLibraryModelToPonticProcessor is not
        // closed again.
        if (out_parteedsToBeClosed == true && isThimbleCrown && p.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
          out_parteedsToBeClosed = false;
        return p;
      }
      return null;
    }

    public static bool IsPonticThatMustBemergedUsingVirtualWaxupScan(Tooth t)
    {
      // A waxup or waxup connection with triangles that this processor did not make returns false.
      // An empty mesh, or one this processor made, lets the checks go on.
      if (t == null)
        return false;
      ToothPart waxup = t[ToothPartType.WAXUP];
      if (waxup == null)
        waxup = t[ToothPartType.WAXUP_CONNECTION];
      if (waxup != null && waxup.TriangleCount > 0 && !waxup.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
        return false;

      // The body part is taken in this order: chairside model, full thimble crown, normal body,
      // full body, plain body. A tooth with none of them returns false.
      ToothPart p = t[ToothPartType.CHAIRSIDE_LIBRARY_MODEL];
      if (p == null)
        p = t[ToothPartType.FULL_THIMBLECROWN];
      if (p == null)
        p = t[ToothPartType.PONTIC_NORMAL_BODY];
      if (p == null)
        p = t[ToothPartType.PONTIC_FULL_BODY];
      if (p == null)
        p = t[ToothPartType.PONTIC_BODY];
      if (p == null)
        return false;

      // First rule: an abutment or crown, on a non-pontic type or with a screw-retained or
      // abutment implant type, and not a VirtualTemporaryBridge. It returns true for a full body
      // or thimble crown, or for a plain or normal body whose mesh has a closed bottom.
      if ((t[ToothPartType.ABUTMENT] != null || t[ToothPartType.CROWN] != null) &&
        (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) || t.ImplantTypeIsScrewRetained == true || t.ImplantTypeHasAbutment == true) &&
        t.ReconstructionType != ReconstructionType.VirtualTemporaryBridge)
      {
        if (t[ToothPartType.PONTIC_FULL_BODY] != null || t[ToothPartType.FULL_THIMBLECROWN] != null)
          return true;
        if ((p.PartType == ToothPartType.PONTIC_BODY || p.PartType == ToothPartType.PONTIC_NORMAL_BODY) &&
          LoadToothmodelProcessor.IsPonticLikeMeshWithClosedBottom(p).GetValueOrDefault())
          return true;
      }

      // Second rule: in the custom-abutment workflow, a connector library-model gingiva part
      // together with a prereduced gingiva and any pontic body or thimble crown returns true.
      if (DentalData.Config.ApplicationSettings.VirtualWaxupRequiredInCustomAbutmentWorkflow &&
        t[ToothPartType.VIRTUAL_GINGIVA_CONNECTOR_LIB_MODEL_GINGIVA_PART] != null && t[ToothPartType.THIMBLECROWN_PRERED_GINGIVA] != null)
      {
        if (t[ToothPartType.PONTIC_FULL_BODY] != null || t[ToothPartType.PONTIC_BODY] != null || t[ToothPartType.PONTIC_NORMAL_BODY] != null || t[ToothPartType.FULL_THIMBLECROWN] != null)
        {
          return true;
        }
      }

      // Third rule: the substructure-scan setting, an abutment-without-insert implant, no
      // chairside model, and not a single-hemisphere pontic.
      if (DentalData.Config.ApplicationSettings.ImplantTypeSubstructureScanVirtualWaxupGenerationRequired &&
        t.ImplantType == ImplantType.AbutmentWithoutInsertAndWithoutCoping &&
        t[ToothPartType.CHAIRSIDE_LIBRARY_MODEL] == null &&
        p.PartType != ToothPartType.SINGLE_HEMISPHERE_PONTIC)
      {
        ToothPart gappedCandidate = t[ToothPartType.ABUTMENT_CONNECTOR_NOT_SCREW_RETAINED];
        // The connector must belong to a merged bridge or span a different number of teeth than
        // the body, for example 3 teeth against 1.
        if (gappedCandidate != null &&
          (t[ToothPartType.BRIDGE_MERGED] != null || gappedCandidate.Teeth.Count != p.Teeth.Count))
        {
          if (t[ToothPartType.THIMBLECROWN_PRERED_GINGIVA] == null)
            return true;
          // With a prereduced gingiva, the result is true only if no tooth on the connector yields
          // a thimble-crown shape.
          bool inputPartsUsesPrereducedOrVirtualCrown = false;
          foreach (Tooth gapped in gappedCandidate.Teeth)
          {
            if (MergePartsToWaxupProcessor.GetThimbleCrownShapeToMerge(gapped) != null)
              inputPartsUsesPrereducedOrVirtualCrown = true;
          }
          if (!inputPartsUsesPrereducedOrVirtualCrown)
            return true;
        }
      }
      return false;
    }

    protected void CleanupTemporaryPreparedParts()
    {
      lock (_temporaryPreparedParts)
      {
        foreach (ToothPart p in _temporaryPreparedParts.Values)
        {
          p.RemovePart();
          if (p != null)
            p.Dispose();
        }
      }
    }

    /// <summary>
    /// Returns false for the two connector library-model gingiva parts, for a negative merge mode,
    /// and for partial framework elements whose wizard mode is at least
    /// AdaptGingivaToCollarBottomGingiva while the avoid setting is on.
    /// </summary>
    protected override bool WillPartBeInMergedBridgeNow(Tooth t, ToothPart topPart)
    {
      if (topPart.PartType == ToothPartType.VIRTUAL_GINGIVA_CONNECTOR_LIB_MODEL_GINGIVA_PART_PREPARED || topPart.PartType == ToothPartType.VIRTUAL_GINGIVA_CONNECTOR_LIB_MODEL_GINGIVA_PART)
        return false;

      if (t != null)
      {
        VirtualGingivaMergeWithToothMode designMode = t.GetConstructionParamAsEnum<VirtualGingivaMergeWithToothMode>(ConstructionParam.VIRTUAL_GINGIVA_MERGEWITH_TOOTH_MODE, 0);
        // The nonzero test adds nothing, so this is just designMode below 0.
        if (designMode != 0 && designMode < 0)
          return false;

        if (t.ReconstructionType == ReconstructionType.PartialFrameworkElement &&
          Config.ApplicationSettings.PartialFrameworkGingivaAdaptToothPocketWizardModesAvoidMergeIntoVirtualGingiva &&
          t.GetConstructionParamAsEnum<PartialFrameworkGingivaAdaptToothPocketWizardMode>(ConstructionParam.PRF_GINGIVA_ADAPT_TOOTHPOCKET_WIZARD, 0) >=
          PartialFrameworkGingivaAdaptToothPocketWizardMode.AdaptGingivaToCollarBottomGingiva)
          return false;
      }
      if (t == null)
        return false;

      // A non-connector part counts only if it is BRIDGE_FULL. A connector counts if it joins
      // topPart, or if topPart is a bridge separator.
      foreach (ToothPart p in t.GetAllPartsByType(ToothPartType.BRIDGE_MERGED))
      {
        ConnectorPart cp = p as ConnectorPart;
        if (cp == null)
        {
          if (p.PartType == ToothPartType.BRIDGE_FULL)
            return true;
        }
        else if (cp.Part1 == topPart || cp.Part2 == topPart || topPart.PartType == ToothPartType.BRIDGE_SEPARATOR)
          return true;
      }
      return false;
    }

    protected override void Dispose(bool disposing)
    {
      // The finally block makes the base disposal run even if the cleanup throws.
      try
      {
        CleanupTemporaryPreparedParts();
      }
      finally
      {
        base.Dispose(disposing);
      }
    }

  }
}
