/*
 * Offers the merge step for fixation guides and chooses which teeth it acts on from the jaw's two
 * nullable fixation-guide requests. A one-time dongle check, shared by all instances through a
 * static state, gates the selection before the base class is asked. When both requests are null,
 * every base tooth is returned at priority 0. Otherwise, lower teeth are selected for the static
 * jaw and upper teeth for the moving jaw, each group only when its request is null or true.
 */
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    public class SurgicalGuideMergeFixationGuideProcessor : SurgicalGuideMergePartsProcessor
    {
        private const int LicenseCheckPending = 0;
        private const int LicenseCheckFailed = 1;
        private const int LicenseCheckPassed = 2;
        private const short SurgicalGuideDongleModuleId = 34;

        private static int s_applicableTeethLicenseState = LicenseCheckPending;

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ConstructionBasePreview);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return ToothPartTypeCollection.RequiredToothPartsForFixationGuideDesign;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Widens the required fixation-guide parts with four more types that the merge also
            // changes, but only indirectly.
            return ToothPartTypeCollection.RequiredToothPartsForFixationGuideDesign.Join(ToothPartType.ConstructionArea, ToothPartType.ClearanceAreaMerged, ToothPartType.CavityBlockAreaForDirectNesting, ToothPartType.NestingVisualizationPreview);
        }

        /// <summary>
        /// Returns an empty list outside implant planning mode, or when the first tooth's jaw lacks
        /// guide or planning data.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.SurgicalGuideData != null && tryTeeth[0].Jaw.ImplantPlanningData != null)
            {
                if (s_applicableTeethLicenseState == LicenseCheckPending)
                {
                    // Set to Failed before the query, so a failed or interrupted check is never
                    // retried.
                    s_applicableTeethLicenseState = LicenseCheckFailed;
                    if (!DongleModule.DongleActivatorCheckSyncT(SurgicalGuideDongleModuleId, 0))
                    {
                        DongleModule.OnDongleCheckFailed();
                        return new List<Tooth>();
                    }
                    s_applicableTeethLicenseState = LicenseCheckPassed;
                }
                else if (s_applicableTeethLicenseState == LicenseCheckFailed)
                {
                    return new List<Tooth>();
                }

                Jaw jaw = tryTeeth[0].Jaw;
                List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                if (applicableTeeth.Count == 0)
                {
                    return new List<Tooth>();
                }
                List<Tooth> selectedTeeth = new List<Tooth>();
                if (jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == null && jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == null)
                {
                    priority = 0;
                    return applicableTeeth;
                }
                bool isDualJawPlanning = jaw.ImplantPlanningData.IsDualJawPlanning;
                // A null or true static request selects teeth. With dual-jaw planning, only teeth
                // whose IsLower is true are kept, and null counts as not lower; with single-jaw
                // planning every base tooth is kept. For example, dual-jaw with static=true and
                // moving=false yields only the lower teeth.
                if (jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw == null || jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw.GetValueOrDefault() != false)
                {
                    foreach (Tooth tooth in applicableTeeth)
                    {
                        if (!selectedTeeth.Contains(tooth))
                        {
                            if (isDualJawPlanning)
                            {
                                bool? isLower = tooth.IsLower;
                                if (isLower.GetValueOrDefault() == false)
                                {
                                    continue;
                                }
                            }
                            selectedTeeth.Add(tooth);
                        }
                    }
                }
                // A null or true moving request adds teeth whose IsUpper is true and which are not
                // yet selected; this happens even without dual-jaw planning. For example,
                // static=false with moving=null yields only the upper teeth.
                if (jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw == null || jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw.GetValueOrDefault() != false)
                {
                    foreach (Tooth tooth in applicableTeeth)
                    {
                        if (!selectedTeeth.Contains(tooth))
                        {
                            bool? isUpper = tooth.IsUpper;
                            if (isUpper.GetValueOrDefault() != false)
                            {
                                selectedTeeth.Add(tooth);
                            }
                        }
                    }
                }
                return selectedTeeth;
            }

            return new List<Tooth>();
        }

        /// <summary>
        /// An existing SurgicalGuideDesignBasePart is always kept; any other part, or null, is left
        /// to the base class to decide.
        /// </summary>
        public override bool AlwaysKeepThisExistingMergedPart(ToothPart tp)
        {
            if (tp != null && tp.PartType == ToothPartType.SurgicalGuideDesignBasePart)
            {
                return true;
            }
            return base.AlwaysKeepThisExistingMergedPart(tp);
        }

        /// <summary>
        /// True only when the wizard-manager flag is true; a null flag counts as false.
        /// </summary>
        public override bool AutoNextStepAfterSuccessfulMerge => _WizardManagerCreatedThisProcessor.GetValueOrDefault();

        public SurgicalGuideMergeFixationGuideProcessor()
        {
        }
    }
}
