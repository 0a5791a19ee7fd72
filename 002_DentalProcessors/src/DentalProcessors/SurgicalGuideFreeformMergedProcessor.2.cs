/*
 * Offers the merged freeform step for a surgical guide's target splints. It applies only in
 * implant-planning mode, after a one-time auto-plan license check, while surgical guides are not
 * forced off and the registration is precise. FinalizeAction marks each TargetSplint part as
 * processed by this type. GetApplicableTeeth reads that mark back and sets priority to 0 when a
 * kept splint has it. The part-type overrides name the inputs, required, modified and clearance
 * parts for the freeform base, and the collision check tests jaw and antagonist parts against
 * target splints.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class SurgicalGuideFreeformMergedProcessor : SurgicalGuideFreeformProcessorBase
    {
        /// <summary>
        /// Only the debug file name is set here; on a throw, Dispose(true) runs before the
        /// exception is rethrown.
        /// </summary>
        public SurgicalGuideFreeformMergedProcessor()
        {
            try
            {
                m_DebugFileName = "SurgicalGuideFreeformMergedProcessor_BottomPart_";
            }
            catch
            {
                Dispose(true);

                throw;
            }
        }

        /// <summary>
        /// When GetJaw returns null nothing happens at all, including the base finalize. Otherwise
        /// every TargetSplint on the jaw records this processor's type after the base work is done.
        /// </summary>
        public override void FinalizeAction()
        {
            if (GetJaw() != null)
            {
                base.FinalizeAction();

                foreach (var toothPart in GetJaw().AllPartsOfType(ToothPartType.TargetSplint))
                {
                    toothPart.SetProcessorsUsed(GetType());
                }
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (ApplicationSettings.ImplantPlanningMode &&
                applicableTeeth.Count > 0 &&
                applicableTeeth[0].Jaw != null &&
                applicableTeeth[0].Jaw.ImplantPlanningData != null)
            {
                // Same one-time license pattern as in the other processors: Running during the
                // check, Ok after it passes, and an empty result while the state reads Running,
                // including after a failed check.
                if (Module1.SurgicalGuideFreeformMergedAutoPlanLicenseState == LicenseCheckStates.StartedWithoutCheck)
                {
                    Module1.SurgicalGuideFreeformMergedAutoPlanLicenseState = LicenseCheckStates.Running;

                    if (!Module1.DongleActivatorCheckSyncT(DentalLicenseModule.ImplantPlanningAutoPlan, 0))
                    {
                        Module1.DongleActivatorCheckSyncT_NotAuthorized();

                        return new List<Tooth>();
                    }

                    Module1.SurgicalGuideFreeformMergedAutoPlanLicenseState = LicenseCheckStates.Ok;
                }
                else if (Module1.SurgicalGuideFreeformMergedAutoPlanLicenseState == LicenseCheckStates.Running)
                {
                    return new List<Tooth>();
                }

                // A global switch that turns surgical guides off removes every tooth.
                if (ApplicationSettings.SurgicalGuideSupportedForceAlwaysDisabled)
                {
                    return new List<Tooth>();
                }

                // Without precise registration on the first tooth's jaw, no tooth applies.
                if (!applicableTeeth[0].Jaw.ImplantPlanningData.HasPreciseRegistration)
                {
                    return new List<Tooth>();
                }

                var finalApplicableTeethList = new List<Tooth>();

                // Teeth without a TargetSplint part are dropped. Priority goes to 0 if any kept
                // splint was already processed by this type and is left as the base set it
                // otherwise.
                foreach (var tooth in applicableTeeth)
                {
                    var toothPart = tooth[ToothPartType.TargetSplint];

                    if (toothPart != null)
                    {
                        finalApplicableTeethList.Add(tooth);

                        if (toothPart.GetProcessorsUsed(typeof(SurgicalGuideFreeformMergedProcessor)))
                        {
                            priority = 0;
                        }
                    }
                }

                return finalApplicableTeethList;
            }

            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TargetSplint,
                                               ToothPartType.GingivaObject);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return ToothPartTypeCollection.SurgicalGuideFreeformMergedProcessorRequiredToothParts;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.TargetSplint);
        }

        /// <summary>
        /// The gingiva and the merged invasive objects are the clearance objects for this guide.
        /// </summary>
        public override ToothPartTypeCollection GetClearanceObjects()
        {
            return new ToothPartTypeCollection(ToothPartType.GingivaObject,
                                               ToothPartType.InvasiveObjectsMerged);
        }

        /// <summary>
        /// Collects collisions of jaw and antagonist parts (set A) against target splints (set B)
        /// on the current jaw.
        /// </summary>
        public override List<ToothPart> CollidingToothPartsWithInvasiveParts()
        {
            var partToolTypeForCollisionA = new ToothPartTypeCollection(ToothPartType.Jaw,
                                                                        ToothPartType.Antagonist);

            var partToolTypeForCollisionB = new ToothPartTypeCollection(ToothPartType.TargetSplint);

            return ImplantPlanningUtilities.CheckToothPartsForCollisionsWithOtherToothParts(partToolTypeForCollisionA, partToolTypeForCollisionB, GetJaw());
        }
    }
}
