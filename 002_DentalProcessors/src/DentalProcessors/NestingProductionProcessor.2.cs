/*
 * Chooses which tooth part the nesting production step should handle next, and marks production
 * blanks with mesh-data flags that steer that choice. GetPossiblePartsToProduce collects
 * candidates for each tooth, either from the tooth's production blanks or, failing those, from a
 * premill abutment. GetNextSuggestedPartToProduce then ranks the candidates using stored modes and
 * the requested, produced, skipped and accepted flags. PartToProduce caches the winner through a
 * weak reference. The two mark methods write the same mesh-data keys that the ranking reads, so
 * they affect a suggestion only if they run before it is computed; the abutment subclass changes
 * only the blank mode and input types.
 */
using DentalBaseDotNet;
using DentalBaseDotNet.Geometry;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DentalProcessors
{
    /// <summary>
    /// Processor that reads production blanks and their source parts but declares no modified part
    /// types; the blank mode in ProductionBlankTypeMode decides which blanks and abutments count as
    /// input.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions()]
    public class NestingProductionProcessor : IProcessor
    {
        /// <summary>
        /// A null value is read as Standard when input types are computed, and as None when the
        /// premill abutment branch of GetPossiblePartsToProduce checks the mode.
        /// </summary>
        public ProductionBlankTypeMode? ProductionBlankTypeMode;

        public bool? SkipAllAnswer = null;

        /// <summary>
        /// Holds the chosen part weakly so that it can be collected; PartToProduce fills it on
        /// first success and clears nothing itself, while Dispose drops it.
        /// </summary>
        private WeakReferenceT<ToothPart> _mergedPartRef = null;

        public NestingProductionProcessor() : base()
        {
            MultithreadAction = false;
            ControlTypeName = "DentalProcessorControls.NestingProductionProcessorControl";
            ModifiesOnlyOnePart = false;
            base.JawMovementAllowed = false;
            m_DongleModuleID = 3;

            // New instances consider every blank kind; the abutment subclass overrides this in its
            // own constructor after this one runs.
            ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.All;

            GC.KeepAlive(this);
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // Forbids teeth without reconstruction, extended by one further reconstruction type
            // through Join.
            var res = ReconstructionTypeCollection.TeethWithoutReconstruction.Join(ReconstructionType.TESchublehrojjjoj);
            GC.KeepAlive(this);
            return res;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Returns an empty collection, so no part type is reported as modified even though
            // blank mesh data is written by the mark methods.
            return new ToothPartTypeCollection();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            var res = GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return res;
        }
        /// <summary>
        /// Chooses the input part types from two bits of the mode's integer value, treating a null
        /// mode as Standard.
        /// </summary>
        public static ToothPartTypeCollection GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            // Bit 1 selects abutment-only production and bit 0 selects blanks; for a mode whose
            // integer is 3, both flags are true and blank plus abutment types are returned; for 2,
            // only abutment types (optionally with dentin abutments); for 1, blanks except premill
            // abutments; for 0, an empty collection.
            var ProduceAbutmentsOnly = (((int)ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard) >> 1) & 1) != 0;
            var ProduceBlanks = (((int)ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.Standard)) & 1) != 0;
            if (ProduceAbutmentsOnly)
            {
                if (ProduceBlanks)
                {
                    // for reporting and statistical purposes even product blanks might be regarded as input when surely modified part is also a blank or abutment itself
                    return new ToothPartTypeCollection(
                        ToothPartTypeCollection.ProductionBlankTypes.Concat(
                            ToothPartTypeCollection.AbutmentTypes).ToArray());
                }
                else if (ApplicationSettings.NestingProductionProcessorAllowPremillAbutments)
                {
                    // Premill abutments enter the abutment-only input set only when the
                    // application setting allows them.
                    return new ToothPartTypeCollection(
                        ToothPartTypeCollection.AbutmentTypes.Concat(
                            ToothPartTypeCollection.DentinAbutmentTypes).ToArray());
                }
                else
                {
                    return new ToothPartTypeCollection(
                        ToothPartTypeCollection.AbutmentTypes);
                }
            }
            else if (ProduceBlanks)
            {
                // even exclude premill abutment here since they only must be taken into account depending on setting NestingProductionProcessorAllowPremillAbutments
                return new ToothPartTypeCollection(ToothPartTypeCollection.ProductionBlankTypesExceptPremillAbutments);
            }
            // Reached when neither bit is set, giving no input types at all.
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// Sets the wizard-request flag on every non-empty production blank of the given teeth and
        /// returns those blanks; a null or empty list returns an empty list.
        /// </summary>
        public static List<ToothPart> MarkProceedToProductionFlagInBlanksOfTeethNow(List<Tooth> tryTeeth)
        {
            var invokedParts = new List<ToothPart>();
            if (tryTeeth != null && tryTeeth.Count > 0)
            {

                foreach (var tooth in tryTeeth)
                {
                    foreach (var blank in tooth.GetAllPartsByType(ToothPartTypeCollection.ProductionBlankTypes))
                    {
                        // A blank shared by several teeth appears once per tooth, so the Contains
                        // check keeps it from being flagged and returned twice; blanks without
                        // triangles are ignored.
                        if (blank != null && blank.TriangleCount > 0 && !invokedParts.Contains(blank))
                        {
                            blank.SetMeshData_Int("NestingProductionProcessorWizardRequested", 1);

                            invokedParts.Add(blank);
                        }
                    }
                }
            }
            return invokedParts;
        }

        /// <summary>
        /// Flags each non-empty blank for the wizard and for renewed production, and clears any
        /// skipped marker on the blank and on its merged source parts so the ranking no longer
        /// files it under a skipped bucket.
        /// </summary>
        public static List<ToothPart> MarkBlanksToBeProducedAgainInWizard(List<ToothPart> blanksToMarkToBeProducedAgain)
        {
            var blanks = new List<ToothPart>();
            foreach (var blank in blanksToMarkToBeProducedAgain)
            {
                if (blank != null && blank.TriangleCount > 0 && !blanks.Contains(blank))
                {
                    blank.SetMeshData_Int("NestingProductionProcessorWizardRequested", 1);
                    blank.SetMeshData_Int("NestingProductionProcessorRequestProduceAgain", 1);
                    // Only positive skipped values are reset, so parts that never had the key
                    // written stay unset.
                    if (blank.GetMeshData_Int("NestingProductionProcessorSkipped") > 0)
                        blank.SetMeshData_Int("NestingProductionProcessorSkipped", 0);
                    if (blank.MergedPartSourceToothParts != null)
                    {
                        foreach (var part in blank.MergedPartSourceToothParts)
                        {
                            if (part.GetMeshData_Int("NestingProductionProcessorSkipped") > 0)
                                part.SetMeshData_Int("NestingProductionProcessorSkipped", 0);
                        }
                    }
                    blanks.Add(blank);
                }
            }
            return blanks;
        }

        public virtual List<ToothPart> GetPossiblePartsToProduce()
        {
            // Instance form that feeds the processor's applicable teeth and current blank mode
            // into the static search.
            var res = GetPossiblePartsToProduce(ApplicableTeeth, ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return res;
        }
        // this means parts required to produce!
        public static List<ToothPart> GetPossiblePartsToProduce(List<Tooth> teeth, ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            // A null tooth list yields null, whereas teeth without candidates yield an empty list.
            if (teeth == null)
                return null;

            var tooths = new List<ToothPart>();
            foreach (var tooth in teeth)
            {
                ToothPart premillAbutment;
                var inputTypes = GetInputPartsDependingOnProduceAbutmentsOnlyMode(ProductionBlankTypeMode);
                var productionBlankTypes = ToothPartTypeCollection.ProductionBlankTypes;
                // Only blank types that are also input types for the current mode are looked up on
                // the tooth.
                var modifiedParts = tooth.GetAllPartsByType(inputTypes.Intersection(productionBlankTypes));
                if (modifiedParts != null && modifiedParts.Count > 0)
                {
                    // blanks are "modified" parts here
                    foreach (var modifiedPart in modifiedParts)
                    {
                        // A blank qualifies only if it has geometry, a production blank support,
                        // and at least one merged source part to trace back to originals.
                        if (modifiedPart != null && modifiedPart.TriangleCount > 0 && ProductionBlankProcessor.GetProductionBlankSupportForBlank(modifiedPart) != null && modifiedPart.MergedPartSourceToothParts != null && modifiedPart.MergedPartSourceToothParts.Count > 0)
                        {

                            // Ordinary blanks collect merged non-abutment parts; an abutment blank
                            // instead collects only the tooth's premill abutment.
                            var includeTypes = ToothPartTypeCollection.MergedPartsExcludingAbutments;
                            if (modifiedPart.PartType == ToothPartType.Abutment)
                                includeTypes = new ToothPartTypeCollection(ToothPartType.PremillAbutment);   // exception for abutments

                            foreach (var originalPart in tooth.GetAllPartsByType(includeTypes))
                            {
                                // A part that is not a direct source of the blank is still taken
                                // if it is itself merged and shares any source part with the
                                // blank; parts with no sources of their own are skipped here.
                                if (!(modifiedPart.MergedPartSourceToothParts.Contains(originalPart)))
                                {
                                    // if original part is a merged part take the original parts in this case
                                    // note that originPart.MergedPartSourceToothParts may return null for original parts.
                                    if (originalPart.MergedPartSourceToothParts == null ||
                                        !(from sourcePart in originalPart.MergedPartSourceToothParts
                                          where modifiedPart.MergedPartSourceToothPartExists(sourcePart)
                                          select sourcePart).Any())
                                        continue;
                                }


                                // Parts reachable from several blanks or teeth are added once.
                                if (!tooths.Contains(originalPart))
                                    tooths.Add(originalPart);
                            }
                        }
                    }
                }
                else if (ApplicationSettings.NestingProductionProcessorAllowPremillAbutments && (
                    ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.None) == DentalProcessors.ProductionBlankTypeMode.Abutments ||
                    ProductionBlankTypeMode.GetValueOrDefault(DentalProcessors.ProductionBlankTypeMode.None) == DentalProcessors.ProductionBlankTypeMode.AllForReportGeneration))
                {
                    if ((premillAbutment = tooth[ToothPartType.PremillAbutment]) != null)
                    {
                        var premillAbutmentCase = ProductionBlankProcessor.IsPremillAbutmentCase(premillAbutment);
                        if (premillAbutmentCase.GetValueOrDefault(false))
                        {
                            // The required space to the antagonist must be a number above -10; NaN
                            // or anything at or below -10 excludes the premill abutment.
                            var currentSpace = tooth.GetConstructionParam(ConstructionParam.RequiredSpaceToAntagonistOrOpposite);
                            if (!double.IsNaN(currentSpace) && currentSpace > -10)
                            {
                                ToothPart mergedPart;
                                // The tooth also needs an abutment applicator or, failing that, a
                                // temporary abutment; with neither, the loop moves on to the next
                                // tooth.
                                if ((mergedPart = tooth[ToothPartType.AbutmentApplicator]) == null)
                                {
                                    if ((mergedPart = tooth[ToothPartType.TemporaryAbutment]) == null)
                                        continue;
                                }
                                if (mergedPart.PartType == ToothPartType.TemporaryAbutment ||
                                    mergedPart.PartType == ToothPartType.AbutmentApplicator)
                                {
                                    if (!tooths.Contains(premillAbutment))
                                        tooths.Add(premillAbutment);
                                }
                            }
                        }
                    }
                }
            }
            return tooths;
        }

        // note that part does not need to request for production since e.g. material extension mode might be active by default (!requestingForWizardWorkflow)
        public static ToothPart GetNextSuggestedPartToProduce(List<Tooth> teeth, ProductionBlankTypeMode? ProductionBlankTypeMode, bool requestingForWizardWorkflow, ref bool out_allowSuggestInWizardWorkflow)
        {
            // The flag is set true for every candidate reached with production requested, so it
            // may stay true even when a different candidate is returned.
            out_allowSuggestInWizardWorkflow = false;

            var tryParts = GetPossiblePartsToProduce(teeth, ProductionBlankTypeMode);
            if (tryParts != null && tryParts.Count > 0)
            {
                // Buckets for the fallback ranking; the produced, marked and skipped buckets keep
                // the first match, while the accepted and skip-all buckets keep the last one
                // assigned.
                ToothPart alreadyMarkedPart = null;
                ToothPart alreadyMarkedButSkippedPart = null;
                ToothPart alreadyProducedPart = null;
                ToothPart alreadyProducedButSkippedPart = null;
                ToothPart alreadyAcceptedPart = null;
                ToothPart skippedAllPart = null;


                foreach (var part in tryParts)
                {
                    // Candidates without a production blank for the current mode are ignored
                    // entirely.
                    var tryBlank = GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);

                    if (tryBlank != null)
                    {
                        // Abutment-like blanks read their mode from a separate construction
                        // parameter and default setting, falling back to the general default when
                        // the abutment default is unset.
                        var isAbutmentBlank = tryBlank.PartType == ToothPartType.Abutment || tryBlank.PartType == ToothPartType.TemporaryAbutment || tryBlank.PartType == ToothPartType.AbutmentApplicator;

                        ConstructionParam modeParam;
                        int defaultMode;
                        if (isAbutmentBlank)
                        {
                            modeParam = ConstructionParam.NestingProductionModeAbutments;
                            defaultMode = ApplicationSettings.NestingProductionModeDefaultAbuments.GetValueOrDefault(ApplicationSettings.NestingProductionModeDefault);
                        }
                        else
                        {
                            modeParam = ConstructionParam.NestingProductionMode;
                            defaultMode = ApplicationSettings.NestingProductionModeDefault;
                        }

                        NestingProductionMode computionMode = NestingProductionMode.NoProduction;
                        var failsafeMaterialExtensionMode = false;
                        // The first tooth with a stored mode other than NoProduction fixes the
                        // computed mode; any tooth whose stored value compares at or below
                        // AlwaysMaterialExtension forces material extension and ends the scan.
                        foreach (var curTooth in part.Teeth)
                        {
                            var curMode = curTooth.GetConstructionParamAsEnum(modeParam, NestingProductionMode.NoProduction);
                            if (curMode != NestingProductionMode.NoProduction)
                                computionMode = computionMode != NestingProductionMode.NoProduction ? computionMode : curMode;

                            if (curMode <= NestingProductionMode.AlwaysMaterialExtension)
                            {
                                failsafeMaterialExtensionMode = true;
                                break;
                            }
                        }
                        // With no stored mode on any tooth, the default setting for this blank
                        // kind is used.
                        if (computionMode == NestingProductionMode.NoProduction)
                            computionMode = (NestingProductionMode)defaultMode;

                        // Only modes above AlwaysMaterialExtension lead to a suggestion; forced
                        // material extension drops the candidate.
                        if (computionMode > NestingProductionMode.AlwaysMaterialExtension && !failsafeMaterialExtensionMode)
                        {
                            var productionRequested = false;
                            // Teeth without their own mode inherit the computed one, so production
                            // counts as requested if any tooth's effective mode is above
                            // NoProduction.
                            foreach (var curTooth in part.Teeth)
                            {
                                var curMode = curTooth.GetConstructionParamAsEnum(modeParam, NestingProductionMode.NoProduction);
                                curMode = curMode != NestingProductionMode.NoProduction ? curMode : computionMode;

                                if (curMode > NestingProductionMode.NoProduction)
                                    productionRequested = true;
                            }

                            if (productionRequested)
                            {
                                out_allowSuggestInWizardWorkflow = true;
                            }
                            else if (requestingForWizardWorkflow)
                            {
                                // Without a request, a wizard lookup keeps the part only if the
                                // setting allows re-production and the part was produced or its
                                // blank carries the produce-again flag.
                                if (!ApplicationSettings.NestingProductionModeAllowWizardForAlreadyProducedPartsThatMustBeProducedAgain)
                                    continue;
                                if (!NestingProductionHelper.WasPartAlreadyProduced(part).GetValueOrDefault(false) &&
                                    !(tryBlank.GetMeshData_Int("NestingProductionProcessorRequestProduceAgain") > 0))
                                    continue;
                            }

                            var savedSceneBeforeAccept = false;
                            if (tryBlank.TriangleCount > 0)
                            {
                                // Blanks whose saved-scene marker is positive are treated as
                                // already accepted; an unset marker defaults to -1 and does not
                                // count.
                                if (tryBlank.GetMeshData_Int("ProductionBlankSavedSceneBeforeAccept").GetValueOrDefault(-1) > 0)
                                    savedSceneBeforeAccept = true;
                            }

                            // When a skip-all setting applies, a blank whose skipped value is
                            // exactly 2 goes to the lowest-priority bucket and is not examined
                            // further.
                            if (ApplicationSettings.NestingProductionProcessorAllowSkipAllIfFirstWizardStep || (ApplicationSettings.NestingProductionProcessorAllowSkipAllAbutmentsIfFirstWizardStep && isAbutmentBlank))
                            {
                                if (tryBlank.GetMeshData_Int("NestingProductionProcessorSkipped").GetValueOrDefault(-1) == 2)
                                {
                                    skippedAllPart = part;
                                    continue;
                                }
                            }

                            if (savedSceneBeforeAccept)
                            {
                                alreadyAcceptedPart = part;
                            }
                            else
                            {
                                // Parts already produced and not flagged for renewed production
                                // are held back, split by whether the part itself carries a
                                // positive skipped value.
                                if (NestingProductionHelper.WasPartAlreadyProduced(part).GetValueOrDefault(false) &&
                                    !(tryBlank.GetMeshData_Int("NestingProductionProcessorRequestProduceAgain") > 0))
                                {
                                    if (part.GetMeshData_Int("NestingProductionProcessorSkipped") > 0)
                                        alreadyProducedButSkippedPart ??= part;
                                    else
                                        alreadyProducedPart ??= part;

                                    continue;
                                }

                                // The first part that neither this processor nor the abutment
                                // variant has used yet is returned at once, ahead of every bucket.
                                if (!part.GetProcessorsUsed(typeof(NestingProductionProcessor)) && !part.GetProcessorsUsed(typeof(AbutmentNestingProductionProcessor)))
                                {
                                    if (productionRequested)
                                        out_allowSuggestInWizardWorkflow = true;
                                    return part;
                                }

                                // Parts already processed are ranked below untouched ones; skipped
                                // ones fall below those not skipped.
                                if (part.GetMeshData_Int("NestingProductionProcessorSkipped") > 0)
                                {
                                    alreadyMarkedButSkippedPart ??= part;
                                }
                                else if (alreadyMarkedPart == null)
                                {
                                    alreadyMarkedPart = part;
                                    if (productionRequested)
                                        out_allowSuggestInWizardWorkflow = true;
                                }
                            }
                        }
                    }
                }

                // get next part by priority
                return alreadyMarkedPart ?? alreadyMarkedButSkippedPart ?? alreadyProducedPart ?? alreadyProducedButSkippedPart ?? alreadyAcceptedPart ?? skippedAllPart;
            }

            return null;
        }

        /// <summary>
        /// Teeth of the current part, or null when no part is chosen; a stale cached part makes
        /// PartToProduce throw instead.
        /// </summary>
        public List<Tooth> TeethToProduce
        {
            get
            {
                var tmp = PartToProduce;
                if (tmp == null)
                    return null;
                var res = tmp.Teeth;
                GC.KeepAlive(this);
                return res;
            }
        }

        // should be weakreferenced since takes memory, but should stay solid afterwards for single part processing
        public ToothPart PartToProduce
        {
            get
            {
                // Once a part has been cached, it is never replaced; if it was collected, disposed
                // or detached from its tooth, processing is stopped through the dedicated
                // exception rather than picking another part.
                var curRef = _mergedPartRef;
                if (curRef != null)
                {
                    var curPart = curRef.Target;
                    if (curPart != null && !curPart.IsDisposedViewerObject && curPart.Tooth != null)
                    {
                        GC.KeepAlive(this);
                        return curPart;
                    }
                    else
                    {
                        throw new StopProcessorControlWithoutErrorException();
                    }
                }
                // The wizard filter applies only when both the setting and the processor's wizard
                // teeth calculation are on.
                var tryForPartToProduce = ApplicationSettings.NestingProductionProcessorInWizardTryForPartToProduce && CalculateApplicableTeethForWizard.GetValueOrDefault(false);

                // The request flag is not needed here and is discarded.
                bool dummy = false;
                var newPart = GetNextSuggestedPartToProduce(ApplicableTeeth, ProductionBlankTypeMode, tryForPartToProduce, ref dummy);

                // A null result is not cached, so the next access searches again.
                if (newPart == null)
                {
                    GC.KeepAlive(this);
                    return null;
                }

                var newValue = new WeakReferenceT<ToothPart>(newPart);
                _mergedPartRef = newValue;
                return (ToothPart)newValue;
            }
        }

        /// <summary>
        /// Blank belonging to the current part, resolved with the processor's blank mode; null when
        /// no part is chosen.
        /// </summary>
        public ToothPart ProductionBlankOfPartToProduce
        {
            get
            {
                var teethMergedPart = PartToProduce;
                if (teethMergedPart == null)
                    return null;

                var res = GetProductionBlankOfPartToProduce(teethMergedPart, ProductionBlankTypeMode);
                GC.KeepAlive(this);
                return res;
            }
        }

        public virtual ToothPart GetProductionBlankOfPartToProduce(ToothPart part)
        {
            var res = GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);
            GC.KeepAlive(this);
            return res;
        }
        /// <summary>
        /// Delegates to ProductionBlankProcessor so that the lookup matches the support check used
        /// while collecting candidates.
        /// </summary>
        public static ToothPart GetProductionBlankOfPartToProduce(ToothPart part, ProductionBlankTypeMode? ProductionBlankTypeMode)
        {
            return ProductionBlankProcessor.GetProductionBlankOfPartToProduce(part, ProductionBlankTypeMode);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Dropping the cached reference comes first; the finally block ensures base
                // disposal still runs.
                _mergedPartRef = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>
    /// Variant restricted to abutment blanks; its mode drives candidate selection, while input
    /// types are given explicitly.
    /// </summary>
    [ProcessorTypeMightNotExistInOlderVersions()]
    public class AbutmentNestingProductionProcessor : NestingProductionProcessor
    {
        public AbutmentNestingProductionProcessor() : base()
        {

            ProductionBlankTypeMode = DentalProcessors.ProductionBlankTypeMode.Abutments;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Abutment types form the base set; applicators and temporary abutments are added only
        /// when premill abutments are allowed, matching the fallback branch of
        /// GetPossiblePartsToProduce.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            var res = new ToothPartTypeCollection(ToothPartTypeCollection.AbutmentTypes);
            if (ApplicationSettings.NestingProductionProcessorAllowPremillAbutments)
            {
                res.Add(ToothPartType.AbutmentApplicator);
                res.Add(ToothPartType.TemporaryAbutment);
            }
            GC.KeepAlive(this);
            return res;
        }
    }
}
