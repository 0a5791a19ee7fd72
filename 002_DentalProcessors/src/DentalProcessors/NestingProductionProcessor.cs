/*
 * Picks which part of a case is nested into a production blank and milled next.
 * GetInputPartsDependingOnProduceAbutmentsOnlyMode turns the blank type mode into accepted part
 * types, which GetPossiblePartsToProduce uses to collect candidate parts tooth by tooth.
 * GetNextSuggestedPartToProduce then ranks those candidates by mesh data flags on the part and its
 * blank; the two Mark methods set or clear these flags. PartToProduce runs the ranking once per
 * processor and caches the result, and TeethToProduce and ProductionBlankOfPartToProduce read
 * through that cache. AbutmentNestingProductionProcessor reuses all of this with the mode set to
 * Abutments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using DentalNesting;

namespace DentalProcessors
{
    /// <summary>
    /// Selects and hands over a part but declares no modified parts, so GetModifiedParts returns an
    /// empty collection.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions]
    public class NestingProductionProcessor : IProcessor
    {
        public NestingProductionProcessor()
        {
            MultithreadAction = false;
            ControlTypeName = "DentalProcessorControls.NestingProductionProcessorControl";

            ModifiesOnlyOnePart = false;
            JawMovementAllowed = false;
            m_DongleModuleID = 3;

            // Subclasses overwrite this default in their own constructor body, which runs after
            // this one.
            ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.All;
        }

        /// <summary>
        /// Flag-style mode. A null value is read as Standard when input parts are chosen, but as
        /// None when the premill abutment fallback in GetPossiblePartsToProduce is checked.
        /// </summary>
        public ProductionBlankTypeMode? ProductionBlankTypeMode;

        public bool? SkipAllAnswer;

        /// <summary>
        /// Set on the first successful lookup in PartToProduce and read on every later one; once
        /// set, a lost or disposed target stops the processor instead of starting a new search.
        /// </summary>
        private WeakReferenceT<ToothPart> _mergedPartRef = null;

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Teeth without reconstruction and premill abutment reconstructions are excluded from
            // this processor.
            return ReconstructionTypeCollection.TeethWithoutReconstruction.Join(ReconstructionType.PremillAbutment);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode);
        }

        /// <summary>
        /// Maps the mode bits to input part types. Both bits give crown and bridge substitutes plus
        /// model and master model premill abutments. Standard alone gives only the substitutes.
        /// Abutments alone gives the two abutment types, extended by Stumpf and Zementierhilfe when
        /// premill abutments are allowed in the settings. Neither bit gives an empty collection.
        /// </summary>
        public static ToothPartTypeCollection GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            ToothPartTypeCollection coParts = new ToothPartTypeCollection();

            // A null mode falls back to Standard before both bit tests.
            bool blStandard = (ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Standard) == DentalProcessors.ProductionBlankTypeMode.Standard;
            bool blAbutments = (ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) & DentalProcessors.ProductionBlankTypeMode.Abutments) == DentalProcessors.ProductionBlankTypeMode.Abutments;
            if (blStandard)
            {
                if (blAbutments)
                {
                    coParts = new ToothPartTypeCollection(new ToothPartType[]
                        {
                            ToothPartType.CrownSubstitute
                            , ToothPartType.BridgeSubstitute
                            , ToothPartType.ModelPremillAbutment
                            , ToothPartType.MasterModelPremillAbutment
                        });
                }
                else
                {                    
                    coParts = new ToothPartTypeCollection(ToothPartType.CrownSubstitute, ToothPartType.BridgeSubstitute);
                }
            }
            else
            {
                if (blAbutments)
                {
                    coParts = new ToothPartTypeCollection(ToothPartType.ModelPremillAbutment, ToothPartType.MasterModelPremillAbutment);
                    // Only the abutment-only branch consults this setting, so with both bits set
                    // Stumpf and Zementierhilfe are never accepted.
                    if (DentalData.Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments)
                    {
                        coParts = new ToothPartTypeCollection(new ToothPartType[]
                            {
                                ToothPartType.ModelPremillAbutment
                                , ToothPartType.MasterModelPremillAbutment
                                , ToothPartType.Stumpf
                                , ToothPartType.Zementierhilfe
                            });
                    }
                }
                else
                {
                    // neither abutments nor crowns => dont nest anything
                    // -> coParts is already empty
                }
            }
            
            return coParts;
        }


        /// <summary>
        /// Sets the wizard-requested mesh flag on every production blank with triangles across the
        /// given teeth and returns each marked blank once. Null or empty input returns an empty
        /// list, not null.
        /// </summary>
        public static List<ToothPart> MarkProceedToProductionFlagInBlanksOfTeethNow(List<Tooth> tryTeeth)
        {
            List<ToothPart> partsWhichWereMarked = new List<ToothPart>();

            if (tryTeeth != null && tryTeeth.Count > 0)
            {
                foreach (Tooth tooth in tryTeeth)
                {
                    // ProductionBlankTypes is used directly, so blanks of every kind are marked
                    // and no mode is involved.
                    foreach (ToothPart oToPart in tooth.GetAllPartsByType(ToothPartTypeCollection.ProductionBlankTypes))
                    {
                        if (oToPart != null && oToPart.TriangleCount > 0)
                        {
                            // A blank reached through more than one tooth is skipped after its
                            // first visit.
                            if (partsWhichWereMarked.Contains(oToPart))
                                continue;

                            oToPart.SetMeshData_Int("NestingProductionProcessorWizardRequested", 1);
                            partsWhichWereMarked.Add(oToPart);
                        }
                    }
                }
            }
            return partsWhichWereMarked;
        }

        /// <summary>
        /// Marks the given blanks for renewed production. It sets the wizard-requested and
        /// produce-again flags and resets any positive skipped value to zero, both on the blank and
        /// on each of its merged source parts. Blanks that are null, have no triangles or repeat
        /// are passed over.
        /// </summary>
        public static List<ToothPart> MarkBlanksToBeProducedAgainInWizard(List<ToothPart> blanksToMarkToBeProducedAgain)
        {
            List<ToothPart> partsWhichWereMarked = new List<ToothPart>();
            foreach (ToothPart oProductBlank in blanksToMarkToBeProducedAgain)
            {
                if (oProductBlank != null && oProductBlank.TriangleCount > 0)
                {
                    if (partsWhichWereMarked.Contains(oProductBlank))
                        continue;

                    oProductBlank.SetMeshData_Int("NestingProductionProcessorWizardRequested", 1);
                    // The produce-again flag lets GetNextSuggestedPartToProduce treat an already
                    // produced part as a normal candidate instead of ranking it low, and lets it
                    // through the wizard filter there.
                    oProductBlank.SetMeshData_Int("NestingProductionProcessorRequestProduceAgain", 1);

                    // Resetting also clears the value 2 that puts a blank into the skip-all bucket
                    // of the ranking.
                    if (oProductBlank.GetMeshData_Int("NestingProductionProcessorSkipped") > 0)
                        oProductBlank.SetMeshData_Int("NestingProductionProcessorSkipped", 0);

                    var mergedParts = oProductBlank.MergedPartSourceToothParts;
                    if (mergedParts != null)
                    {
                        // The ranking reads the skipped flag on the candidate part itself, so the
                        // merged sources are reset as well.
                        foreach (var tp in mergedParts)
                        {
                            if (tp.GetMeshData_Int("NestingProductionProcessorSkipped") > 0)
                                tp.SetMeshData_Int("NestingProductionProcessorSkipped", 0);
                        }
                    }

                    partsWhichWereMarked.Add(oProductBlank);
                }
            }
            return partsWhichWereMarked;
        }

        /// <summary>
        /// Uses this processor's applicable teeth and mode.
        /// </summary>
        public virtual List<ToothPart> GetPossiblePartsToProduce()
        {
            List<ToothPart> possibleParts = GetPossiblePartsToProduce(this.ApplicableTeeth, this.ProductionBlankTypeMode);
            return possibleParts;
        }


        /// <summary>
        /// Collects parts whose geometry went into a supported production blank. For each tooth it
        /// takes the blanks matching both the mode's input types and the production blank types.
        /// For each such blank that has triangles, blank support and merged sources, it adds the
        /// tooth's parts that are a merged source of the blank or share a merged source with it. A
        /// null teeth list returns null, and duplicates are dropped.
        /// </summary>
        public static List<ToothPart> GetPossiblePartsToProduce(List<Tooth> teeth, ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            if (teeth == null)
                return null;

            List<ToothPart> partsToProduce = new List<ToothPart>();
            foreach (Tooth oTooth in teeth)
            {
                var coRelevantInputParts = GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode);
                var coRelevantProductionBlankParts = ToothPartTypeCollection.ProductionBlankTypes;
                List<ToothPart> NestingProductionProcessor = oTooth.GetAllPartsByType(coRelevantInputParts.Intersection(coRelevantProductionBlankParts));
                if (NestingProductionProcessor != null && NestingProductionProcessor.Count > 0)
                {
                    foreach (ToothPart oPartWhichProductionBlankOf in NestingProductionProcessor)
                    {
                        if (oPartWhichProductionBlankOf != null && oPartWhichProductionBlankOf.TriangleCount > 0)
                        {
                            // Blanks without production blank support or without merged sources
                            // contribute nothing.
                            if (ProductionBlankProcessor.GetProductionBlankSupportForBlank(oPartWhichProductionBlankOf) != null)
                            {
                                if (oPartWhichProductionBlankOf.MergedPartSourceToothParts != null && oPartWhichProductionBlankOf.MergedPartSourceToothParts.Count > 0)
                                {
                                    // For a model premill abutment blank only the full anatomy
                                    // crown is checked; other blanks check every merged part type
                                    // except abutments.
                                    ToothPartTypeCollection coParts= ToothPartTypeCollection.MergedPartsExcludingAbutments;
                                    if (oPartWhichProductionBlankOf.PartType == ToothPartType.ModelPremillAbutment)
                                        coParts= new ToothPartTypeCollection(ToothPartType.FullAnatomyCrown);

                                    var parts = oTooth.GetAllPartsByType(coParts);
                                    if (parts != null && parts.Count > 0)
                                    {
                                        foreach (ToothPart partWhichIsMergedInPartWhichProductionBlankOf in parts)
                                        {
                                            // A part counts either when it is listed directly
                                            // among the blank's sources or when any of its own
                                            // merged sources also appears there; the inner loop
                                            // stops at the first shared source.
                                            bool isMergedInProductionBlank = oPartWhichProductionBlankOf.MergedPartSourceToothParts.Contains(partWhichIsMergedInPartWhichProductionBlankOf);
                                            if (!isMergedInProductionBlank && partWhichIsMergedInPartWhichProductionBlankOf.MergedPartSourceToothParts != null)
                                            {
                                                foreach (ToothPart oPartOfMergedPart in partWhichIsMergedInPartWhichProductionBlankOf.MergedPartSourceToothParts)
                                                {
                                                    if (oPartWhichProductionBlankOf.MergedPartSourceToothPartExists(oPartOfMergedPart))
                                                    {
                                                        isMergedInProductionBlank = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            // A part reached from several teeth is listed once.
                                            if (isMergedInProductionBlank && !partsToProduce.Contains(partWhichIsMergedInPartWhichProductionBlankOf))
                                            {
                                                partsToProduce.Add(partWhichIsMergedInPartWhichProductionBlankOf);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Fallback for teeth with no matching blank. The tooth's full anatomy crown
                    // becomes a candidate only if all of these hold: premill abutments are
                    // allowed; the mode is exactly Abutments or AllForReportGeneration (a null
                    // mode reads as None and fails); the crown is a premill abutment case; the
                    // basal adaption offset is a number above -10; and the tooth has a Stumpf or
                    // Zementierhilfe part.
                    if (DentalData.Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments)
                    {
                        if (ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.None) == DentalProcessors.ProductionBlankTypeMode.Abutments
                            || ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.None) == DentalProcessors.ProductionBlankTypeMode.AllForReportGeneration)
                        {
                            ToothPart oPartPremillAbutment = oTooth[ToothPartType.FullAnatomyCrown];
                            if (oPartPremillAbutment != null)
                            {
                                if (ProductionBlankProcessor.IsPremillAbutmentCase(oPartPremillAbutment).GetValueOrDefault(false))
                                {
                                    double value = oTooth.GetConstructionParam(ConstructionParam.CrownFanBasalAdaptionOffset, false);
                                    // NaN, -10.0 and anything lower exclude the tooth; for example
                                    // -10.0 fails and -9.5 passes.
                                    if (!double.IsNaN(value) && value > -10.0)
                                    {
                                        ToothPart oKronTemp = oTooth[ToothPartType.Stumpf];
                                        if (oKronTemp == null)
                                            oKronTemp = oTooth[ToothPartType.Zementierhilfe];
                                        if (oKronTemp != null && (oKronTemp.PartType == ToothPartType.Zementierhilfe || oKronTemp.PartType == ToothPartType.Stumpf))
                                        {
                                            if (!partsToProduce.Contains(oPartPremillAbutment))
                                            {
                                                partsToProduce.Add(oPartPremillAbutment);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            return partsToProduce;
        }

        /// <summary>
        /// Ranks the candidates from GetPossiblePartsToProduce. It returns at once the first
        /// enabled part with a blank that is neither nested, produced nor processed before.
        /// Otherwise the fallback order is: processed and not skipped, processed and skipped,
        /// produced and not skipped, produced and skipped, blank already nested, blank skipped with
        /// skip all. The nested and skip-all buckets keep the last candidate; the others keep the
        /// first. The out flag starts false and becomes true once a touching single crowns mode is
        /// seen.
        /// </summary>
        public static ToothPart GetNextSuggestedPartToProduce(List<Tooth> teeth, ProductionBlankTypeMode? ProductionBlankTypeMode, bool requestingForWizardWorkflow, ref bool out_allowSuggestInWizardWorkflow)
        {
            out_allowSuggestInWizardWorkflow = false;

            List<ToothPart> GetPossiblePartsToProduce = NestingProductionProcessor.GetPossiblePartsToProduce(teeth, ProductionBlankTypeMode);

            if (GetPossiblePartsToProduce != null && GetPossiblePartsToProduce.Count > 0)
            {
                ToothPart preferSkipped0 = null; // already produced, part skipped
                ToothPart preferSkipped1 = null; // already produced, part not skipped
                ToothPart preferNotSkipped = null;
                ToothPart preferSkipped2 = null; // production blank already nested
                ToothPart preferSkipped3 = null; // production blank skipped with "skip all"
                ToothPart preferSkipped4 = null; // processed before, part skipped
                foreach (ToothPart oPartToMaybeProduce in GetPossiblePartsToProduce)
                {
                    // Candidates without a blank for the mode go into no bucket.
                    ToothPart blank = GetProductionBlankOfPartToProduce(oPartToMaybeProduce, ProductionBlankTypeMode);
                    if (blank != null)
                    {
                        // Abutment-type blanks read their own default and construction parameter;
                        // their default falls back to the general default when unset.
                        bool forAbutmentsOnly = blank.PartType == ToothPartType.ModelPremillAbutment || blank.PartType == ToothPartType.Zementierhilfe || blank.PartType == ToothPartType.Stumpf;
                        int iNestingProductionMode_Default = forAbutmentsOnly
                            ? Config.ApplicationSettings.NestingProductionModeDefaultAbuments.GetValueOrDefault(Config.ApplicationSettings.NestingProductionModeDefault)
                            : Config.ApplicationSettings.NestingProductionModeDefault;
                        ConstructionParam constructionParamNestingProductionMode =
                            forAbutmentsOnly ? ConstructionParam.NestingProductionModeAbutments : ConstructionParam.NestingProductionMode;

                        bool atLeastOneIsDisabled = false;

                        NestingProductionMode nMode = NestingProductionMode.NONE;                        
                        // Across the part's teeth, nMode takes the first value other than NONE.
                        // Any tooth whose value compares at or below DISABLED ends the scan and
                        // rules the part out.
                        foreach (Tooth singleTooth in oPartToMaybeProduce.Teeth)
                        {
                            var thisNMode = singleTooth.GetConstructionParamAsEnum<NestingProductionMode>( constructionParamNestingProductionMode, NestingProductionMode.NONE);

                            if (thisNMode != NestingProductionMode.NONE)
                                nMode = nMode != NestingProductionMode.NONE ? nMode : thisNMode;

                            if (thisNMode <= NestingProductionMode.DISABLED)
                            {
                                atLeastOneIsDisabled = true;
                                break;
                            }
                        }
                        // When no tooth gave a value, the application default for this kind of
                        // blank is cast to the enum.
                        if (nMode == NestingProductionMode.NONE)
                        {
                            nMode = (NestingProductionMode)iNestingProductionMode_Default;
                        }


                        // Disabled parts are dropped here and enter no fallback bucket.
                        if (nMode > NestingProductionMode.DISABLED && !atLeastOneIsDisabled)
                        {
                            bool NestingProductionMode_touchesEachOtherSingleCrowns = false;
                            // Second pass: each tooth's own value, or nMode if it has none, is
                            // compared with TOUCHES_EACH_OTHER_SINGLE_CROWNS, and one tooth at or
                            // above it is enough.
                            foreach (Tooth singleTooth in oPartToMaybeProduce.Teeth)
                            {
                                NestingProductionMode nMode2 = singleTooth.GetConstructionParamAsEnum<NestingProductionMode>(constructionParamNestingProductionMode, NestingProductionMode.NONE);

                                if (nMode2 == NestingProductionMode.NONE)
                                {
                                    nMode2 = nMode;
                                }

                                if (nMode2 >= NestingProductionMode.TOUCHES_EACH_OTHER_SINGLE_CROWNS)
                                {
                                    NestingProductionMode_touchesEachOtherSingleCrowns = true;
                                }
                            }
                            // A touching single crowns mode allows the wizard suggestion and
                            // bypasses the wizard filter below.
                            if (NestingProductionMode_touchesEachOtherSingleCrowns)
                            {
                                out_allowSuggestInWizardWorkflow = true;
                            }
                            else if (requestingForWizardWorkflow)
                            {
                                // In the wizard workflow, other modes let a part through only when
                                // the setting allows it and the part was already produced or its
                                // blank is flagged to be produced again.
                                if (!Config.ApplicationSettings.NestingProductionModeAllowWizardForAlreadyProducedPartsThatMustBeProducedAgain)
                                    continue;
                                if (!NestingProductionHelper.WasPartAlreadyProduced(oPartToMaybeProduce).GetValueOrDefault(false)
                                    && blank.GetMeshData_Int("NestingProductionProcessorRequestProduceAgain").GetValueOrDefault(0) <= 0)
                                    continue;
                            }
                            // A blank with triangles and a positive saved-scene value counts as
                            // already nested; a missing value reads as -1.
                            bool isProdBlankAlreadyNested = false;
                            if (blank.TriangleCount > 0)
                                if (blank.GetMeshData_Int("ProductionBlankSavedSceneBeforeAccept").GetValueOrDefault(-1) > 0)
                                    isProdBlankAlreadyNested = true;
                            // When skip all is allowed for every blank, or only for abutment-type
                            // blanks, a blank whose skipped value is exactly 2 is parked in the
                            // lowest bucket and no further checks run for it.
                            if (Config.ApplicationSettings.NestingProductionProcessorAllowSkipAllIfFirstWizardStep
                                || 
                                (Config.ApplicationSettings.NestingProductionProcessorAllowSkipAllAbutmentsIfFirstWizardStep
                                && (blank.PartType == ToothPartType.ModelPremillAbutment || blank.PartType == ToothPartType.Zementierhilfe || blank.PartType == ToothPartType.Stumpf))
                                )
                            {
                                if (blank.GetMeshData_Int("NestingProductionProcessorSkipped").GetValueOrDefault(-1) == 2)
                                {
                                    preferSkipped3 = oPartToMaybeProduce;
                                    continue;
                                }
                            }

                            // The checks are ordered, so a part whose blank is already nested
                            // lands in that bucket even if it was also produced.
                            if(isProdBlankAlreadyNested)
                            {
                                preferSkipped2 = oPartToMaybeProduce;
                            }
                            else if (NestingProductionHelper.WasPartAlreadyProduced(oPartToMaybeProduce).GetValueOrDefault(false) && blank.GetMeshData_Int("NestingProductionProcessorRequestProduceAgain").GetValueOrDefault(0) <= 0)
                            {
                                // Produced parts not flagged to be produced again rank below
                                // processed ones, and the part's own skipped flag splits them
                                // further.
                                if (oPartToMaybeProduce.GetMeshData_Int("NestingProductionProcessorSkipped").GetValueOrDefault(0) > 0)
                                {
                                    if (preferSkipped0 == null)
                                        preferSkipped0 = oPartToMaybeProduce;
                                }
                                else
                                {
                                    if (preferSkipped1 == null)
                                        preferSkipped1 = oPartToMaybeProduce;
                                }
                            }                            
                            else if(oPartToMaybeProduce.GetProcessorsUsed(typeof(NestingProductionProcessor))
                                || oPartToMaybeProduce.GetProcessorsUsed(typeof(AbutmentNestingProductionProcessor)))
                            {
                                // Parts already handled by this processor or the abutment variant,
                                // but not produced, wait in the processed buckets.
                                if (oPartToMaybeProduce.GetMeshData_Int("NestingProductionProcessorSkipped").GetValueOrDefault(0) > 0)
                                {
                                    if (preferSkipped4 == null)
                                        preferSkipped4 = oPartToMaybeProduce;                                    
                                }
                                else
                                {
                                    if (preferNotSkipped == null)
                                    {
                                        preferNotSkipped = oPartToMaybeProduce;
                                        if(NestingProductionMode_touchesEachOtherSingleCrowns)
                                            out_allowSuggestInWizardWorkflow = true;
                                    }
                                }
                            }
                            else
                            {
                                if (NestingProductionMode_touchesEachOtherSingleCrowns)
                                    out_allowSuggestInWizardWorkflow = true;

                                // The first untouched candidate ends the search, so later
                                // candidates are not examined.
                                return oPartToMaybeProduce;
                            }
                        }
                    }
                }

                // Null when every candidate was disabled, lacked a blank or was filtered out.
                return preferNotSkipped ?? preferSkipped4 ?? preferSkipped1 ?? preferSkipped0 ?? preferSkipped2 ?? preferSkipped3;
            }
            return null;
        }


        /// <summary>
        /// Null when no part was found; otherwise the teeth the chosen part spans.
        /// </summary>
        public List<Tooth> TeethToProduce
        {
            get
            {
                var part = this.PartToProduce;
                if (part == null)
                    return null;
                else
                    return part.Teeth;
            }
        }

        /// <summary>
        /// The first read searches for the next suggested part and caches it. Later reads return
        /// the cached part while it is still alive, not disposed and attached to a tooth; otherwise
        /// they throw StopProcessorControlWithoutErrorException instead of searching again. A null
        /// search result is not cached, so the search repeats on the next read.
        /// </summary>
        public ToothPart PartToProduce
        {
            get
            {
                if (_mergedPartRef != null)
                {                    
                    var maybePart = _mergedPartRef.Target;
                    if (maybePart != null && !maybePart.IsDisposedViewerObject && maybePart.Tooth != null)
                        return maybePart;
                    else
                        throw new DentalHelperLib.StopProcessorControlWithoutErrorException();
                }

                // The wizard filter applies only when the setting is on and the applicable teeth
                // are calculated for the wizard; the out flag is not used afterwards.
                bool forWizard = false;
                if(Config.ApplicationSettings.NestingProductionProcessorInWizardTryForPartToProduce)
                    if(CalculateApplicableTeethForWizard.GetValueOrDefault(false))
                        forWizard = true;
                bool out_allowSuggestInWizardWorkflow = false;
                ToothPart singlePart = NestingProductionProcessor.GetNextSuggestedPartToProduce(this.ApplicableTeeth, this.ProductionBlankTypeMode, forWizard, ref out_allowSuggestInWizardWorkflow);

                if (singlePart == null)
                    return null;

                _mergedPartRef = new WeakReferenceT<ToothPart>(singlePart);

                return (ToothPart)_mergedPartRef;
            }
        }

        /// <summary>
        /// Resolves the blank through the cached part, so it can throw the same exception as
        /// PartToProduce.
        /// </summary>
        public ToothPart ProductionBlankOfPartToProduce
        {
            get
            {
                ToothPart ret = null;
                var part = this.PartToProduce;
                if (part == null)
                    return null;
                ret = GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);
                return ret;
            }
        }

        public virtual ToothPart GetProductionBlankOfPartToProduce(ToothPart part) => GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);

        /// <summary>
        /// Delegates entirely to ProductionBlankProcessor with the given mode.
        /// </summary>
        public static ToothPart GetProductionBlankOfPartToProduce(ToothPart part, ProductionBlankTypeMode? ProductionBlankTypeMode)
        {           
            return ProductionBlankProcessor.GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);
        }
        
        /// <summary>
        /// Returns true whatever teeth are passed.
        /// </summary>
        public override bool? IsAdvancedApplicableForCurrentStartLocationInfo(List<Tooth> tryTeeth)
        {
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Drops the cached part so the disposed processor no longer refers to it.
            _mergedPartRef = null;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Runs the same selection with the mode fixed to Abutments.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions]
    public class AbutmentNestingProductionProcessor : NestingProductionProcessor
    {
        public AbutmentNestingProductionProcessor()
        {
            ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.Abutments;
        }

        /// <summary>
        /// Built directly instead of through GetInputPartsDependingOnProduceAbutmentsOnlyMode, but
        /// it yields the same types that method gives for Abutments.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var col = new ToothPartTypeCollection(ToothPartType.ModelPremillAbutment, ToothPartType.MasterModelPremillAbutment);

            if (DentalData.Config.ApplicationSettings.NestingProductionProcessorAllowPremillAbutments)
            {
                col.Add(ToothPartType.Stumpf);
                col.Add(ToothPartType.Zementierhilfe);
            }
            return col;
        }
    }
}
