/*
 * Builds the thimble part, which is the inner bottom of a crown placed over a thimble model. It
 * decides per tooth whether the step applies and along which axis, prepares and finalizes the
 * tooth's parts, and can fill in missing pontic settings from crowns of the same material. The
 * base crown-bottom processor drives the run and calls the overrides here, so the part-type lists,
 * the axis choice and the parameter map must stay consistent with what PrepareActionForTooth and
 * the parameter filling actually touch. GetApplicableTeeth and IsApplicableTooth filter first,
 * then the prepare and finalize hooks wrap the base construction for each tooth.
 */
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class ThimbleCrownBottomProcessor : CrownBottomProcessor
    {
        /// <summary>
        /// Part types this processor may change without producing them, returned as is by
        /// GetModifiedPartsIndirectly. It is built once in the constructor with duplicates removed.
        /// It covers the parts PrepareActionForTooth retypes or removes (crown, thimble bottom,
        /// retention bottom, other antagonist, pontic foot).
        /// </summary>
        public DentalData.ToothPartTypeCollection ModifiedPartsIndirectly;

        /// <summary>
        /// default constructor
        /// </summary>
        public ThimbleCrownBottomProcessor()
        {
            // Stays false until the last statement of the try block. If any step before it throws,
            // the finally block sees false, calls base.Dispose(true) and lets the exception
            // propagate.
            bool destructing = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.CrownBottomProcessorControl";
                // Module id is 0 when thimble superstructures are allowed, otherwise the fixed id
                // set below.
                m_DongleModuleID = 0;
                if (!DentalProcessorDLL.ThimbleSuperstructureAllowed)
                {
                    m_DongleModuleID = 9966;
                }
                ModifiedPartsIndirectly = (new DentalData.ToothPartTypeCollection(
                    DentalData.ToothPartType.Model_Crown,
                    DentalData.ToothPartType.Model_ThimbleBottom,
                    DentalData.ToothPartType.Model_Pontic_gitter,
                    DentalData.ToothPartType.Model_Pontic,
                    DentalData.ToothPartType.Model_RetentionBottom,
                    DentalData.ToothPartType.Model_OtherAntagonist,
                    DentalData.ToothPartType.Model_PonticFoot)).CreateListWithDuplicatesRemoved();
                destructing = true;
            }
            finally
            {
                if (!destructing)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Returns true only when all of these hold: the tooth has a thimble part, the maximum
        /// retention angle is defined, the extra block-out angle is nonzero, the retention-space
        /// flag is not -1 or the aligner value is above 0, and the part's "CementGapWasBlockedOut"
        /// mesh value is 0. Example: with an angle of 5, the flag at 0 and the mesh value 0, it
        /// returns true. Once the mesh value is 1, it returns false.
        /// </summary>
        public override bool CrownBottomProcessorNeedsToBeRunAgain(DentalData.Tooth t)
        {
            if (t == null)
            {
                return false;
            }
            DentalData.ToothPart part = t[GetCrownBottomType()];
            if (part != null)
            {
                // A tooth with no maximum retention angle defined is never rerun, whatever the
                // other values are.
                if (t.GetConstructionParamOrNullIfNotDefined(DentalData.ConstructionParam.RetentionSpaceMaximumAngle) == null)
                {
                    return false;
                }
                if (GetConstructionParam(t, AdditionalBlockOutAngleAfterCementGapParam()) != 0)
                {
                    if (GetConstructionParam(t, DentalData.ConstructionParam.RetentionSpaceToHaveBeenAddedDuringWaxUp) != -1 || GetConstructionParam(t, DentalData.ConstructionParam.ToothModifedByAlginerCT) > 0)
                    {
                        var cementGapAlreadyBlockedOut = part.GetMeshData_Int("CementGapWasBlockedOut");
                        if (cementGapAlreadyBlockedOut == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The thimble part is this processor's output. It is also the first source tried by
        /// AxisInsertionForTooth.
        /// </summary>
        public override DentalData.ToothPartType GetCrownBottomType()
        {
            return DentalData.ToothPartType.Model_Thimble;
        }

        /// <summary>
        /// The thimble model is the surface the bottom is built from. It matches GetInputParts and
        /// the test in IsApplicableTooth.
        /// </summary>
        public override DentalData.ToothPart GetPreparationPart(DentalData.Tooth t)
        {
            return t[DentalData.ToothPartType.Model_ThimbleModel];
        }
        public override DentalData.ToothPartTypeCollection GetRequiredParts()
        {
            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.Model_ThimbleModel, DentalData.ToothPartType.Model_Antagonist);
        }
        public override DentalData.ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new DentalData.ReconstructionTypeCollection();
        }
        public override DentalData.ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return null;
        }
        public override DentalData.ImplantTypeCollection GetForbiddenImplantTypes()
        {
            return null;
        }
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            return DentalData.ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances;
        }
        public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Adds the thimble-specific parameters to the base list and removes duplicates,
            // because the two lists may share entries.
            DentalData.ConstructionParamCollection paramsList = base.GetModifiedConstructionParameters();
            paramsList.AddRange(DentalData.ConstructionParamCollection.ThimbleCrownBottomParameters);
            paramsList.RemoveDuplictates();
            return paramsList;

        }
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.Model_Thimble);
        }
        public override DentalData.ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return this.ModifiedPartsIndirectly;
        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.Model_ThimbleModel);
        }
        /// <summary>
        /// Runs three checks in order. A NaN, infinite or zero insertion axis rejects the tooth at
        /// once. A definite false from the base rejects it. Otherwise the base result is passed
        /// through only if a thimble model exists. Example: if the base returns null and the
        /// thimble model is present, null is returned. If the thimble model is missing, false is
        /// returned.
        /// </summary>
        public override bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority)
        {
            var InsertionAxis = AxisInsertionForTooth(t);
            if (InsertionAxis.isNaN_Or_Infinity || InsertionAxis.isZeroVector)
            {
                return false;
            }
            var res = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if (res.HasValue && (!res.Value))
            {
                return false;
            }
            //Thimble Crown Processor may be run if the tooth has a ThimbleModel Part
            if (t[DentalData.ToothPartType.Model_ThimbleModel] != null)
            {
                return res;
            }
            return false;
        }

        /// <summary>
        /// Both margin-definition and bottom settings must be on, or an empty list is returned.
        /// When teeth are found and the wizard is not allowed, priority is set to 0 but the teeth
        /// are still returned. A null base result is passed back unchanged.
        /// </summary>
        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            if (DentalData.Config.ApplicationSettings.ThimbleCrownMarginDefinitionAllowed && DentalData.Config.ApplicationSettings.ThimbleCrownBottomAllowed)
            {
                var res = base.GetApplicableTeeth(tryTeeth, ref priority);
                if ((res != null) && (res.Count > 0))
                {
                    if (!DentalData.Config.ApplicationSettings.ThimbleCrownAllowInWizard)
                    {
                        priority = 0;
                    }
                    return res;
                }
                return res;
            }
            return new List<DentalData.Tooth>();
        }


        /// <summary>
        /// Tries three axes in order: the thimble part, then the thimble model, then the tooth. A
        /// part axis is skipped when it is NaN, infinite or zero. The tooth axis is returned
        /// without any check, so IsApplicableTooth still has to reject a bad result. On a rerun,
        /// the axis of the existing thimble wins over the model's axis.
        /// </summary>
        public override DentalBaseDotNet.Vec3 AxisInsertionForTooth(DentalData.Tooth t)
        {
            if (t == null)
            {
                return DentalBaseDotNet.Vec3.NaN;
            }
            DentalData.ToothPart supertructureBottomPart = t[DentalData.ToothPartType.Model_Thimble];
            if (supertructureBottomPart != null)
            {
                if ((!supertructureBottomPart.AxisOcclusal.isNaN_Or_Infinity) && (!supertructureBottomPart.AxisOcclusal.isZeroVector))
                {
                    return supertructureBottomPart.AxisOcclusal;
                }
            }
            supertructureBottomPart = t[DentalData.ToothPartType.Model_ThimbleModel];
            if (supertructureBottomPart != null)
            {
                if ((!supertructureBottomPart.AxisOcclusal.isNaN_Or_Infinity) && (!supertructureBottomPart.AxisOcclusal.isZeroVector))
                {
                    return supertructureBottomPart.AxisOcclusal;
                }
            }
            return t.AxisOcclusal;
        }
        /// <summary>
        /// Mirrors AxisInsertionForTooth: the axis goes back into the thimble, the first source it
        /// reads; the tooth's insertion axis stays.
        /// </summary>
        public override void SetAxisInsertion(DentalData.Tooth t, DentalBaseDotNet.Vec3 axis)
        {
            DentalData.ToothPart thimble = GetCrownBottom(t);
            if (thimble != null)
            {
                thimble.AxisOcclusal = axis;
            }
        }
        /// <summary>
        /// Runs before the base preparation. It makes sure one usable other-antagonist part exists,
        /// removes pontic feet, and afterwards turns a plain crown into a pontic when a hole can be
        /// opened in it.
        /// </summary>
        public override void PrepareActionForTooth(DentalData.Tooth tooth)
        {
            DentalData.ToothPart part = tooth[DentalData.ToothPartType.Model_OtherAntagonist];
            if (part != null)
            {
                // A part whose viewer object was disposed is removed and treated as missing, so a
                // replacement can be chosen below.
                if (part.IsDisposedViewerObject)
                {
                    part.RemovePart();
                    part = null;
                }
            }
            if (part == null)
            {
                // The thimble bottom is preferred, and the retention bottom is used only when
                // there is no thimble bottom. Only a pre-reduced part is retyped as other
                // antagonist and recolored. Any other part stays as it is.
                var inputPart = tooth[DentalData.ToothPartType.Model_ThimbleBottom];
                if (inputPart == null)
                {
                    inputPart = tooth[DentalData.ToothPartType.Model_RetentionBottom];
                }
                if (inputPart != null)
                {
                    if (LoadToothmodelProcessor.IsPrereducedThimbleCrown(inputPart) == true ||
                        LoadToothmodelProcessor.IsPrereducedRetention(inputPart) == true)
                    {
                        inputPart.PartType = DentalData.ToothPartType.Model_OtherAntagonist;
                        inputPart.SetColorAndOpacityByType();
                    }
                }
            }
            // Pontic feet are removed before the base preparation runs, on every tooth.
            tooth.RemovePartByType(DentalData.ToothPartType.Model_PonticFoot);
            base.PrepareActionForTooth(tooth);
            DentalData.ToothPart part2 = tooth[DentalData.ToothPartType.Model_Crown];
            if (part2 != null)
            {
                // Applies only when the tooth has no pontic or pontic-gitter part. The backup is
                // stored before any change, so undo can restore the crown even if it is retyped.
                if (tooth[DentalData.ToothPartType.Model_Pontic] == null && tooth[DentalData.ToothPartType.Model_Pontic_gitter] == null)
                {
                    UndoActionStoreBackupForAdditionalPartInExistingToothBackup(tooth, part2, false);
                    // The crown is marked as used by this processor and retyped only when opening
                    // the hole succeeds. On failure it stays a crown, though its backup has
                    // already been stored.
                    if (ConvertLibraryModelToPonticProcessor.OpenHoleForPonticToAnatomicCrown(part2) == true)
                    {
                        part2.SetProcessorsUsed(GetType());
                        part2.PartType = DentalData.ToothPartType.Model_Pontic;
                        part2.SetColorAndOpacityByType();
                    }
                }
            }
        }

        public override void FinalizeActionForTooth(DentalData.Tooth tooth)
        {
            // Base finalization runs first, so the crown bottom it leaves is the one whose
            // processor record is changed.
            base.FinalizeActionForTooth(tooth);
            DentalData.ToothPart bottomPart = GetCrownBottom(tooth);
            if (bottomPart != null)
            {
                // When the setting is on, the freeform virtual wax-up base processor is cleared
                // from the bottom part's processors-used record. That step is then no longer
                // recorded as applied to this part.
                if (DentalData.Config.ApplicationSettings.ThimbleCrownBottomTriggerFreeformVirtualGingivaAgain)
                {
                    bottomPart.ClearProcessorsUsed(typeof(FreeformVirtualWaxUpBaseProcessor));
                }
            }
        }
        public override bool ReadaptModels(DentalData.Tooth tooth, bool markerIsUpToDate, bool IsTemporaryProcessorSoDontStoreBackupsAtAll)
        {
            return base.ReadaptModels(tooth, markerIsUpToDate, IsTemporaryProcessorSoDontStoreBackupsAtAll);
        }
        /// <summary>
        /// Always false, so this processor never offers minimum-thickness generation.
        /// </summary>
        public override bool MayGenerateMinThickness
        {
            get
            {
                return (false);
            }
        }
        /// <summary>
        /// The crown-border getters here point the base border logic at the thimble-specific
        /// parameters instead of its own.
        /// </summary>
        public override DentalData.ConstructionParam CrownBorderHorizontalSizeParam()
        {
            return DentalData.ConstructionParam.ThimbleCrownBorderHorizontalSize;
        }
        public override DentalData.ConstructionParam CrownBorderVerticalSizeParam()
        {
            return DentalData.ConstructionParam.ThimbleCrownBorderVerticalSize;
        }
        public override DentalData.ConstructionParam CrownBorderAngledSizeParam()
        {
            return DentalData.ConstructionParam.ThimbleCrownBorderAngledSize;
        }
        public override DentalData.ConstructionParam CrownBorderAngleParam()
        {
            return DentalData.ConstructionParam.ThimbleCrownBorderAngle;
        }

        /// <summary>
        /// Fills in crown parameters that are unset on pontic teeth by copying them from crowns of
        /// the same material, nearest along the jaw first, and then runs the base step. The base
        /// receives the original argument, which may be null, not the fallback list used here.
        /// </summary>
        public override void DerivedProcessorGenerateMissingConstructionParams(List<DentalData.Tooth> Teeth)
        {
            if (DentalData.Config.ApplicationSettings.ThimbleCrownBottomFetchMissingPonticParametersFromCrowns)
            {
                // carry crown cementgap etc to be set param for pontic from thimble crown instead of what ponticprocc would set as default values
                var tees = Teeth;
                if (tees == null)
                {
                    // A null argument falls back to the applicable teeth, and those serve both as
                    // the pontics to fill and as the crowns to copy from.
                    tees = ApplicableTeeth;
                }
                // In this map each key is a base (pontic) parameter and each value is the matching
                // crown parameter, as the loop below reads them.
                var paramDict = DerivedProcessorConstructionParamDictionary;
                if (DentalData.Config.ApplicationSettings.ThimbleCrownBottomFetchMissingPonticParametersFromCrownsAlsoMinThickness)
                {
                    var minThickessParams = DentalData.ConstructionParamCollection.ThimbleCrownMinThicknessParametersConvertedToBaseParameters;
                    // The maps are merged only when both are non-empty. Min-thickness entries are
                    // copied last, so they override the same key. Example: if both maps hold a key
                    // A, the min-thickness target for A is kept.
                    if (minThickessParams.Count > 0 && paramDict.Count > 0)
                    {
                        //merge param dict
                        var newparamDict = new Dictionary<DentalData.ConstructionParam, DentalData.ConstructionParam>();
                        foreach (var kvk in paramDict)
                        {
                            var from = kvk.Key;
                            var to = kvk.Value;

                            newparamDict[from] = to;
                        }
                        foreach (var kvk in minThickessParams)
                        {
                            var from = kvk.Key;
                            var to = kvk.Value;
                            newparamDict[from] = to;
                        }
                        paramDict = newparamDict;
                    }
                }
                foreach (var t in tees)
                {
                    // Only pontic teeth, meaning the pontic collection or anatomical pontics, are
                    // filled. All other teeth are skipped.
                    if ((!DentalData.ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
                        && (!(t.ReconstructionType == DentalData.ReconstructionType.AnatomicalPontic)))
                    {
                        continue;
                    }
                    foreach (var cpFromPonticParamKVP in paramDict.Keys)
                    {
                        var cpPonticParam = cpFromPonticParamKVP;
                        var cpCrownParam = paramDict[cpPonticParam];
                        // When a key maps to itself there is nothing to copy, so that entry is
                        // skipped.
                        if (cpPonticParam != cpCrownParam)//in this case there is no need for attempting to grab the param from another crown
                        {
                            var defaultParamCrown = t.GetConstructionParamIfSet(cpCrownParam, false);
                            // Only a crown parameter that is not already set on the pontic is
                            // filled. Explicit values are never overwritten.
                            if (defaultParamCrown.HasValue == false)
                            {
                                //if there is no direct neighbour thimble crown, search along the jaw toward all crowns with the same material. search for the first tooth with the wanted defaultparam set
                                var thimbleCrownsWithSameMaterial = new List<DentalData.Tooth>();
                                foreach (var crownOrStump in tees)
                                {
                                    // Sources are crowns, slit shields and conical crowns. A
                                    // candidate matches when its thimble-crown material is
                                    // non-blank and equal to the pontic's. When the pontic's
                                    // thimble-crown material is blank, a candidate also matches
                                    // when the general materials are equal.
                                    if (DentalData.ReconstructionTypeCollection.Crowns.Contains(crownOrStump.ReconstructionType) || (crownOrStump.ReconstructionType == DentalData.ReconstructionType.SlitShield) || (crownOrStump.ReconstructionType == DentalData.ReconstructionType.ConicalCrown))
                                    {
                                        if ((!string.IsNullOrWhiteSpace(crownOrStump.MaterialThimbleCrown) && (crownOrStump.MaterialThimbleCrown == t.MaterialThimbleCrown)) || (string.IsNullOrWhiteSpace(t.MaterialThimbleCrown) && (crownOrStump.Material == t.Material)))
                                        {
                                            thimbleCrownsWithSameMaterial.Add(crownOrStump);
                                        }
                                    }
                                }
                                if (thimbleCrownsWithSameMaterial.Count > 0)
                                {
                                    // The candidates are sorted by distance from the pontic's
                                    // tooth number along the jaw, so each pass below copies from
                                    // the nearest match. The list is rebuilt for every parameter
                                    // of every pontic.
                                    DentalData.ToothSorter.SortTeethByDistanceToGivenToothNumberAlongJaw(thimbleCrownsWithSameMaterial, t.ToothNumber);
                                    {
                                        var debugConfigParam = DentalData.Config.ApplicationSettings.DebugConstructionParamBackups;
                                        // Debug parameter backups are turned off while values are
                                        // copied. The finally block restores the earlier setting
                                        // even if a copy throws.
                                        DentalData.Config.ApplicationSettings.DebugConstructionParamBackups = false;
                                        try
                                        {

                                            var readWithValue = false;
                                            // The first pass takes the crown parameter from the
                                            // nearest candidate that has it explicitly set. Its
                                            // minimum and maximum are copied too. Example: if
                                            // pontic 12 has crowns 11 and 14 and only 14 has the
                                            // value set, it comes from 14.
                                            foreach (var thimbleCrown in thimbleCrownsWithSameMaterial)
                                            {
                                                var defaultParamValue = thimbleCrown.GetConstructionParamIfSet(cpCrownParam, false);
                                                if (defaultParamValue.HasValue)
                                                {
                                                    DentalConfig.ErrorReporting.AddSessionEvent("ThimbleCrownBottomFetchMissingPonticParameter(TargetTooth=" + t.ToothNumber.ToString() + ", SourceTooth=" + thimbleCrown.ToothNumber.ToString() + ", cpThimble=" + cpCrownParam.ToString() + ")");
                                                    readWithValue = true;

                                                    t.SetConstructionParam(cpCrownParam, defaultParamValue);
                                                    t.SetConstructionParamMinimum(cpCrownParam, thimbleCrown.GetConstructionParamMinimumOrNaN(cpCrownParam));
                                                    t.SetConstructionParamMaximum(cpCrownParam, thimbleCrown.GetConstructionParamMaximumOrNaN(cpCrownParam));
                                                    break;
                                                }
                                            }
                                            if (!readWithValue)
                                            {
                                                // The second pass runs only if nothing was found. It
                                                // accepts any defined value that is not NaN,
                                                // including defaults, from the nearest candidate.
                                                foreach (var thimbleCrown in thimbleCrownsWithSameMaterial)
                                                {
                                                    //fallback to any value that is known
                                                    var defaultParamValue = thimbleCrown.GetConstructionParamOrNullIfNotDefined(cpCrownParam);
                                                    {
                                                        if ((defaultParamValue.HasValue) && (!double.IsNaN(defaultParamValue.Value)))
                                                        {
                                                            DentalConfig.ErrorReporting.AddSessionEvent("ThimbleCrownBottomFetchMissingPonticParameter(TargetTooth=" + t.ToothNumber.ToString() + ", SourceTooth=" + thimbleCrown.ToothNumber.ToString() + ", cpThimble=" + cpCrownParam.ToString() + "(defaultparameter))");
                                                            readWithValue = true;
                                                            t.SetConstructionParam(cpCrownParam, defaultParamValue);
                                                            t.SetConstructionParamMinimum(cpCrownParam, thimbleCrown.GetConstructionParamMinimumOrNaN(cpCrownParam));
                                                            t.SetConstructionParamMaximum(cpCrownParam, thimbleCrown.GetConstructionParamMaximumOrNaN(cpCrownParam));
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            // The third pass reads the base parameter of the
                                            // candidate instead, and stores it under the crown
                                            // parameter together with the base parameter's minimum
                                            // and maximum. If all three passes fail, the parameter
                                            // stays unset.
                                            if (!readWithValue)
                                            {
                                                //fallback as last option if there was no param set with default
                                                foreach (var thimbleCrown in thimbleCrownsWithSameMaterial)
                                                {
                                                    var baseParamValue = thimbleCrown.GetConstructionParamIfSet(cpPonticParam, false);
                                                    if (baseParamValue.HasValue)
                                                    {
                                                        DentalConfig.ErrorReporting.AddSessionEvent("ThimbleCrownBottomFetchMissingPonticParameter(TargetTooth=" + t.ToothNumber.ToString() + ", SourceTooth=" + thimbleCrown.ToothNumber.ToString() + ", cpThimble=" + cpCrownParam.ToString() + ", cpBase=" + cpPonticParam.ToString() + ")");
                                                        readWithValue = true;
                                                        t.SetConstructionParam(cpCrownParam, baseParamValue);
                                                        t.SetConstructionParamMinimum(cpCrownParam, thimbleCrown.GetConstructionParamMinimumOrNaN(cpPonticParam));
                                                        t.SetConstructionParamMaximum(cpCrownParam, thimbleCrown.GetConstructionParamMaximumOrNaN(cpPonticParam));
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            DentalData.Config.ApplicationSettings.DebugConstructionParamBackups = debugConfigParam;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            base.DerivedProcessorGenerateMissingConstructionParams(Teeth);
        }
        /// <summary>
        /// Supplies the base-to-crown parameter map used above. The same static collection is
        /// returned on every call, and it may be merged with the min-thickness map when that
        /// setting is on.
        /// </summary>
        public override IReadOnlyDictionary<DentalData.ConstructionParam, DentalData.ConstructionParam> DerivedProcessorConstructionParamDictionary
        {
            get
            {
                var paramDict = DentalData.ConstructionParamCollection.ThimbleCrownBottomParametersConvertedToBaseParameters;
                return paramDict;
            }
        }
    }
}
