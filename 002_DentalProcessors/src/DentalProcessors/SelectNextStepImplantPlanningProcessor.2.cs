/*
 * Decides which teeth the implant-planning next-step processor applies to, and marks each global
 * implant once the step is accepted. GetApplicableTeeth and GetForbiddenParts each run a Module1
 * check once, using a state field (wur or wmu), and then reuse its outcome. FinalizeAction records
 * this processor on each applicable tooth's global implant, and UndoAction resets that record to
 * zero. GetApplicableTeeth reads that record to choose the priority.
 */
using System.Collections.Generic;
using DentalData;
using static DentalData.Config;
using DentalData.ImplantPlanning;
using DentalHelperLib;

namespace DentalProcessors
{
    public class SelectNextStepImplantPlanningProcessor : ImplantPlanningProcessorBase
    {
        public SelectNextStepImplantPlanningProcessor()
        {
            try
            {
                ControlTypeName = "DentalProcessorControls.SelectNextStepImplantPlanningProcessorControl";
                
                m_DongleModuleID = 11;
                MultithreadAction = false;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns an empty list unless planning mode is on and the first tooth's jaw has planning
        /// data, so only the first tooth's jaw is checked.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth( List<Tooth> tryTeeth, ref int priority )
        {
            var baseRes = base.GetApplicableTeeth( tryTeeth, ref priority );
            if ( ApplicationSettings.ImplantPlanningMode && tryTeeth.Count != 0 && tryTeeth[ 0 ].Jaw != null && tryTeeth[ 0 ].Jaw.ImplantPlanningData != null )
            {
                
                    // wur is 0 before the check and 2 after a pass; a failed check leaves it at 1,
                    // so every later call returns an empty list.
                    if (Module1.wur == 0)
                    {
                        Module1.wur = 1;

                        if (!Module1.DongleActivatorCheckSyncT(11, 0))
                        {
                            var emptyResult = new List<Tooth>();
                            Module1.anit();
                            return emptyResult;
                        }

                        Module1.wur = 2;
                    }
                    else if (Module1.wur == 1)
                    {
                        return new List<Tooth>();
                    }

                //don't include post-evaluation processors in the implant planning mode

                if ( GetCurrentInspectionModeState( tryTeeth[ 0 ].Jaw ) == InspectionModeState.Evaluation || baseRes.Find( partTooth =>
                {
                    var globalImplant = ( PlanningImplant )partTooth[ ToothPartType.GlobalImplant ];
                    return globalImplant != null && !globalImplant.GetProcessorsUsed( GetType() );
                } ) != null ) //make sure all global implants have SelectNextStepImplantPlanningProcessor
                {
                    return baseRes;
                }

                // The teeth are still returned here; only their priority is lowered.
                priority = 0;
                return baseRes;
            }

            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            
                // Same one-time check as in GetApplicableTeeth, tracked separately in wmu; while
                // it is failed or pending, every part type is forbidden.
                if (Module1.wmu == 0)
                {
                    Module1.wmu = 1;

                    if (!Module1.DongleActivatorCheckSyncT(11, 0))
                    {
                        Module1.anit();
                        return ToothPartTypeCollection.All;
                    }

                    Module1.wmu = 2;
                }
                else if (Module1.wmu == 1)
                {
                    return ToothPartTypeCollection.All;
                }

            return ToothPartTypeCollection.None;
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            return false;
        }

        public override bool SetJawNeedSaveSceneFlagAfterAccept => false;
        public override bool IsCriticallyInfluencingOutputData => false;
        public override bool DicomObjectRequiredForProcessor => false;
        public override bool LoadImplantPlanningViewUserArrangementsInBaseClass => CurrentInspectionModeState != InspectionModeState.Evaluation;

        public override void FinalizeAction()
        {
            base.FinalizeAction();
            // Marks each implant so GetApplicableTeeth can tell this step was applied; teeth
            // without a global implant are skipped.
            foreach ( Tooth t in ApplicableTeeth )
            {
                var implant = (PlanningImplant) t[ ToothPartType.GlobalImplant ];
                implant?.SetProcessorsUsed( GetType() );
            }
        }

        public override void UndoAction()
        {
            base.UndoAction();
            foreach ( Tooth t in ApplicableTeeth )
            {
                var implant = (PlanningImplant) t[ ToothPartType.GlobalImplant ];
                // Resets the count to 0, which restores the normal priority in GetApplicableTeeth.
                implant?.SetProcessorsUsedCount( GetType(), 0 );
            }
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }
    }
}
