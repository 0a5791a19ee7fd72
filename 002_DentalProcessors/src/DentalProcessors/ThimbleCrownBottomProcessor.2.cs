/*
 * Builds the bottom of thimble crowns on top of the base crown bottom processor. The overrides
 * declare which parts and reconstruction types the processor needs, forbids or changes. They also
 * decide whether a tooth's existing bottom must be rebuilt. Before the base action runs,
 * PrepareActionForTooth turns a pre-reduced core or tooth into the thimble input and drops any
 * CrownBottom part. It then reclassifies a lone waxup as a bridge. FinalizeActionForTooth can
 * clear the free-form wax-up processor from the new bottom's used record. Missing thimble
 * parameters on pontic or thimble teeth are copied from the nearest matching crown before the base
 * parameter generation runs.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalProcessors.ModelSegmentationCutControllerHelper;

namespace DentalProcessors
{
    public class ThimbleCrownBottomProcessor : CrownBottomProcessor
    {
        public ToothPartTypeCollection ModifiedPartsIndirectly;

        /// <summary>
        /// If anything in the body throws, flag stays false and the finally block disposes the
        /// half-built processor.
        /// </summary>
        public ThimbleCrownBottomProcessor()
        {
            bool flag = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
                m_DongleModuleID = 0;
                // The dongle module id stays 0 while thimble superstructures are allowed and is
                // set to 9966 otherwise.
                if (!DentalProcessorDLL.ThimbleSuperstructureAllowed)
                {
                    m_DongleModuleID = 9966;
                }

                // Duplicates are removed once here, and GetModifiedPartsIndirectly hands out this
                // same instance to every caller.
                ModifiedPartsIndirectly =
                    new ToothPartTypeCollection(ToothPartType.Waxup, ToothPartType.Core, ToothPartType.Crown,
                        ToothPartType.Tooth, ToothPartType.ThimbleInput, ToothPartType.CrownBottom)
                        .CreateListWithDuplicatesRemoved();
                GC.KeepAlive(this);
                flag = true;
            }
            finally
            {
                if (flag == false)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Returns true only when the tooth has a thimble crown bottom, a defined width parameter
        /// and a nonzero rounded margin. Blockout mode must also differ from -1, or
        /// keep-additional-wax must be above 0. Finally, the bottom's mesh must record
        /// CementGapWasBlockedOut as 0.
        /// </summary>
        public override bool CrownBottomProcessorNeedsToBeRunAgain(Tooth t)
        {
            if (t == null)
            {
                return false;
            }
            ToothPart cb = t[GetCrownBottomType()];

            if (cb != null)
            {
                double? width = t.GetConstructionParamOrNullIfNotDefined(ConstructionParam.ThimbleCrownBottom_Width);
                // Without a defined width the bottom was not built with thimble parameters, so no
                // rerun is requested.
                if (width == null)
                {
                    GC.KeepAlive(this);
                    return false;
                }
                if (GetConstructionParam(t, ConstructionParam.ThimbleCrownBottom_RoundedMargin) != 0)
                {
                    if (GetConstructionParam(t, ConstructionParam.BlockoutMode) != -1 ||
                        GetConstructionParam(t, ConstructionParam.ThimbleCrownBottom_KeepAdditionalWax) > 0)
                    {
                        // A missing mesh entry reads as -1 and so never triggers a rerun; only an
                        // explicit 0 does.
                        int val = cb.GetMeshData_Int("CementGapWasBlockedOut") ?? -1;
                        if (val == 0)
                        {
                            GC.KeepAlive(this);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public override ToothPartType GetCrownBottomType()
        {
            return ToothPartType.ThimbleCrownBottom;
        }

        /// <summary>
        /// The preparation is taken from the thimble-crown-with-new-bottom input rather than from
        /// the tooth or core part.
        /// </summary>
        public override ToothPart GetPreparationPart(Tooth t)
        {
            ToothPart preparationPart = t[ToothPartType.ThimbleCrownWithNewBottomInput];
            GC.KeepAlive(this);
            return preparationPart;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            // Both the thimble input with new bottom and the retention part must be present for a
            // tooth to qualify.
            ToothPartTypeCollection list = new ToothPartTypeCollection(ToothPartType.ThimbleCrownWithNewBottomInput,
                ToothPartType.Retention);
            GC.KeepAlive(this);
            return list;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // An empty collection forbids no reconstruction type.
            return new ReconstructionTypeCollection();
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }

        public override ImplantTypeCollection GetForbiddenImplantTypes()
        {
            return null;
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection list = ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances;
            GC.KeepAlive(this);
            return list;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Base parameters come first, then the thimble crown bottom set is appended, and
            // duplicates are removed so a parameter listed in both appears once.
            ConstructionParamCollection list = base.GetModifiedConstructionParameters();
            list.AddRange(ConstructionParamCollection.ThimbleCrownBottomParameters);
            list.RemoveDuplictates();
            GC.KeepAlive(this);
            return list;
        }

        /// <summary>
        /// Only the thimble crown bottom is changed directly; the other affected part types are
        /// reported through ModifiedPartsIndirectly.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ThimbleCrownBottom);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return ModifiedPartsIndirectly;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ThimbleCrownWithNewBottomInput);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Both thimble margin definition and thimble crown bottom must be enabled; otherwise
            // an empty list is returned and priority is left as the caller passed it.
            if (Config.ApplicationSettings.ThimbleCrownMarginDefinitionAllowed &&
                Config.ApplicationSettings.ThimbleCrownBottomAllowed)
            {
                List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);
                if (result != null)
                {
                    if (result.Count > 0)
                    {
                        // When the wizard may not offer thimble crowns, a non-empty result still
                        // comes back but with priority forced to 0.
                        if (!Config.ApplicationSettings.ThimbleCrownAllowInWizard)
                        {
                            priority = 0;
                        }
                    }
                }

                GC.KeepAlive(this);
                return result;
            }

            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override void PrepareActionForTooth(Tooth tooth)
        {
            ToothPart thimblePart = tooth[ToothPartType.ThimbleInput];
            // A thimble input whose viewer object is already disposed is removed first and then
            // treated as missing, so it can be rebuilt from the core or tooth.
            if (thimblePart != null &&
                thimblePart.IsDisposedViewerObject)
            {
                thimblePart.RemovePart();
                thimblePart = null;
            }

            if (thimblePart == null)
            {
                // The core part is preferred and the tooth part is the fallback; only a part
                // flagged as pre-reduced thimble crown or pre-reduced retention is reclassified.
                ToothPart inputPart = tooth[ToothPartType.Core] ?? tooth[ToothPartType.Tooth];
                if (inputPart != null)
                {
                    if (LoadToothmodelProcessor.IsPrereducedThimbleCrown(inputPart) == true ||
                        LoadToothmodelProcessor.IsPrereducedRetention(inputPart) == true)
                    {
                        // The part is retyped in place rather than copied, and its colour and
                        // opacity are refreshed to match the new type.
                        inputPart.PartType = ToothPartType.ThimbleInput;
                        inputPart.SetColorAndOpacityByType();
                    }
                }
            }

            // Any existing CrownBottom is dropped before the base action so that it does not
            // compete with the thimble crown bottom.
            tooth.RemovePartByType(ToothPartType.CrownBottom);

            base.PrepareActionForTooth(tooth);
            ToothPart Waxup = tooth[ToothPartType.Waxup];
            // A waxup is only converted when the tooth has neither bridge nor crown. A backup of
            // it is stored first so the change can be undone.
            if (Waxup != null && tooth[ToothPartType.Bridge] == null && tooth[ToothPartType.Crown] == null)
            {
                UndoActionStoreBackupForAdditionalPartInExistingToothBackup(tooth, Waxup, false);
                // Only when opening the pontic hole succeeds is the waxup marked as used by this
                // processor's runtime type and retyped as a bridge.
                if (ConvertLibraryModelToPonticProcessor.OpenHoleForPonticToAnatomicCrown(Waxup) == true)
                {
                    Waxup.SetProcessorsUsed(GetType());
                    Waxup.PartType = ToothPartType.Bridge;
                    Waxup.SetColorAndOpacityByType();
                }
            }

            GC.KeepAlive(this);
        }

        public override void FinalizeActionForTooth(Tooth tooth)
        {
            base.FinalizeActionForTooth(tooth);
            // Runs after the base finalisation, so the crown bottom examined is the one just
            // produced.
            ToothPart cb = GetCrownBottom(tooth);
            if (cb != null)
                if (Config.ApplicationSettings.ThimbleCrownBottomTriggerFreeformVirtualGingivaAgain)
                {
                    // With the setting on, FreeformVirtualWaxUpBaseProcessor is removed from the
                    // bottom's processors-used record.
                    cb.ClearProcessorsUsed(typeof(FreeformVirtualWaxUpBaseProcessor));
                }

            GC.KeepAlive(this);
        }

        public override bool ReadaptModels(Tooth tooth, bool markerIsUpToDate, bool IsTemporaryProcessorSoDontStoreBackupsAtAll)
        {
            return base.ReadaptModels(tooth, markerIsUpToDate, IsTemporaryProcessorSoDontStoreBackupsAtAll);
        }

        public override bool MayGenerateMinThickness
        {
            // This processor never reports that it may generate minimum thickness.
            get { return false; }
        }

        /// <summary>
        /// Each crown border getter points the base border logic at the thimble-specific parameter
        /// instead of the crown one.
        /// </summary>
        public override ConstructionParam CrownBorderHorizontalSizeParam() { return ConstructionParam.ThimbleCrownBottom_CrownBorderHorizontalSize; }
        public override ConstructionParam CrownBorderVerticalSizeParam() { return ConstructionParam.ThimbleCrownBottom_CrownBorderVerticalSize; }
        public override ConstructionParam CrownBorderAngledSizeParam() { return ConstructionParam.ThimbleCrownBottom_CrownBorderAngledSize; }
        public override ConstructionParam CrownBorderAngleParam() { return ConstructionParam.ThimbleCrownBottom_CrownBorderAngle; }

        /// <summary>
        /// With the fetch setting on, thimble parameters still unset on pontic or thimble teeth are
        /// filled from matching crown, anatomic or core teeth. The nearest matching tooth along the
        /// jaw wins. The base generation always runs last, whether or not anything was copied.
        /// </summary>
        public override void DerivedProcessorGenerateMissingConstructionParams(List<Tooth> Teeth)
        {
            // get general data from Pontic:
            if (Config.ApplicationSettings.ThimbleCrownBottomFetchMissingPonticParametersFromCrowns)
            {
                // A null tooth list falls back to the processor's applicable teeth.
                List<Tooth> ToothList = Teeth ?? ApplicableTeeth;

                // Parameter mapping from Pontic to the thimbleCrown.
                IReadOnlyDictionary<ConstructionParam, ConstructionParam> cpDictionary = DerivedProcessorConstructionParamDictionary;
                if (Config.ApplicationSettings.ThimbleCrownBottomFetchMissingPonticParametersFromCrownsAlsoMinThickness)
                {
                    IReadOnlyDictionary<ConstructionParam, ConstructionParam> MinThickDict = ConstructionParamCollection.ThimbleCrownMinThicknessParametersConvertedToBaseParameters;
                    // Merging only happens when both maps are non-empty. The min-thickness entries
                    // are written second, so they override any shared key.
                    if (MinThickDict.Count > 0 && cpDictionary.Count > 0)
                    {
                        Dictionary<ConstructionParam, ConstructionParam> tmp = new Dictionary<ConstructionParam, ConstructionParam>();
                        foreach (var v in cpDictionary)
                        {
                            ConstructionParam key = v.Key, value = v.Value;
                            tmp[key] = value;
                        }
                        foreach (var v in MinThickDict)
                        {
                            ConstructionParam key = v.Key, value = v.Value;
                            tmp[key] = value;
                        }
                        cpDictionary = tmp;
                    }
                }

                // 1. iterate over all crowns for each target bridge.
                foreach (Tooth bridge in ToothList)
                {
                    // Only pontic and thimble teeth are targets; every other reconstruction type
                    // is skipped.
                    if (!ReconstructionTypeCollection.Pontics.Contains(bridge.ReconstructionType) && bridge.ReconstructionType != ReconstructionType.Thimble)
                    {
                        continue;
                    }

                    // for all possible construction params
                    foreach (ConstructionParam cpBridge in cpDictionary.Keys)
                    {
                        ConstructionParam cpThimble = cpDictionary[cpBridge];
                        // An entry mapping a parameter to itself is skipped, since the target
                        // would copy the same parameter it lacks.
                        if (cpBridge != cpThimble)
                        {
                            // Only a parameter not explicitly set on the target is filled; an
                            // explicit value, even one equal to the default, is kept.
                            if (bridge.GetConstructionParamIfSet(cpThimble) == null)
                            {
                                List<Tooth> toothCandidateList = new List<Tooth>();
                                foreach (Tooth candidate in ToothList)
                                {
                                    if (ReconstructionTypeCollection.Crowns.Contains(candidate.ReconstructionType) || candidate.ReconstructionType == ReconstructionType.Anatomic || candidate.ReconstructionType == ReconstructionType.Core)
                                    {
                                        // A candidate matches on a non-blank thimble crown
                                        // material equal to the target's. If the target has no
                                        // thimble crown material, it matches on the plain material
                                        // instead.
                                        if ((!string.IsNullOrWhiteSpace(candidate.MaterialThimbleCrown) && candidate.MaterialThimbleCrown == bridge.MaterialThimbleCrown) ||
                                            (string.IsNullOrWhiteSpace(bridge.MaterialThimbleCrown) && candidate.Material == bridge.Material))
                                        {
                                            toothCandidateList.Add(candidate);
                                        }
                                    }
                                }

                                if (toothCandidateList.Count > 0)
                                {
                                    // Sorting by distance along the jaw means each pass below
                                    // takes the nearest candidate that has a value.
                                    ToothSorter.SortTeethByDistanceToGivenToothNumberAlongJaw(toothCandidateList, bridge.ToothNumber);
                                    bool debugState = Config.ApplicationSettings.DebugConstructionParamBackups;
                                    // Debug backups for construction parameters are switched off
                                    // while copying and restored in the finally block, even if an
                                    // exception occurs.
                                    Config.ApplicationSettings.DebugConstructionParamBackups = false;
                                    try
                                    {
                                        bool bDone = false;
                                        // First pass copies an explicitly set thimble parameter
                                        // together with that candidate's minimum and maximum,
                                        // which may be NaN.
                                        foreach (Tooth candidate in toothCandidateList)
                                        {
                                            double? cand = candidate.GetConstructionParamIfSet(cpThimble);
                                            if (cand != null)
                                            {
                                                ErrorReporting.AddSessionEvent("ThimbleCrownBottomFetchMissingPonticParameter(TargetTooth=" + bridge.ToothNumber +
                                                                               ", SourceTooth=" + candidate.ToothNumber + ", cpThimble=" + cpThimble + ")");
                                                bDone = true;
                                                bridge.SetConstructionParam(cpThimble, cand);

                                                bridge.SetConstructionParamMinimum(cpThimble, candidate.GetConstructionParamMinimumOrNaN(cpThimble));
                                                bridge.SetConstructionParamMaximum(cpThimble, candidate.GetConstructionParamMaximumOrNaN(cpThimble));
                                                break;
                                            }
                                        }
                                        if (!bDone)
                                        {
                                            // 2. try default value from candidates with value:
                                            foreach (Tooth candidate in toothCandidateList)
                                            {
                                                double? v = candidate.GetConstructionParamOrNullIfNotDefined(cpThimble);
                                                if (v != null && !double.IsNaN(v.Value))
                                                {
                                                    ErrorReporting.AddSessionEvent("ThimbleCrownBottomFetchMissingPonticParameter(TargetTooth=" + bridge.ToothNumber +
                                                                                   ", SourceTooth=" + candidate.ToothNumber + ", cpThimble=" + cpThimble + "(defaultparameter))");
                                                    bDone = true;
                                                    bridge.SetConstructionParam(cpThimble, v);

                                                    bridge.SetConstructionParamMinimum(cpThimble, candidate.GetConstructionParamMinimumOrNaN(cpThimble));
                                                    bridge.SetConstructionParamMaximum(cpThimble, candidate.GetConstructionParamMaximumOrNaN(cpThimble));
                                                    break;
                                                }
                                            }
                                            if (!bDone)
                                            {
                                                // 3. try base Parameters
                                                foreach (Tooth candidate in toothCandidateList)
                                                {
                                                    double? candBase = candidate.GetConstructionParamIfSet(cpBridge);
                                                    if (candBase != null)
                                                    {
                                                        ErrorReporting.AddSessionEvent("ThimbleCrownBottomFetchMissingPonticParameter(TargetTooth=" + bridge.ToothNumber +
                                                                                       ", SourceTooth=" + candidate.ToothNumber + ", cpThimble=" + cpThimble + ", cpBase=" + cpBridge + ")");
                                                        bDone = true;
                                                        bridge.SetConstructionParam(cpThimble, candBase);

                                                        bridge.SetConstructionParamMinimum(cpThimble, candidate.GetConstructionParamMinimumOrNaN(cpBridge));
                                                        bridge.SetConstructionParamMaximum(cpThimble, candidate.GetConstructionParamMaximumOrNaN(cpBridge));
                                                        break;
                                                    }
                                                }
                                            }

                                        }
                                    }
                                    finally
                                    {
                                        Config.ApplicationSettings.DebugConstructionParamBackups = debugState;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            base.DerivedProcessorGenerateMissingConstructionParams(Teeth);
        }

        public override IReadOnlyDictionary<ConstructionParam, ConstructionParam> DerivedProcessorConstructionParamDictionary
        {
            get
            {
                // Returns the shared mapping from the collection as is.
                IReadOnlyDictionary<ConstructionParam, ConstructionParam> tmp = ConstructionParamCollection.ThimbleCrownBottomParametersConvertedToBaseParameters;
                GC.KeepAlive(this);
                return tmp;
            }
        }
    }
}
