/*
 * Adapts the general multi-tooth segmentation step for smile design. It decides which teeth the
 * wizard offers and at which priority, and it declares the tooth-part types the step reads, writes
 * and changes indirectly. IsApplicableTooth and GetApplicableTeeth both start from the base
 * result. They then reject teeth, or set the priority to 0, based on application settings, jaw
 * flags and whether segmented output already exists. GetModifiedParts is built from
 * GetSegmentedToothPartTypes, so changing the segmented types also changes the reported modified
 * parts.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using TPT = DentalData.ToothPartType;

namespace DentalProcessors
{
    /// <summary>
    /// Multi-Tooth Segmentation for SmileDesign
    /// </summary>
    public class SmileDesignMultiToothSegmentationProcessor : MultiToothSegmentationProcessor
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SmileDesignMultiToothSegmentationProcessor()
        {
            // Same module ID that StartSmileDesignProcessor passes to its dongle checks.
            m_DongleModuleID = 35;
            ControlTypeName = "DentalProcessorControls.SmileDesign.SmileDesignMultiToothSegmentationProcessorControl";
        }


        /// <summary>
        /// Returns the required reconstruction type
        /// </summary>
        /// <returns>null</returns>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            // Returns null rather than a collection, so this processor names no required
            // reconstruction type.
            return null;
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetSegmentedToothPartTypes()
        {
            // Merged and separated tooth models are the segmented output; GetModifiedParts joins
            // its derived types onto this collection.
            ToothPartTypeCollection res = new ToothPartTypeCollection(TPT.ToothModelMerged, TPT.ToothModelSeparated);
            // Keeps this instance reachable until this point so it cannot be finalized during the
            // call; the same call precedes most returns below.
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Overridden. Check priority for teeth.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="tryTeeth"></param>
        /// <param name="toothPriority"></param>
        /// <returns></returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // The base verdict is computed first and is what the applicable path returns. The
            // checks below may force false, and they otherwise only lower toothPriority,
            // overriding any value the base set.
            bool? resultFromBase = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            if (t.ReconstructionType == ReconstructionType.ProstheticTooth ||
                 t.ReconstructionType == ReconstructionType.ImplantCrown)
            {
                // Only a true result excludes the tooth; false or null fall through to the normal
                // checks.
                bool? prosAndImplantWorkF = ProstheticToothSet.UseDuplicateDentureToothWorkflow(t);
                if (prosAndImplantWorkF == true)
                {
                    toothPriority = 0;
                    GC.KeepAlive(this);
                    return false;
                }
            }

            // A missing input part or one with zero triangles sends the tooth to the else branch,
            // which rejects it.
            ToothPart inputPart = GetCurrentInputPart(t);
            if (inputPart != null && inputPart.TriangleCount > 0)
            {
                // Antagonist input is rejected unless allowed by the setting; if allowed, a second
                // setting can still drop its priority to 0.
                if (inputPart.PartType == TPT.Antagonist)
                {
                    if (!ApplicationSettings.SmileDesignMultiToothSegmentationAllowedAntagonistAllowed)
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    else
                    {
                        if (ApplicationSettings.SmileDesignMultiToothSegmentationAllowedAntagonistHasZeroPriority)
                        {
                            toothPriority = 0;
                        }
                    }
                }

                // Outside planning mode, priority becomes 0 unless smile-design-only mode is
                // allowed in the wizard and this jaw requested it. For example, with the setting
                // on but no request on the jaw, the priority becomes 0.
                if (!ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)
                {
                    if (!ApplicationSettings.SmileDesignOnlyModeAllowMultiToothSegmentationInWizard || !t.Jaw.SmileDesignOnlyModeRequested)
                    {
                        toothPriority = 0;
                    }
                }


                // Existing segmentation output (plus gingiva when required) means the wizard step
                // is already done for this tooth, so only its priority drops; applicability is
                // left to the base verdict.
                if (GetSegmentedToothPart(t) != null
                    && HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true))
                {
                    toothPriority = 0;
                }
                return resultFromBase;
            }
            else
            {
                GC.KeepAlive(this);
                return false;
            }
        }

        /// <summary>
        /// Overridden. Filter teeth according to guidelines.
        /// </summary>
        /// <param name="tryTeeth"></param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Null or empty input is returned as given, so a null list stays null.
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return tryTeeth;
            }

            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (applicableTeeth == null || applicableTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return applicableTeeth;
            }

            // With the feature switched off, an empty list is returned, never null.
            if (!DentalData.Config.ApplicationSettings.SmileDesignMultiToothSegmentationAllowed)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            //remove teeth if shape data is missing (because SMTR would fail)
            Tooth[] applicableTeethArray = applicableTeeth.ToArray();
            for (int i = 0; i < applicableTeethArray.Length; i++)
            {
                Tooth t = applicableTeethArray[i];

                ToothPart toothShapePart = GetCurrentInputPart(t);
                if (toothShapePart == null)
                {
                    applicableTeeth.Remove(t);
                }
                else
                {
                    // Each tooth sharing this input part is checked. The first bite-splint tooth
                    // found is removed and the scan of this part stops; that tooth may differ from
                    // t. An Olive tooth that has an Olive part is kept. Planning mode and
                    // exo-ortho mode keep all of them.
                    foreach (Tooth joinedTooth in toothShapePart.Teeth)
                    {
                        if (ReconstructionTypeCollection.BiteSplints.Contains(joinedTooth.ReconstructionType) && !DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && !DentalData.Config.ApplicationSettings.ExoOrthoMode &&
                            (joinedTooth.ReconstructionType != ReconstructionType.Olive ||
                                joinedTooth[TPT.Olive] == null))
                        {
                            applicableTeeth.Remove(joinedTooth);
                            break;
                        }
                    }
                }
            }

            if (applicableTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return applicableTeeth;
            }

            // Only a positive priority is examined; a priority already at 0 stays at 0.
            if (priority > 0)
            {
                // The smile-design-only test reads the jaw of the first tooth only. A null
                // ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable counts as not true,
                // which also leads to priority 0.
                if (!DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode &&
                    !DentalData.Config.ApplicationSettings.ExoOrthoMode &&
                    (!DentalData.Config.ApplicationSettings.SmileDesignOnlyModeAllowMultiToothSegmentationInWizard || !applicableTeeth[0].Jaw.SmileDesignOnlyModeRequested) &&
                    ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable != true)
                {
                    priority = 0;
                }
                else
                {
                    // First pass: record which jaws already hold a segmented tooth, and whether
                    // every segmented tooth also passes the gingiva check.
                    bool hasSegmentedLower = false;
                    bool hasSegmentedUpper = false;
                    bool allSegmentationsReached = true;

                    foreach (Tooth t in applicableTeeth)
                    {
                        if (GetSegmentedToothPart(t) == null)
                        {
                            continue;
                        }
                        if (t.IsLower == true)
                        {
                            hasSegmentedLower = true;
                        }
                        else
                        {
                            hasSegmentedUpper = true;
                        }

                        if (!HasSegmentedToothPartAndGingivaIfRequiredForWizardPriorityCheck(t, true))
                        {
                            allSegmentationsReached = false;
                        }
                    }

                    // Second pass over unsegmented, non-skipped teeth. If such a tooth's jaw has
                    // no segmented tooth yet, or its shape is not marked as missing in the input
                    // mesh, the method returns with the priority unchanged.
                    foreach (Tooth t in applicableTeeth)
                    {
                        if (GetSegmentedToothPart(t) != null || SkippingWizardStep_IsActive(t))
                        {
                            continue;
                        }

                        // Example: an unsegmented lower tooth whose jaw already has a segmented
                        // lower tooth fails this test and moves on to the marker check. A tooth
                        // with neither IsLower nor IsUpper true always returns here.
                        if ((t.IsLower != true || !hasSegmentedLower) && (t.IsUpper != true || !hasSegmentedUpper))
                        {
                            GC.KeepAlive(this);
                            return applicableTeeth;
                        }

                        bool? markerStatus = ToothShapeMissingInInputMeshMarker_GetOrGuess(t);

                        if (markerStatus != true)
                        {
                            GC.KeepAlive(this);
                            return applicableTeeth;
                        }
                    }

                    // Reached only when every remaining unsegmented tooth is explained by a
                    // missing-shape marker or a skipped step. If the segmented teeth are also
                    // complete, the step counts as finished.
                    if (allSegmentationsReached)
                    {
                        priority = 0;
                    }
                }
            }

            GC.KeepAlive(this);
            return applicableTeeth;
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // Derived outputs are the segmented gum projection, fitted material and the
            // tooth-with-gum part that GenerateGingivaAfterSegmentationPartType names.
            ToothPartTypeCollection segmentedToothPartTypes = GetSegmentedToothPartTypes();
            ToothPartTypeCollection derived = new ToothPartTypeCollection(
                TPT.GumProjectionMetterSegmented, TPT.FittedMaterial, TPT.ToothWithGumSegmented);
            ToothPartTypeCollection res = segmentedToothPartTypes.Join(derived);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Direct outputs plus the restorative tooth models before adaptation, which can change
            // as a consequence.
            ToothPartTypeCollection directOut = new ToothPartTypeCollection(TPT.ToothModelMerged, TPT.ToothModelSeparated, TPT.FittedConstruction);
            ToothPartTypeCollection indirectOut = ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
            ToothPartTypeCollection res = directOut.Join(indirectOut);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Overridden
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            // Antagonist is listed here, so IsApplicableTooth must handle antagonist input
            // separately.
            return new ToothPartTypeCollection(TPT.Olive, TPT.Scan, TPT.Antagonist, TPT.ScannedWaxup);
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public override ToothPart GetPartForInput(Tooth t)
        {
            return base.GetPartForInput(t);
        }


        /// <summary>
        /// Overridden
        /// </summary>
        /// <param name="teeth"></param>
        /// <returns></returns>
        public override ToothPartType? GenerateGingivaAfterSegmentationPartType(List<Tooth> teeth)
        {
            // The same gingiva type is returned for any tooth list.
            return TPT.ToothWithGumSegmented;
        }

        /// <summary>
        /// Returns the current indirect generation mode of the SMTR as number
        /// </summary>
        /// <param name="t">optional: if the setting can be set individually per tooth, this param should be (being) used</param>
        /// <returns>int</returns>
        public static int GetSmileDesignMultiToothGenerationMode(Tooth t)
        {
            // The result is 2 for every tooth, null included.
            return 2;
        }

        /// <summary>
        /// Overridden
        /// </summary>
        public override bool CreateSegmentedMarginDrawingInterfaceAutomatically => false;

        /// <summary>
        /// Overridden
        /// </summary>
        /// <returns></returns>
        public override ConstructionParamCollection GetModifiedConstructionParametersForBottomGeneration()
        {
            // An empty collection: no construction parameters are reported as modified for bottom
            // generation.
            return new ConstructionParamCollection();
        }

        #region IDisposable Support

        /// <summary>
        /// Overridden
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Each branch runs this class's cleanup first. The finally block ensures base.Dispose
            // still runs with the same flag if that cleanup throws.
            if (disposing)
            {
                try
                {
                    DisposeMananaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    DisposeUnmananaged();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeMananaged()
        {
            // The managed path also runs the unmanaged cleanup, so both kinds are released on
            // explicit disposal.
            DisposeUnmananaged();
        }

        private void DisposeUnmananaged()
        {
        }
        #endregion

    }
}
