/*
 * Decides which teeth a merge-into-waxup step applies to, and which mesh of each tooth it merges,
 * by adding rules on top of MergePartsProcessor. GetApplicableTeeth starts from the base result
 * and may drop bridges of prepared thimble-crown teeth. It then filters each tooth through the
 * extended IsApplicableTooth, which reports high priority, missing bottoms, waxup presence and
 * pontic/crown mismatch through shared ref flags that can zero the shared priority. In wizard
 * mode, with teeth in both jaws, it reruns itself per jaw and may keep one jaw.
 * GetInputPartToMerge picks a mesh through a fixed fallback order, and both dispose paths clean up
 * the prepared parts held in the dictionary.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    /// <summary>
    /// Processor that builds a merged waxup result; it writes MergePartsResult, Waxup and Wax1 and
    /// refuses teeth that already carry merged bridges, waxups or connection parts, except during a
    /// thimble-crown merge pass.
    /// </summary>
    public unsafe class MergePartsToWaxupProcessor : MergePartsProcessor
    {
        /// <summary>
        /// Values are temporary prepared parts that CleanupTemporaryPreparedParts removes and
        /// disposes on both dispose paths; every access to it locks on the dictionary itself.
        /// </summary>
        protected readonly Dictionary<ToothPart, ToothPart> _temporaryPreparedParts;
        /// <summary>
        /// The dictionary is created before the try block so that Dispose, which reaches
        /// CleanupTemporaryPreparedParts, can iterate it even if setup below throws.
        /// </summary>
        public MergePartsToWaxupProcessor()
        {

            _temporaryPreparedParts = new Dictionary<ToothPart, ToothPart>();
            try
            {
                this.ControlTypeName = "DentalProcessorControls.MergePartsToWaxupProcessorControl";
                this.m_DongleModuleID = 10;
                this.JawMovementAllowed = false;
            }
            catch
            {
                // On failure the base resources are released before the exception is rethrown, so
                // the caller never receives a half-built processor.
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when topPart should become part of a merged bridge. Jaw parts, a null
        /// tooth and teeth whose merge settings forbid it give false; otherwise the tooth's
        /// connector entries decide.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool WillPartBeInMergedBridgeNow(Tooth t, ToothPart topPart)
        {
            if (topPart.PartType == ToothPartType.LowerJaw || topPart.PartType == ToothPartType.UpperJaw)
            {
                return false;
            }
            VirtualGingivaMergeWithToothMode virtualGingivaMergeWithToothMode;
            if (t != null)
            {
                virtualGingivaMergeWithToothMode = t.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaMergeWithToothMode, VirtualGingivaMergeWithToothMode.Auto);
                // Any mode whose enum value is below Auto rejects the merge. Auto and any mode
                // above it fall through to the later checks.
                if (virtualGingivaMergeWithToothMode != VirtualGingivaMergeWithToothMode.Auto && virtualGingivaMergeWithToothMode < VirtualGingivaMergeWithToothMode.Auto)
                {
                    return false;
                }
                // For partial frameworks the setting and the wizard mode must both allow the
                // merge. A wizard mode at or beyond
                // MergePonticPartOfHolePocketAsVirtualGingivaIsForbidden blocks it; a missing
                // parameter defaults to DontGenerate.
                if (t.ReconstructionType == ReconstructionType.FrameworkPartial && Config.ApplicationSettings.PartialFrameworkGingivaAdaptToothPocketWizardModesAvoidMergeIntoVirtualGingiva && t.GetConstructionParamAsEnum(ConstructionParam.PartialFrameworkGingivaAdaptToothPocketWizardMode, PartialFrameworkGingivaAdaptToothPocketWizardMode.DontGenerate) >= PartialFrameworkGingivaAdaptToothPocketWizardMode.MergePonticPartOfHolePocketAsVirtualGingivaIsForbidden)
                {
                    return false;
                }
            }
            // The block above is skipped for a null tooth, so this is where a null tooth returns
            // false.
            if (t == null)
            {
                return false;
            }
            foreach (ToothPart current in t.GetAllPartsByType(ToothPartType.Connector))
            {
                ConnectorPart connectorPart = current as ConnectorPart;
                if (connectorPart != null)
                {
                    // A ConnectionPart top part also counts, but only once the loop reaches a
                    // ConnectorPart entry. With no connector entries the loop ends and the method
                    // returns false.
                    if (connectorPart.Part1 == topPart || connectorPart.Part2 == topPart || topPart.PartType == ToothPartType.ConnectionPart)
                    {
                        return true;
                    }
                }
                else if (current.PartType == ToothPartType.Ridge)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The explicit dispose path delegates to the finalizer path, so both run the same cleanup.
        /// </summary>
        private void OnDispose()
        {
            this.OnFinalize();
        }

        private void OnFinalize()
        {
            this.CleanupTemporaryPreparedParts();
        }

        /// <summary>
        /// priority is in/out: the base call sets it, the steps below may force it to 0, and the
        /// wizard jaw split may replace it with one jaw's priority.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // A null or empty base result is returned unchanged, before the license-style check
            // below.
            if (applicableTeeth == null || applicableTeeth.Count == 0)
            {
                return applicableTeeth;
            }

            // When this flag is off, an empty list is returned rather than null.
            if (!Module1.olt)
            {
                return new List<Tooth>();
            }

            // These flags are shared by every IsApplicableTooth call in the loop below. Once a
            // tooth sets one to true it stays true for the whole list.
            bool anyHasHighPriority = false;
            bool bottomMissingCase = false;
            bool hasAnyWaxupOrWaxupRecoType = false;
            bool hasReconstructionTypePonticCrownMismatch = false;
            // The thimble-crown pre-pass runs only outside a thimble-crown merge pass, which is
            // when the pass map is null.
            if (this.InThimbleCrownMergePassOfTeeth == null)
            {
                List<Tooth> t_AdditionalTeethToConsider = new List<Tooth>();
                foreach (Tooth t in applicableTeeth)
                {
                    // A tooth counts as a pontic here only when it has both a PonticShape and a
                    // Retainer part.
                    bool isPontic = t[ToothPartType.PonticShape] != null && t[ToothPartType.Retainer] != null;

                    // A stored value of 0 means "unset" and is replaced by the application
                    // default. For example, a parameter of 0 with a default of 2 gives 2.
                    int thimbleCrownDesignMode = t.GetConstructionParamAsInteger(ConstructionParam.ThimbleCrownDesignMode, 0);
                    if (thimbleCrownDesignMode == 0)
                    {
                        thimbleCrownDesignMode = Config.ApplicationSettings.ThimbleCrownDesignModeDefault;
                    }

                    // Non-pontic teeth qualify only when the mode is above 1 and their bottom
                    // (MatrixBottom, else InTeeth) is a prereduced thimble crown. Pontics skip
                    // these checks.
                    if (!isPontic)
                    {
                        if (thimbleCrownDesignMode <= 0)
                        {
                            continue;
                        }

                        ToothPart bottomPart = t[ToothPartType.MatrixBottom];
                        if (bottomPart == null)
                        {
                            bottomPart = t[ToothPartType.InTeeth];
                            if (bottomPart == null)
                            {
                                continue;
                            }
                        }

                        if (LoadToothmodelProcessor.IsPrereducedThimbleCrown(bottomPart) != true || thimbleCrownDesignMode <= 1)
                        {
                            continue;
                        }
                    }

                    // Qualifying teeth that have an InlayCore but no VirtualWaxup yet are
                    // collected for the bridge search below.
                    if (t[ToothPartType.VirtualWaxup] == null && t[ToothPartType.InlayCore] != null)
                    {
                        t_AdditionalTeethToConsider.Add(t);
                    }
                }
                if (t_AdditionalTeethToConsider.Count > 0)
                {
                    // The list is copied so that removing bridge teeth leaves applicableTeeth
                    // intact for the count comparison below.
                    List<Tooth> teethOutsideBridges = new List<Tooth>(applicableTeeth);
                    ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.Connector, ToothPartType.InlayCore);
                    // Bridges are searched only among the collected teeth, linked through
                    // Connector or InlayCore parts. Every tooth of a found bridge is removed from
                    // the copy.
                    List<ToothList> bridges = ToothSorter.FindBridges(t_AdditionalTeethToConsider, true, true, toothPartTypeCollection);
                    if (bridges != null && bridges.Count > 0)
                    {
                        foreach (ToothList bridge in bridges)
                        {
                            foreach (Tooth bridgeTooth in bridge)
                            {
                                teethOutsideBridges.Remove(bridgeTooth);
                            }
                        }
                    }
                    List<Tooth> checkedTeeth = teethOutsideBridges;
                    // The base check reruns, starting from priority 0, only when removal left some
                    // but not all teeth. For example, 5 teeth with 2 in bridges means 3 are
                    // re-evaluated. With none removed, the full copy is kept; with all removed,
                    // the list is empty.
                    if (teethOutsideBridges.Count > 0 && teethOutsideBridges.Count < applicableTeeth.Count)
                    {
                        priority = 0;
                        checkedTeeth = base.GetApplicableTeeth(teethOutsideBridges, ref priority);
                    }
                    // When virtual waxups may be generated for thimble crowns outside the wizard
                    // calculation, the list is kept and only the priority drops to 0 if every
                    // tooth sat in a bridge. Otherwise the reduced list replaces the result.
                    if (!Config.ApplicationSettings.ThimbleCrownForbidGenerateVirtualWaxup && this.CalculateApplicableTeethForWizard != true)
                    {
                        if (teethOutsideBridges.Count == 0)
                        {
                            priority = 0;
                        }
                    }
                    else
                    {
                        applicableTeeth = checkedTeeth;
                    }
                }
            }

            // The thimble-crown replacement above can leave the list empty or null.
            if (applicableTeeth == null || applicableTeeth.Count == 0)
            {
                return applicableTeeth;
            }

            // Iterating backwards keeps RemoveAt(i) from shifting teeth that have not been visited
            // yet. Each tooth gets its own copy of priority, so only the shared flags carry over
            // between teeth.
            for (int i = applicableTeeth.Count - 1; i >= 0; i--)
            {
                Tooth t = applicableTeeth[i];
                int toothPriority = priority;
                // Only an explicit false removes a tooth; a null result keeps it.
                if (this.IsApplicableTooth(t, tryTeeth, ref toothPriority, ref anyHasHighPriority, ref bottomMissingCase, ref hasAnyWaxupOrWaxupRecoType, ref hasReconstructionTypePonticCrownMismatch) == false)
                {
                    applicableTeeth.RemoveAt(i);
                }
            }

            // With no waxup part or waxup-like reconstruction type among the teeth, this setting
            // zeroes the priority. A pontic/crown mismatch spares it only when the exception
            // setting is also on.
            if (!hasAnyWaxupOrWaxupRecoType && Config.ApplicationSettings.VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypes && (hasReconstructionTypePonticCrownMismatch != true || Config.ApplicationSettings.VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypesExceptForReconstructionTypePonticCrownMismatch != true))
            {
                priority = 0;
            }
            // The priority also drops to 0 when no tooth earned high priority or when any tooth
            // lacks its bottom part.
            if (!anyHasHighPriority || bottomMissingCase)
            {
                priority = 0;
            }

            // The jaw split runs only for the wizard calculation, only when something is left, and
            // only while priority is still positive.
            if (this.CalculateApplicableTeethForWizard == true && applicableTeeth.Count > 0 && priority > 0)
            {
                List<Tooth> lowerTeeth = new List<Tooth>();
                List<Tooth> upperTeeth = new List<Tooth>();

                bool anyInApplicableToothCache = false;
                foreach (Tooth current in applicableTeeth)
                {
                    // If any tooth is already in the applicable-tooth cache, the split is skipped
                    // and both jaws stay together.
                    if (IsToothInApplicableToothCache(current))
                    {
                        anyInApplicableToothCache = true;
                    }
                    // Teeth whose IsLower is not true go to the upper list.
                    if (current.IsLower == true)
                    {
                        lowerTeeth.Add(current);
                    }
                    else
                    {
                        upperTeeth.Add(current);
                    }
                }
                if (lowerTeeth.Count > 0 && upperTeeth.Count > 0 && anyInApplicableToothCache != true)
                {
                    // Each recursive call gets teeth from one jaw only, so the split condition
                    // fails inside it and the recursion ends after one level.
                    bool? pickUpperTeeth = null;
                    int lowerPriority = 0;
                    List<Tooth> lowerApplicableTeeth = this.GetApplicableTeeth(lowerTeeth, ref lowerPriority);
                    int upperPriority = 0;
                    List<Tooth> upperApplicableTeeth = this.GetApplicableTeeth(upperTeeth, ref upperPriority);
                    // If both jaws come back empty, the second check wins and the choice is lower.
                    if (lowerApplicableTeeth == null || lowerApplicableTeeth.Count == 0)
                    {
                        pickUpperTeeth = true;
                    }
                    if (upperApplicableTeeth == null || upperApplicableTeeth.Count == 0)
                    {
                        pickUpperTeeth = false;
                    }

                    // Priorities override emptiness. When they differ and one side is positive, a
                    // side with priority 0 or below loses; for example, upper 3 and lower 0 picks
                    // upper. When both are positive but different, the earlier choice stands. When
                    // they are equal or both non-positive, the choice is cleared and both jaws are
                    // kept.
                    if (upperPriority != lowerPriority && (upperPriority > 0 || lowerPriority > 0))
                    {
                        if (upperPriority <= 0)
                        {
                            pickUpperTeeth = false;
                        }
                        else if (lowerPriority <= 0)
                        {
                            pickUpperTeeth = true;
                        }
                    }
                    else
                    {
                        pickUpperTeeth = null;
                    }

                    if (pickUpperTeeth.HasValue)
                    {
                        if (pickUpperTeeth.Value)
                        {
                            // The jaw's list from the split of the combined result is kept, and
                            // the recursive call contributes only its priority.
                            applicableTeeth = upperTeeth;
                            priority = upperPriority;
                        }
                        else
                        {
                            applicableTeeth = lowerTeeth;
                            priority = lowerPriority;
                        }
                    }
                }
            }
            return applicableTeeth;
        }

        /// <summary>
        /// Returns false to reject a tooth and null to accept it; it never returns true and never
        /// changes toothPriority. The ref flags are only ever raised, except
        /// anyToothHasHighPriority, which is restored on the missing-bottom path.
        /// </summary>
        protected virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority, ref bool anyToothHasHighPriority, ref bool bottomMissingCase, ref bool hasAnyWaxupOrWaxupRecoType, ref bool hasReconstructionTypePonticCrownMismatch)
        {
            bool notApplicable = false;

            if (t == null)
            {
                return false;
            }
            if (ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType))
            {
                return false;
            }
            // Saved so that the missing-bottom early return can undo any high priority this call
            // has set.
            bool previousAnyToothHasHighPriority = anyToothHasHighPriority;
            bool mockupToothOnly = Config.ApplicationSettings.VirtualWaxupBottomAllowOnlyForMockupTooth && t.ReconstructionType == ReconstructionType.MockTooth;
            bool mockupToothForbidden = t.ReconstructionType == ReconstructionType.MockTooth && !DentalProcessorDLL.MockupToothAllowed;
            if (t.ReconstructionType == ReconstructionType.VirtualGingiva || t.ReconstructionType == ReconstructionType.FrameworkGingiva)
            {
                return false;
            }
            // When virtual gingiva design is disabled (and the tooth is not an allowed mockup), or
            // when mockups are forbidden, the method returns null before any flag is set.
            if ((Config.ApplicationSettings.VirtualGingivaDesignModeDisabled && !mockupToothOnly) || mockupToothForbidden)
            {
                return null;
            }

            ToothPart mergeResult = t[ToothPartType.MergePartsResult];
            if (mergeResult != null)
            {
                hasAnyWaxupOrWaxupRecoType = true;
            }
            // The candidate types are the base input parts minus merged bridges/waxups and jaws,
            // plus LibraryModelWithoutDentalDB. This calls the base GetInputParts, not this
            // class's override.
            ToothPartTypeCollection inputParts = base.GetInputParts();

            ToothPartTypeCollection exceptTypes = ToothPartTypeCollection.MergedBridgesOrWaxups;
            ToothPartTypeCollection inputPartsWithoutMerged = inputParts.Minus(exceptTypes);
            ToothPartTypeCollection exceptTypes2 = new ToothPartTypeCollection(ToothPartType.UpperJaw, ToothPartType.LowerJaw);
            ToothPartTypeCollection mergeCandidateTypes = inputPartsWithoutMerged.Minus(exceptTypes2);
            ToothPart inputPartToMerge = t.GetPartByType(mergeCandidateTypes.Join(ToothPartType.LibraryModelWithoutDentalDB));
            if (inputPartToMerge != null)
            {
                // A framework-type tooth whose merge input is a Pontic or MatrixBottom, with an
                // abutment but no merge result or waxup yet, is flagged as a pontic/crown
                // mismatch.
                if (inputPartToMerge.PartType == ToothPartType.Pontic || inputPartToMerge.PartType == ToothPartType.MatrixBottom)
                {
                    if (t.ReconstructionType == ReconstructionType.ImplantFramework || t.ReconstructionType == ReconstructionType.FrameworkSingle || t.ReconstructionType == ReconstructionType.FrameworkBridge || t.ReconstructionType == ReconstructionType.FrameworkBridgeSlave || t.ReconstructionType == ReconstructionType.MeshLineWorks)
                    {
                        if (t[ToothPartType.AbutmentBottom] != null || t[ToothPartType.Abutment] != null)
                        {
                            if (mergeResult == null && t[ToothPartType.Waxup] == null)
                            {
                                hasReconstructionTypePonticCrownMismatch = true;
                            }
                        }
                    }
                }
                bool isScanMergePontic = false;
                // A pontic that must be merged from a virtual waxup scan counts both as a waxup
                // case and as high priority.
                if (MergePartsToWaxupProcessor.IsPonticThatMustBemergedUsingVirtualWaxupScan(t))
                {
                    hasAnyWaxupOrWaxupRecoType = true;
                    anyToothHasHighPriority = true;
                    isScanMergePontic = true;
                }
                else if (t[ToothPartType.Waxup] != null || t[ToothPartType.Wax1] != null || t.ReconstructionType == ReconstructionType.PonticModifiedLike || t.ReconstructionType == ReconstructionType.PonticNoGingiva || t.ReconstructionType == ReconstructionType.ImplantOnly || t.ReconstructionType == ReconstructionType.MockTooth)
                {
                    hasAnyWaxupOrWaxupRecoType = true;
                }
                // An existing merge result keeps the tooth only if this processor produced it.
                if (mergeResult != null)
                {
                    if (!mergeResult.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
                    {
                        notApplicable = true;
                    }
                }
                else
                {
                    bool hasInlayCoreOrInterdent = t[ToothPartType.InlayCore] != null || t[ToothPartType.Interdent] != null;

                    VirtualGingivaDesignMode designMode = VirtualGingivaDesignHelper.GetDesignMode(t);
                    // An undefined virtual gingiva design mode rejects the tooth, but the implant
                    // bottom checks below still run.
                    if (designMode == VirtualGingivaDesignMode.Undefined)
                    {
                        notApplicable = true;
                    }
                    else
                    {
                        bool ponticOnAbutmentOrDesignInput = false;
                        ToothPart ponticPart = t[ToothPartType.Pontic];
                        if (ponticPart != null)
                        {
                            // A Pontic part sitting on an abutment (or on a screw-retained
                            // abutment bottom), on a tooth that is neither a pontic type nor a
                            // logical object, counts as a pontic-on-abutment case.
                            if (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.LogicalObject && (t[ToothPartType.Abutment] != null || (t.ImplantTypeIsScrewRetained && t[ToothPartType.AbutmentBottom] != null)))
                            {
                                ponticOnAbutmentOrDesignInput = true;
                            }
                            else if (t[ToothPartType.DesignInput] != null && t.ReconstructionType != ReconstructionType.Waxup)
                            {
                                ponticOnAbutmentOrDesignInput = true;
                                // A DesignInput part that belongs to exactly one tooth also raises
                                // high priority.
                                if (t[ToothPartType.DesignInput] != null && t[ToothPartType.DesignInput].Teeth.Count == 1)
                                {
                                    anyToothHasHighPriority = true;
                                }
                            }
                        }
                        // A tooth connected to a neighbour and lying under an UpperJaw part, which
                        // is not a bridge and has no Abutment, is treated as lacking its waxup
                        // bottom.
                        bool lacksWaxupBottom = (t.ConnectToDistalNeighbor || t.ConnectToMesialNeighbor) && t[ToothPartType.UpperJaw] != null && t.ReconstructionType != ReconstructionType.Bridge && t[ToothPartType.Abutment] == null;
                        ToothPart connectingPart = t.GetPartByType(ToothPartTypeCollection.ConnectingParts.Join(new ToothPartTypeCollection(ToothPartType.Interdent, ToothPartType.InlayCore)));

                        bool checkReconstructionType = connectingPart != null;
                        bool checkDesignModePriority = false;
                        if (connectingPart == null)
                        {
                            // A pontic case without its bottom restores the earlier high-priority
                            // state, flags the missing bottom and stays applicable. The caller
                            // then zeroes the priority.
                            if ((ponticOnAbutmentOrDesignInput || isScanMergePontic) && lacksWaxupBottom)
                            {
                                anyToothHasHighPriority = previousAnyToothHasHighPriority;
                                bottomMissingCase = true;
                                return null;
                            }
                            if (ponticOnAbutmentOrDesignInput)
                            {
                                checkReconstructionType = true;
                            }
                            else if (t.ReconstructionType == ReconstructionType.ImplantOnly && Config.ApplicationSettings.VirtualWaxupPonticAllowSingleSeparatedPonticCase && !t.ConnectToDistalNeighbor && !t.ConnectToMesialNeighbor && designMode <= VirtualGingivaDesignMode.AutomaticSurfaceMode)
                            {
                                anyToothHasHighPriority = true;
                                checkDesignModePriority = true;
                            }
                            else
                            {
                                notApplicable = true;
                            }
                        }

                        // This runs for teeth with a connecting part or a pontic-on-abutment case.
                        // Waxup reconstruction types gain high priority directly.
                        if (checkReconstructionType)
                        {
                            checkDesignModePriority = true;
                            if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
                            {
                                if (connectingPart != null || ponticOnAbutmentOrDesignInput)
                                {
                                    anyToothHasHighPriority = true;
                                }
                            }
                            else if ((ponticPart == null || !ponticPart.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor))) && !hasReconstructionTypePonticCrownMismatch)
                            {
                                if (!hasInlayCoreOrInterdent && (connectingPart == null || designMode <= VirtualGingivaDesignMode.AutomaticBlockOutMode))
                                {
                                    notApplicable = true;
                                    checkDesignModePriority = false;
                                }
                            }
                        }

                        // A design mode beyond AutomaticSurfaceMode, or an inlay core or
                        // interdent, raises high priority.
                        if (checkDesignModePriority && (designMode > VirtualGingivaDesignMode.AutomaticSurfaceMode || hasInlayCoreOrInterdent))
                        {
                            anyToothHasHighPriority = true;
                        }
                    }
                }

                // These bottom checks run even for teeth already marked not applicable. A missing
                // AbutmentBottom (screw-retained) or Abutment flags a missing bottom and rejects
                // the tooth.
                if (t.ImplantType != ImplantType.ConventionalImplant)
                {
                    if (t.ImplantTypeIsScrewRetained)
                    {
                        if (t[ToothPartType.AbutmentBottom] == null)
                        {
                            bottomMissingCase = true;
                            return false;
                        }
                    }
                    else if (t.ImplantTypeHasAbutment && t[ToothPartType.Abutment] == null)
                    {
                        bottomMissingCase = true;
                        return false;
                    }
                }
                else if (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.ImplantOnly && t.ReconstructionType != ReconstructionType.MockTooth && t[ToothPartType.Abutment] == null && t[ToothPartType.ScrewChannel] == null)
                {
                    bottomMissingCase = true;
                    return false;
                }

                // Reaching here with a candidate part and no rejection makes the tooth applicable.
                // A tooth without a candidate part falls through to false.
                if (!notApplicable)
                {
                    return null;
                }
            }
            return false;
        }

        /// <summary>
        /// Public per-tooth check that starts from fresh flags. When the tooth gets no high
        /// priority, a negative priority is raised to 0; for example, -1 becomes 0 and 3 stays 3.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool anyHasHighPriority = false;
            bool isBottomMissingCase = false;
            bool hasAnyWaxupOrWaxupRecoType = false;
            bool hasReconstructionTypePonticCrownMismatch = false;
            bool? isApplicable = this.IsApplicableTooth(t, tryTeeth, ref toothPriority, ref anyHasHighPriority, ref isBottomMissingCase, ref hasAnyWaxupOrWaxupRecoType, ref hasReconstructionTypePonticCrownMismatch);

            if (isApplicable != false)
            {
                if (anyHasHighPriority != true)
                {
                    if (toothPriority < 0)
                    {
                        toothPriority = 0;
                    }
                }
                else if (isBottomMissingCase == true && toothPriority > 0)
                {
                    toothPriority = 0;
                }
            }
            return isApplicable;
        }

        /// <summary>
        /// Adds LibraryModelWithoutDentalDB to the standard merge inputs when the setting allows
        /// waxups on library models. The Contains check stops duplicate entries.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection inputParts = ToothPartTypeCollection.MergePartsProcessorInput;
            if (Config.ApplicationSettings.VirtualWaxupAllowOnLibraryModel && !inputParts.Contains(ToothPartType.LibraryModelWithoutDentalDB))
            {
                inputParts.Add(ToothPartType.LibraryModelWithoutDentalDB);
            }
            return inputParts;
        }

        /// <summary>
        /// Wax1 appears both here and in the indirectly modified list.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.MergePartsResult,
                ToothPartType.Waxup,
                ToothPartType.Wax1);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(
                ToothPartType.Wax1,
                ToothPartType.GingivaVTG,
                ToothPartType.AutogenModifiedGingivaAndRidges);
        }

        /// <summary>
        /// During a thimble-crown merge pass nothing is forbidden, so teeth that already carry
        /// merged results can be processed again.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (this.InThimbleCrownMergePassOfTeeth != null && this.InThimbleCrownMergePassOfTeeth.Count > 0)
            {
                return new ToothPartTypeCollection();
            }
            ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.ConnectionPart);

            // Bar design parts are forbidden unless the setting allows a waxup bottom on bar
            // designs.
            if (!Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
            {
                toothPartTypeCollection =
                    toothPartTypeCollection.Join(new ToothPartTypeCollection(
                        ToothPartType.BarCore,
                        ToothPartType.BarUnderStructure,
                        ToothPartType.BarTopSurface));
            }
            return toothPartTypeCollection;
        }

        /// <summary>
        /// Adapts a single part, such as a virtual gingiva, the same way as a virtual waxup bottom.
        /// It returns INVALIDPARAM for a null or empty mesh.
        /// </summary>
        public static RetVal AdaptPartToVirtualWaxupBottomLikeVirtualWaxup(ToothPart partToAdaptForExampleVirtualGingiva, bool? ThimbleCrownGingivaAdaptToCrownsQuestionAnswer, AsyncOperationWatchDog watchDog)
        {
            if (partToAdaptForExampleVirtualGingiva != null && partToAdaptForExampleVirtualGingiva.TriangleCount != 0)
            {
                DentalConfig.ErrorReporting.AddSessionEvent("MergePartsToWaxupAdaptPartToVirtualWaxupBottomLikeVirtualWaxup(Part=" + partToAdaptForExampleVirtualGingiva.Name + ")");
                MergePartsToWaxupProcessor temporaryProcessor;
                // The temporary processor runs under the given watchdog. The using block disposes
                // it, which also cleans up its prepared parts, after the result has been returned.
                using (temporaryProcessor = new MergePartsToWaxupProcessor())
                {
                    temporaryProcessor.WatchDog = watchDog;

                    List<ToothPart> teethPartsToConsider = new List<ToothPart>();
                    teethPartsToConsider.Add(partToAdaptForExampleVirtualGingiva);
                    // The part is passed alone in a one-item list, together with the thimble-crown
                    // answer; the final true argument is passed through unchanged.
                    return AddVirtualGingivasToMergedBridges(teethPartsToConsider, temporaryProcessor, watchDog, null, ThimbleCrownGingivaAdaptToCrownsQuestionAnswer, true);
                }
            }
            return RetVal.INVALIDPARAM;
        }

        /// <summary>
        /// Picks the mesh to merge. MatrixBottom or Pontic comes first, a thimble-crown shape
        /// replaces them during the pass, and then InTeeth, FullAnatomicCrown, ModifiedGingiva,
        /// HealingAbutment, the linked restorations and, if allowed, the library model follow.
        /// Returns null when no part or no mesh exists.
        /// </summary>
        public virtual ToothPart GetInputPartToMerge(Tooth t, out bool out_parteedsToBeClosed)
        {
            out_parteedsToBeClosed = false;
            ToothPart toothPart = null;

            if (toothPart == null)
            {
                toothPart = t[ToothPartType.MatrixBottom];
                if (toothPart == null)
                {
                    toothPart = t[ToothPartType.Pontic];
                }
            }

            bool? isInThimbleCrownMergePass = null;
            // Teeth missing from the pass map leave the flag null, which is treated like false.
            if (this.InThimbleCrownMergePassOfTeeth != null && this.InThimbleCrownMergePassOfTeeth.ContainsKey(t))
            {
                isInThimbleCrownMergePass = this.InThimbleCrownMergePassOfTeeth[t];
            }

            bool usesThimbleCrownShape = false;
            if (isInThimbleCrownMergePass == true)
            {
                ToothPart thimbleCrownShapeToMerge = MergePartsProcessor.GetThimbleCrownShapeToMerge(t);
                if (thimbleCrownShapeToMerge != null)
                {
                    usesThimbleCrownShape = true;
                    toothPart = thimbleCrownShapeToMerge;
                }
            }

            if (toothPart == null)
            {
                toothPart = t[ToothPartType.InTeeth];
                if (toothPart == null)
                {
                    toothPart = t[ToothPartType.FullAnatomicCrown];
                    if (toothPart == null)
                    {
                        toothPart = t[ToothPartType.ModifiedGingiva];
                        if (toothPart == null)
                        {
                            toothPart = t[ToothPartType.HealingAbutment];
                            if (toothPart == null)
                            {
                                toothPart = t[ToothPartType.LinkedRestoration1st];
                                if (toothPart == null)
                                {
                                    toothPart = t[ToothPartType.LinkedRestoration2nd];
                                    if (toothPart == null)
                                    {
                                        if (Config.ApplicationSettings.VirtualWaxupAllowOnLibraryModel)
                                        {
                                            toothPart = t[ToothPartType.LibraryModelWithoutDentalDB];
                                        }
                                        if (toothPart == null)
                                        {
                                            return null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The part's transformation is applied to its mesh before it is returned, so the
            // caller receives the mesh in its placed position.
            if (toothPart.GetMesh() != null)
            {
                toothPart.ApplyTransformationToMesh();
                ToothPartTypeCollection pontics = ToothPartTypeCollection.Pontics;
                ToothPartType partType = toothPart.PartType;

                // Pontic types, Bligh pouch, connection parts and retainers are merged as they
                // are. Every other part type must be closed first.
                out_parteedsToBeClosed = !pontics.Contains(partType) && toothPart.PartType != ToothPartType.TissuePreserved_BlighPouch && toothPart.PartType != ToothPartType.ConnectionPart && toothPart.PartType != ToothPartType.Retainer;
                // A thimble-crown shape converted from a library model is also left open.
                if (out_parteedsToBeClosed && usesThimbleCrownShape && toothPart.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                {
                    out_parteedsToBeClosed = false;
                }
                return toothPart;
            }
            return null;
        }

        /// <summary>
        /// True when a pontic-like tooth has to be merged through a virtual waxup scan. The checks
        /// are: abutment-backed pontic meshes, the custom-abutment workflow, and screw-retained
        /// substructure scans.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsPonticThatMustBemergedUsingVirtualWaxupScan(Tooth t)
        {
            if (t == null)
            {
                return false;
            }
            ToothPart toothPart = t[ToothPartType.MergePartsResult];
            if (toothPart == null)
            {
                toothPart = t[ToothPartType.Waxup];
            }
            // An existing non-empty result made by another processor rules the scan merge out.
            if (toothPart != null && toothPart.TriangleCount > 0 && !toothPart.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
            {
                return false;
            }
            ToothPart mergeInputPart = null;

            if (mergeInputPart == null)
            {
                // Fallback order for the merge input: Retainer, MatrixBottom, InTeeth, Pontic,
                // then ModifiedGingiva. A tooth with none of them is not a scan-merge pontic.
                mergeInputPart = t[ToothPartType.Retainer];
                if (mergeInputPart == null)
                {
                    mergeInputPart = t[ToothPartType.MatrixBottom];
                    if (mergeInputPart == null)
                    {
                        mergeInputPart = t[ToothPartType.InTeeth];
                        if (mergeInputPart == null)
                        {
                            mergeInputPart = t[ToothPartType.Pontic];
                            if (mergeInputPart == null)
                            {
                                mergeInputPart = t[ToothPartType.ModifiedGingiva];
                                if (mergeInputPart == null)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            if (t[ToothPartType.AbutmentBottom] != null || t[ToothPartType.Abutment] != null)
            {
                ReconstructionTypeCollection pontics = ReconstructionTypeCollection.Pontics;
                ReconstructionType reconstructionType = t.ReconstructionType;
                // With an abutment present, non-pontic types qualify, and so do pontic types on
                // screw-retained or abutment implants. Logical objects never qualify.
                if ((!pontics.Contains(reconstructionType) || t.ImplantTypeIsScrewRetained || t.ImplantTypeHasAbutment) && t.ReconstructionType != ReconstructionType.LogicalObject)
                {
                    if (t[ToothPartType.Pontic] != null || t[ToothPartType.MatrixBottom] != null)
                    {
                        return true;
                    }
                    // ModifiedGingiva and InTeeth inputs qualify only if their mesh looks like a
                    // pontic with a closed bottom.
                    if (mergeInputPart.PartType == ToothPartType.ModifiedGingiva || mergeInputPart.PartType == ToothPartType.InTeeth)
                    {
                        if (LoadToothmodelProcessor.IsPonticLikeMeshWithClosedBottom(mergeInputPart) == true)
                        {
                            return true;
                        }
                    }
                }
            }
            // In the custom abutment workflow, an InlayCore under an UpperJaw part plus any usable
            // mesh part is enough.
            if (Config.ApplicationSettings.VirtualWaxupRequiredInCustomAbutmentWorkflow && t[ToothPartType.UpperJaw] != null && t[ToothPartType.InlayCore] != null)
            {
                if (t[ToothPartType.Pontic] != null || t[ToothPartType.ModifiedGingiva] != null || t[ToothPartType.InTeeth] != null || t[ToothPartType.MatrixBottom] != null)
                {
                    return true;
                }
            }
            // For screw-retained implants without a retainer, whose input is not
            // AnatomicAllCrowns, the design input must either have a connector or span a different
            // number of teeth than the merge input.
            if (Config.ApplicationSettings.ImplantTypeSubstructureScanVirtualWaxupGenerationRequired && t.ImplantType == ImplantType.ScrewRetainedImplant && t[ToothPartType.Retainer] == null && mergeInputPart.PartType != ToothPartType.AnatomicAllCrowns)
            {
                ToothPart designInput = t[ToothPartType.DesignInput];
                if (designInput != null && (t[ToothPartType.Connector] != null || designInput.Teeth.Count != mergeInputPart.Teeth.Count))
                {
                    bool designInputHasThimbleCrownShape = false;
                    if (t[ToothPartType.InlayCore] != null)
                    {
                        // If any tooth sharing the design input has a thimble-crown shape, the
                        // scan merge is not used for teeth with an InlayCore.
                        foreach (Tooth tooth in designInput.Teeth)
                        {
                            if (MergePartsProcessor.GetThimbleCrownShapeToMerge(tooth) != null)
                            {
                                designInputHasThimbleCrownShape = true;
                            }
                        }
                        if (designInputHasThimbleCrownShape)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes each prepared part from its owner and then disposes it, while holding the
        /// dictionary lock.
        /// </summary>
        protected void CleanupTemporaryPreparedParts()
        {
            lock (_temporaryPreparedParts)
            {
                foreach (ToothPart toothPart in _temporaryPreparedParts.Values)
                {
                    toothPart.RemovePart();
                    if (toothPart != null)
                    {
                        toothPart.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Both branches run the cleanup inside try/finally, so the base dispose always runs even
        /// if cleanup throws. The return inside the try still passes through the finally before
        /// leaving.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.OnDispose();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.OnFinalize();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
