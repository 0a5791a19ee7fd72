using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    public unsafe class MergePartsToWaxupProcessor : MergePartsProcessor
    {
        protected readonly Dictionary<ToothPart, ToothPart> _temporaryPreparedParts;
        /// <summary>
        /// If setting up the control, module ID or jaw movement flag throws, the base is disposed
        /// before the exception is passed on.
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
                base.Dispose(true);
                throw;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool WillPartBeInMergedBridgeNow(Tooth t, ToothPart topPart)
        {
            // Jaw parts never take part in a merged bridge.
            if (topPart.PartType == ToothPartType.LowerJaw || topPart.PartType == ToothPartType.UpperJaw)
            {
                return false;
            }
            VirtualGingivaMergeWithToothMode virtualGingivaMergeWithToothMode;
            if (t != null)
            {
                virtualGingivaMergeWithToothMode = t.GetConstructionParamAsEnum(ConstructionParam.VirtualGingivaMergeWithToothMode, VirtualGingivaMergeWithToothMode.Auto);
                if (virtualGingivaMergeWithToothMode != VirtualGingivaMergeWithToothMode.Auto && virtualGingivaMergeWithToothMode < VirtualGingivaMergeWithToothMode.Auto)
                {
                    return false;
                }
                // Partial frameworks whose pocket mode forbids merging the pontic part are kept
                // out when the setting asks for it.
                if (t.ReconstructionType == ReconstructionType.FrameworkPartial && Config.ApplicationSettings.PartialFrameworkGingivaAdaptToothPocketWizardModesAvoidMergeIntoVirtualGingiva && t.GetConstructionParamAsEnum(ConstructionParam.PartialFrameworkGingivaAdaptToothPocketWizardMode, PartialFrameworkGingivaAdaptToothPocketWizardMode.DontGenerate) >= PartialFrameworkGingivaAdaptToothPocketWizardMode.MergePonticPartOfHolePocketAsVirtualGingivaIsForbidden)
                {
                    return false;
                }
            }
            if (t == null)
            {
                return false;
            }
            foreach (ToothPart current in t.GetAllPartsByType(ToothPartType.Connector))
            {
                ConnectorPart connectorPart = current as ConnectorPart;
                if (connectorPart != null)
                {
                    // A connection part top part returns true as soon as any connector part
                    // exists.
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

        private void OnDispose()
        {
            this.OnFinalize();
        }

        private void OnFinalize()
        {
            this.CleanupTemporaryPreparedParts();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> array = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (array == null || array.Count == 0)
            {
                return array;
            }

            if (!Module1.olt)
            {
                return new List<Tooth>();
            }

            bool anyHasHighPriority = false;
            bool bottomMissingCase = false;
            bool hasAnyWaxupOrWaxupRecoType = false;
            bool hasReconstructionTypePonticCrownMismatch = false;
            // Thimble crown teeth are only pre-filtered outside a thimble crown merge pass.
            if (this.InThimbleCrownMergePassOfTeeth == null)
            {
                List<Tooth> t_AdditionalTeethToConsider = new List<Tooth>();
                foreach (Tooth t in array)
                {
                    // A tooth counts as a pontic here only when it has both a pontic shape and a
                    // retainer.
                    bool isPontic = t[ToothPartType.PonticShape] != null && t[ToothPartType.Retainer] != null;

                    int thimbleCrownDesignMode = t.GetConstructionParamAsInteger(ConstructionParam.ThimbleCrownDesignMode, 0);
                    // Zero means unset, so the application default is used.
                    if (thimbleCrownDesignMode == 0)
                    {
                        thimbleCrownDesignMode = Config.ApplicationSettings.ThimbleCrownDesignModeDefault;
                    }

                    if (!isPontic)
                    {
                        if (thimbleCrownDesignMode <= 0)
                        {
                            continue;
                        }

                        ToothPart tmp = t[ToothPartType.MatrixBottom];
                        if (tmp == null)
                        {
                            tmp = t[ToothPartType.InTeeth];
                            if (tmp == null)
                            {
                                continue;
                            }
                        }

                        // A non-pontic tooth qualifies only as a prereduced thimble crown with a
                        // design mode above 1.
                        if (LoadToothmodelProcessor.IsPrereducedThimbleCrown(tmp) != true || thimbleCrownDesignMode <= 1)
                        {
                            continue;
                        }
                    }

                    // Only teeth with an inlay core and no virtual waxup yet are grouped into
                    // bridges below.
                    if (t[ToothPartType.VirtualWaxup] == null && t[ToothPartType.InlayCore] != null)
                    {
                        t_AdditionalTeethToConsider.Add(t);
                    }
                }
                if (t_AdditionalTeethToConsider.Count > 0)
                {
                    List<Tooth> array4 = new List<Tooth>(array);
                    ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(ToothPartType.Connector, ToothPartType.InlayCore);
                    List<ToothList> array5 = ToothSorter.FindBridges(t_AdditionalTeethToConsider, true, true, toothPartTypeCollection);
                    if (array5 != null && array5.Count > 0)
                    {
                        foreach (ToothList current4 in array5)
                        {
                            foreach (Tooth current5 in current4)
                            {
                                array4.Remove(current5);
                            }
                        }
                    }
                    List<Tooth> array3 = array4;
                    // The base check is rerun only when bridge removal took away some teeth but
                    // not all. When none are left there is nothing to check.
                    if (array4.Count > 0 && array4.Count < array.Count)
                    {
                        priority = 0;
                        array3 = base.GetApplicableTeeth(array4, ref priority);
                    }
                    // If waxup generation is allowed and this is not the wizard pass, the full
                    // list is kept and only the priority drops to zero when every tooth sits in
                    // such a bridge. Otherwise the reduced list replaces it.
                    if (!Config.ApplicationSettings.ThimbleCrownForbidGenerateVirtualWaxup && this.CalculateApplicableTeethForWizard != true)
                    {
                        if (array4.Count == 0)
                        {
                            priority = 0;
                        }
                    }
                    else
                    {
                        array = array3;
                    }
                }
            }

            if (array == null || array.Count == 0)
            {
                return array;
            }

            // Goes backwards because teeth are removed by index while looping.
            for (int i = array.Count - 1; i >= 0; i--)
            {
                Tooth t = array[i];
                // Each tooth works on a copy, so one tooth's check cannot change the priority
                // shared by the list.
                int num6 = priority;
                if (this.IsApplicableTooth(t, tryTeeth, ref num6, ref anyHasHighPriority, ref bottomMissingCase, ref hasAnyWaxupOrWaxupRecoType, ref hasReconstructionTypePonticCrownMismatch) == false)
                {
                    array.RemoveAt(i);
                }
            }

            // Unless some tooth is a waxup or waxup reconstruction type, this setting drops the
            // priority to zero. The pontic/crown mismatch exception can keep it only when both of
            // its conditions are true.
            if (!hasAnyWaxupOrWaxupRecoType && Config.ApplicationSettings.VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypes && (hasReconstructionTypePonticCrownMismatch != true || Config.ApplicationSettings.VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypesExceptForReconstructionTypePonticCrownMismatch != true))
            {
                priority = 0;
            }
            // Priority survives only if some tooth earned high priority and no tooth lacks its
            // bottom part.
            if (!anyHasHighPriority || bottomMissingCase)
            {
                priority = 0;
            }

            if (this.CalculateApplicableTeethForWizard == true && array.Count > 0 && priority > 0)
            {
                List<Tooth> te = new List<Tooth>();
                List<Tooth> selectedTeeth = new List<Tooth>();

                bool flag = false;
                foreach (Tooth current in array)
                {
                    if (IsToothInApplicableToothCache(current))
                    {
                        flag = true;
                    }
                    if (current.IsLower == true)
                    {
                        te.Add(current);
                    }
                    else
                    {
                        selectedTeeth.Add(current);
                    }
                }
                // The split only happens when both jaws are present and no tooth is already in the
                // applicable tooth cache.
                if (te.Count > 0 && selectedTeeth.Count > 0 && flag != true)
                {
                    bool? flag5 = null;
                    int num7 = 0;
                    // Each recursive call gets teeth of one jaw only, so its own split below
                    // cannot run again and the recursion stops after one level.
                    List<Tooth> array9 = this.GetApplicableTeeth(te, ref num7);
                    int num8 = 0;
                    List<Tooth> array10 = this.GetApplicableTeeth(selectedTeeth, ref num8);
                    // An empty lower result points to the upper jaw, and an empty upper result to
                    // the lower jaw. If both are empty, the upper check runs last and wins.
                    if (array9 == null || array9.Count == 0)
                    {
                        flag5 = true;
                    }
                    if (array10 == null || array10.Count == 0)
                    {
                        flag5 = false;
                    }

                    // The jaw split only decides when the two priorities differ and at least one
                    // is positive. Then the jaw whose priority is zero or below loses: upper 5
                    // against lower 0 picks the upper teeth at priority 5. If both are positive
                    // and differ, the choice made from empty results above stands, or neither jaw
                    // is chosen. Equal priorities always keep both jaws.
                    if (num8 != num7 && (num8 > 0 || num7 > 0))
                    {
                        if (num8 <= 0)
                        {
                            flag5 = false;
                        }
                        else if (num7 <= 0)
                        {
                            flag5 = true;
                        }
                    }
                    else
                    {
                        // Equal priorities, or both zero or below, discard any choice made from
                        // empty results, so the mixed list and its priority are kept.
                        flag5 = null;
                    }

                    // True selects the upper (non-lower) teeth and false the lower teeth, each
                    // with the priority its own pass computed.
                    if (flag5.HasValue)
                    {
                        if (flag5.Value)
                        {
                            array = selectedTeeth;
                            priority = num8;
                        }
                        else
                        {
                            array = te;
                            priority = num7;
                        }
                    }
                }
            }
            return array;
        }

        /// <summary>
        /// A result of null means applicable, false means not applicable. Callers keep a tooth
        /// whenever the result is not false. The ref flags add up across calls for a whole tooth
        /// list, so this only ever sets them to true, apart from the restore below.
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
            // Kept so the early return below can undo changes made to the shared high-priority
            // flag during this call.
            bool previousAnyToothHasHighPriority = anyToothHasHighPriority;
            bool mockupToothOnly = Config.ApplicationSettings.VirtualWaxupBottomAllowOnlyForMockupTooth && t.ReconstructionType == ReconstructionType.MockTooth;
            bool mockupToothForbidden = t.ReconstructionType == ReconstructionType.MockTooth && !DentalProcessorDLL.MockupToothAllowed;
            if (t.ReconstructionType == ReconstructionType.VirtualGingiva || t.ReconstructionType == ReconstructionType.FrameworkGingiva)
            {
                return false;
            }
            if ((Config.ApplicationSettings.VirtualGingivaDesignModeDisabled && !mockupToothOnly) || mockupToothForbidden)
            {
                return null;
            }

            ToothPart partByType = t[ToothPartType.MergePartsResult];
            if (partByType != null)
            {
                hasAnyWaxupOrWaxupRecoType = true;
            }
            ToothPartTypeCollection inputParts = base.GetInputParts();

            ToothPartTypeCollection exceptTypes = ToothPartTypeCollection.MergedBridgesOrWaxups;
            ToothPartTypeCollection array = inputParts.Minus(exceptTypes);
            ToothPartTypeCollection exceptTypes2 = new ToothPartTypeCollection(ToothPartType.UpperJaw, ToothPartType.LowerJaw);
            ToothPartTypeCollection array3 = array.Minus(exceptTypes2);
            // The part to merge may be any input type except merged results and jaws, with the
            // library model always allowed as a candidate.
            ToothPart inputPartToMerge = t.GetPartByType(array3.Join(ToothPartType.LibraryModelWithoutDentalDB));
            if (inputPartToMerge != null)
            {
                if (inputPartToMerge.PartType == ToothPartType.Pontic || inputPartToMerge.PartType == ToothPartType.MatrixBottom)
                {
                    if (t.ReconstructionType == ReconstructionType.ImplantFramework || t.ReconstructionType == ReconstructionType.FrameworkSingle || t.ReconstructionType == ReconstructionType.FrameworkBridge || t.ReconstructionType == ReconstructionType.FrameworkBridgeSlave || t.ReconstructionType == ReconstructionType.MeshLineWorks)
                    {
                        if (t[ToothPartType.AbutmentBottom] != null || t[ToothPartType.Abutment] != null)
                        {
                            if (partByType == null && t[ToothPartType.Waxup] == null)
                            {
                                hasReconstructionTypePonticCrownMismatch = true;
                            }
                        }
                    }
                }
                bool flag2 = false;
                if (MergePartsToWaxupProcessor.IsPonticThatMustBemergedUsingVirtualWaxupScan(t))
                {
                    hasAnyWaxupOrWaxupRecoType = true;
                    anyToothHasHighPriority = true;
                    flag2 = true;
                }
                else if (t[ToothPartType.Waxup] != null || t[ToothPartType.Wax1] != null || t.ReconstructionType == ReconstructionType.PonticModifiedLike || t.ReconstructionType == ReconstructionType.PonticNoGingiva || t.ReconstructionType == ReconstructionType.ImplantOnly || t.ReconstructionType == ReconstructionType.MockTooth)
                {
                    hasAnyWaxupOrWaxupRecoType = true;
                }
                if (partByType != null)
                {
                    // An existing merge result made by another processor blocks this one.
                    if (!partByType.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
                    {
                        notApplicable = true;
                    }
                }
                else
                {
                    bool flag3 = t[ToothPartType.InlayCore] != null || t[ToothPartType.Interdent] != null;

                    VirtualGingivaDesignMode designMode = VirtualGingivaDesignHelper.GetDesignMode(t);
                    // Without a defined gingiva design mode there is nothing to merge into.
                    if (designMode == VirtualGingivaDesignMode.Undefined)
                    {
                        notApplicable = true;
                    }
                    else
                    {
                        bool flag4 = false;
                        ToothPart partByType2 = t[ToothPartType.Pontic];
                        if (partByType2 != null)
                        {
                            if (!ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ReconstructionType != ReconstructionType.LogicalObject && (t[ToothPartType.Abutment] != null || (t.ImplantTypeIsScrewRetained && t[ToothPartType.AbutmentBottom] != null)))
                            {
                                flag4 = true;
                            }
                            else if (t[ToothPartType.DesignInput] != null && t.ReconstructionType != ReconstructionType.Waxup)
                            {
                                flag4 = true;
                                if (t[ToothPartType.DesignInput] != null && t[ToothPartType.DesignInput].Teeth.Count == 1)
                                {
                                    anyToothHasHighPriority = true;
                                }
                            }
                        }
                        // A tooth connected to a neighbour, with an upper jaw, not a bridge and
                        // without an abutment, lacks the bottom the wax-up needs.
                        bool flag5 = (t.ConnectToDistalNeighbor || t.ConnectToMesialNeighbor) && t[ToothPartType.UpperJaw] != null && t.ReconstructionType != ReconstructionType.Bridge && t[ToothPartType.Abutment] == null;
                        ToothPart partByType3 = t.GetPartByType(ToothPartTypeCollection.ConnectingParts.Join(new ToothPartTypeCollection(ToothPartType.Interdent, ToothPartType.InlayCore)));

                        bool checkReconstructionType = partByType3 != null;
                        bool checkDesignModePriority = false;
                        if (partByType3 == null)
                        {
                            if ((flag4 || flag2) && flag5)
                            {
                                // This bail-out must not leave high priority set by the checks
                                // above for this tooth, so the value seen on entry is restored.
                                // The tooth then counts as a bottom-missing case.
                                anyToothHasHighPriority = previousAnyToothHasHighPriority;
                                bottomMissingCase = true;
                                return null;
                            }
                            if (flag4)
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

                        if (checkReconstructionType)
                        {
                            checkDesignModePriority = true;
                            if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
                            {
                                if (partByType3 != null || flag4)
                                {
                                    anyToothHasHighPriority = true;
                                }
                            }
                            else if ((partByType2 == null || !partByType2.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor))) && !hasReconstructionTypePonticCrownMismatch)
                            {
                                // Without an inlay core or interdent part, and without a
                                // connecting part or a design mode above block-out, the tooth is
                                // dropped and cannot earn design-mode priority.
                                if (!flag3 && (partByType3 == null || designMode <= VirtualGingivaDesignMode.AutomaticBlockOutMode))
                                {
                                    notApplicable = true;
                                    checkDesignModePriority = false;
                                }
                            }
                        }

                        if (checkDesignModePriority && (designMode > VirtualGingivaDesignMode.AutomaticSurfaceMode || flag3))
                        {
                            anyToothHasHighPriority = true;
                        }
                    }
                }

                // The bottom check needs an abutment bottom for screw-retained implants and an
                // abutment for other implant types with one. For conventional teeth that are not
                // pontics, implant-only or mockup teeth, it needs an abutment or a screw channel.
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

                if (!notApplicable)
                {
                    return null;
                }
            }
            return false;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool anyHasHighPriority = false;
            bool isBottomMissingCase = false;
            bool hasAnyWaxupOrWaxupRecoType = false;
            bool hasReconstructionTypePonticCrownMismatch = false;
            bool? isApplicable = this.IsApplicableTooth(t, tryTeeth, ref toothPriority, ref anyHasHighPriority, ref isBottomMissingCase, ref hasAnyWaxupOrWaxupRecoType, ref hasReconstructionTypePonticCrownMismatch);

            // Applicable teeth without high priority are raised to zero if negative. High priority
            // with a missing bottom is lowered to zero.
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

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection array = ToothPartTypeCollection.MergePartsProcessorInput;
            // The library model is added only when the setting allows it and it is missing, so
            // repeated calls never add it twice.
            if (Config.ApplicationSettings.VirtualWaxupAllowOnLibraryModel && !array.Contains(ToothPartType.LibraryModelWithoutDentalDB))
            {
                array.Add(ToothPartType.LibraryModelWithoutDentalDB);
            }
            return array;
        }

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

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // During a thimble crown merge pass no parts are forbidden.
            if (this.InThimbleCrownMergePassOfTeeth != null && this.InThimbleCrownMergePassOfTeeth.Count > 0)
            {
                return new ToothPartTypeCollection();
            }
            ToothPartTypeCollection toothPartTypeCollection = ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.ConnectionPart);

            // Unless waxup bottoms are allowed on bar designs, any bar part also blocks this
            // processor.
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

        public static RetVal AdaptPartToVirtualWaxupBottomLikeVirtualWaxup(ToothPart partToAdaptForExampleVirtualGingiva, bool? ThimbleCrownGingivaAdaptToCrownsQuestionAnswer, AsyncOperationWatchDog watchDog)
        {
            // A missing part or one without triangles gives INVALIDPARAM and nothing is adapted.
            if (partToAdaptForExampleVirtualGingiva != null && partToAdaptForExampleVirtualGingiva.TriangleCount != 0)
            {
                DentalConfig.ErrorReporting.AddSessionEvent("MergePartsToWaxupAdaptPartToVirtualWaxupBottomLikeVirtualWaxup(Part=" + partToAdaptForExampleVirtualGingiva.Name + ")");
                MergePartsToWaxupProcessor mergePartsToWaxupProcessor2;
                // The temporary processor is disposed on return, which also removes and disposes
                // its temporary prepared parts.
                using (mergePartsToWaxupProcessor2 = new MergePartsToWaxupProcessor())
                {
                    mergePartsToWaxupProcessor2.WatchDog = watchDog;

                    List<ToothPart> teethPartsToConsider = new List<ToothPart>();
                    teethPartsToConsider.Add(partToAdaptForExampleVirtualGingiva);
                    RetVal value = AddVirtualGingivasToMergedBridges(teethPartsToConsider, mergePartsToWaxupProcessor2, watchDog, null, ThimbleCrownGingivaAdaptToCrownsQuestionAnswer, true);
                    return value;
                }
            }
            return RetVal.INVALIDPARAM;
        }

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
            if (this.InThimbleCrownMergePassOfTeeth != null && this.InThimbleCrownMergePassOfTeeth.ContainsKey(t))
            {
                isInThimbleCrownMergePass = this.InThimbleCrownMergePassOfTeeth[t];
            }

            bool flag2 = false;
            // In a thimble crown merge pass the thimble crown shape replaces the matrix bottom or
            // pontic.
            if (isInThimbleCrownMergePass == true)
            {
                ToothPart thimbleCrownShapeToMerge = MergePartsProcessor.GetThimbleCrownShapeToMerge(t);
                if (thimbleCrownShapeToMerge != null)
                {
                    flag2 = true;
                    toothPart = thimbleCrownShapeToMerge;
                }
            }

            // Fallback order when nothing was chosen above: in-teeth, full anatomic crown,
            // modified gingiva, healing abutment, first then second linked restoration, then the
            // library model if allowed.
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

            // A part without a mesh gives null. Otherwise its transformation is applied to the
            // mesh before it is returned.
            if (toothPart.GetMesh() != null)
            {
                toothPart.ApplyTransformationToMesh();
                ToothPartTypeCollection pontics = ToothPartTypeCollection.Pontics;
                ToothPartType partType = toothPart.PartType;

                // Only part types other than pontics, Bligh pouches, connection parts and
                // retainers are reported as needing their mesh closed.
                out_parteedsToBeClosed = !pontics.Contains(partType) && toothPart.PartType != ToothPartType.TissuePreserved_BlighPouch && toothPart.PartType != ToothPartType.ConnectionPart && toothPart.PartType != ToothPartType.Retainer;
                // A thimble crown shape converted from a library model to a pontic is not reported
                // as needing closing.
                if (out_parteedsToBeClosed && flag2 && toothPart.GetProcessorsUsed(typeof(ConvertLibraryModelToPonticProcessor)))
                {
                    out_parteedsToBeClosed = false;
                }
                return toothPart;
            }
            return null;
        }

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
            // An existing merge result or waxup with triangles made by another processor means no
            // scan merge.
            if (toothPart != null && toothPart.TriangleCount > 0 && !toothPart.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)))
            {
                return false;
            }
            ToothPart toothPart2 = null;

            if (toothPart2 == null)
            {
                toothPart2 = t[ToothPartType.Retainer];
                if (toothPart2 == null)
                {
                    toothPart2 = t[ToothPartType.MatrixBottom];
                    if (toothPart2 == null)
                    {
                        toothPart2 = t[ToothPartType.InTeeth];
                        if (toothPart2 == null)
                        {
                            toothPart2 = t[ToothPartType.Pontic];
                            if (toothPart2 == null)
                            {
                                toothPart2 = t[ToothPartType.ModifiedGingiva];
                                if (toothPart2 == null)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            // With an abutment and not a plain pontic reconstruction (unless the implant is
            // screw-retained or has an abutment), a pontic or matrix bottom requires the scan
            // merge. So does a gingiva or in-teeth mesh that is pontic-like with a closed bottom.
            if (t[ToothPartType.AbutmentBottom] != null || t[ToothPartType.Abutment] != null)
            {
                ReconstructionTypeCollection pontics = ReconstructionTypeCollection.Pontics;
                ReconstructionType reconstructionType = t.ReconstructionType;
                if ((!pontics.Contains(reconstructionType) || t.ImplantTypeIsScrewRetained || t.ImplantTypeHasAbutment) && t.ReconstructionType != ReconstructionType.LogicalObject)
                {
                    if (t[ToothPartType.Pontic] != null || t[ToothPartType.MatrixBottom] != null)
                    {
                        return true;
                    }
                    if (toothPart2.PartType == ToothPartType.ModifiedGingiva || toothPart2.PartType == ToothPartType.InTeeth)
                    {
                        bool? flag = LoadToothmodelProcessor.IsPonticLikeMeshWithClosedBottom(toothPart2);
                        if (flag == true)
                        {
                            return true;
                        }
                    }
                }
            }
            // In the custom abutment workflow, an upper jaw with an inlay core and any mergeable
            // shape also requires it.
            if (Config.ApplicationSettings.VirtualWaxupRequiredInCustomAbutmentWorkflow && t[ToothPartType.UpperJaw] != null && t[ToothPartType.InlayCore] != null)
            {
                if (t[ToothPartType.Pontic] != null || t[ToothPartType.ModifiedGingiva] != null || t[ToothPartType.InTeeth] != null || t[ToothPartType.MatrixBottom] != null)
                {
                    return true;
                }
            }
            // Screw-retained implant substructures need it when the design input spans a different
            // tooth count or a connector exists.
            if (Config.ApplicationSettings.ImplantTypeSubstructureScanVirtualWaxupGenerationRequired && t.ImplantType == ImplantType.ScrewRetainedImplant && t[ToothPartType.Retainer] == null && toothPart2.PartType != ToothPartType.AnatomicAllCrowns)
            {
                ToothPart partByType = t[ToothPartType.DesignInput];
                if (partByType != null && (t[ToothPartType.Connector] != null || partByType.Teeth.Count != toothPart2.Teeth.Count))
                {
                    bool flag2 = false;
                    if (t[ToothPartType.InlayCore] != null)
                    {
                        // If any tooth of the design input has a thimble crown shape, the thimble
                        // crown merge handles it instead.
                        foreach (Tooth tooth in partByType.Teeth)
                        {
                            if (MergePartsProcessor.GetThimbleCrownShapeToMerge(tooth) != null)
                            {
                                flag2 = true;
                            }
                        }
                        if (flag2)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        protected void CleanupTemporaryPreparedParts()
        {
            // Locked so the dictionary is not read while another thread changes it.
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

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The base class is disposed even if the cleanup throws. The return still runs the
                // finally block, so the finalizer path below is skipped.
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
