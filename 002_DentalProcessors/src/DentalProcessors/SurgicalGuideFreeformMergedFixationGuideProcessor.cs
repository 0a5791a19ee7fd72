/*
 * Offers the freeform step that works on the merged fixation guide's construction base preview, in
 * implant planning mode only. Tooth selection first asks the base class, then runs a one-time
 * dongle check shared by all instances, then keeps only teeth that already carry a
 * ConstructionBasePreview part. The step reads that preview together with the planning feedback
 * part, and changes only the preview. Collisions are found by testing the preview against
 * MergedPreview parts on the current jaw.
 */
using DentalData;
using static DentalData.Config;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class SurgicalGuideFreeformMergedFixationGuideProcessor : SurgicalGuideFreeformProcessorBase
    {
        private const int LicenseCheckPending = 0;
        private const int LicenseCheckFailed = 1;
        private const int LicenseCheckPassed = 2;
        private const short SurgicalGuideDongleModuleId = 34;

        private static int s_applicableTeethLicenseState = LicenseCheckPending;

        public SurgicalGuideFreeformMergedFixationGuideProcessor()
        {
            // Sets the prefix that the base class uses for its debug file names.
            m_DebugFileName = "SurgicalGuideFreeformMergedFixationGuideProcessor_BottomPart_";
        }

        /// <summary>
        /// Unlike the other fixation-guide steps, this one asks the base class before the license
        /// check, so an empty base result returns early without querying the dongle. That empty
        /// list is the base's own instance.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[0].Jaw != null && tryTeeth[0].Jaw.ImplantPlanningData != null)
            {
                List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
                if (applicableTeeth.Count == 0)
                {
                    return applicableTeeth;
                }
                if (s_applicableTeethLicenseState == LicenseCheckPending)
                {
                    // The state is marked Failed before the query, so the dongle is asked at most
                    // once per process and a failure blocks all later calls.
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

                if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                {
                    return new List<Tooth>();
                }

                // Only teeth that already have a ConstructionBasePreview part are kept, since that
                // part is the one this step reads and changes.
                List<Tooth> list = new List<Tooth>();
                foreach (Tooth tooth in applicableTeeth)
                {
                    if (tooth[ToothPartType.ConstructionBasePreview] != null)
                    {
                        list.Add(tooth);
                    }
                }

                return list;
            }

            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ConstructionBasePreview, ToothPartType.ImplantPlanningFeedback);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return ToothPartTypeCollection.SurgicalGuideFreeformMergedFixationGuideProcessorRequiredToothParts;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ConstructionBasePreview);
        }

        public override ToothPartTypeCollection GetClearanceObjects()
        {
            return new ToothPartTypeCollection(ToothPartType.ImplantPlanningFeedback);
        }

        /// <summary>
        /// Treats MergedPreview parts as invasive and checks the current jaw's
        /// ConstructionBasePreview parts against them.
        /// </summary>
        public override List<ToothPart> CollidingToothPartsWithInvasiveParts()
        {
            ToothPartTypeCollection invasivePartTypes = new ToothPartTypeCollection(ToothPartType.MergedPreview);
            ToothPartTypeCollection toothpartTypes = new ToothPartTypeCollection(ToothPartType.ConstructionBasePreview);
            return ImplantPlanningUtilities.CheckToothPartsForCollisionsWithOtherToothParts(invasivePartTypes, toothpartTypes, GetJaw());
        }
    }
}
