/*
 * Freeform editing of virtual preparations, after which FinalizeActionForTooth can derive
 * dependent parts. Input and modified parts are the VirtualPreparations set, narrowed to the start
 * location's part type when that type is in the set. On finish, depending on application settings,
 * it creates estimated mass-loss parts, then makes a min-thickness marker and runs a nested
 * AdaptToothmodelToVirtualPreparationProcessor restricted to the edited preparation type and
 * tooth. Applicability follows the same planning-mode rules as the adapted-model freeform
 * processor.
 */
#pragma warning disable 0162  // Unreachable code

using System.Collections.Generic;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.Command;
using static DentalData.Config;

namespace DentalProcessors
{
    public class FreeformVirtualPreparationProcessor : FreeformProcessor
    {
        #region Constructors (1) 

        public FreeformVirtualPreparationProcessor()
        {
            bool disposeConstructor = false;
            try
            {
                TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
                disposeConstructor = true;
            }
            finally
            {
                if (!disposeConstructor)
                    base.Dispose(true);
            }
        }

        #endregion Constructors

        #region Methods (7) 

        // Public Methods (7) 


        public override ToothPartTypeCollection GetModifiedParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
                return null;

            ToothPartType input;
            ToothPartTypeCollection vpList = ToothPartTypeCollection.VirtualPreparations;
            // A start location on one preparation type returns just that type; otherwise the whole
            // VirtualPreparations set is edited.
            input = StartInfoLocationPartType.GetValueOrDefault((ToothPartType)0);
            if (vpList.Contains(input))
                return new ToothPartTypeCollection(input);
            else
                return vpList;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Adapted tooth models are listed because finishing may regenerate them through the
            // nested adaptation processor.
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.SpaceRetainerBuildup, ToothPartType.LibraryModelPontic)
                                                    .Join(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts)
                                                        .Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values)
                                                            .Join(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
            result.AddRange(new ToothPartTypeCollection(ToothPartType.SubgingivalProposedStumpMaxilla, ToothPartType.SubgingivalProposedStumpMandibula, ToothPartType.CutawayPreparation));
            return result;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return null;
        }

        public override void PrepareActionForTooth(Tooth t)
        {
            ToothPart tp = GetPartToModify(t);
            if (tp != null)
            {
                tp.FreeformStaticFeatureLabels |= FeatureLabel.SimpleNewPart;
            }
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            AdaptToothmodelToVirtualPreparationProcessor p = null;
            ToothPart tp = GetPartToModify(t);
            if (tp != null)
            {
                // Captured for the marker step; the mass-loss step reads the same property
                // directly.
                AsyncOperationWatchDog callerWatchDog = WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;

                if (ApplicationSettings.VirtualPreparationGenerateReducedToothAndCutAwayPart)
                    VirtualPreparationProcessor.CreateOrUpdateEstimatedToothMassLossParts(tp, WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun);

                if (ApplicationSettings.VirtualPreparationGenerateAdaptedToothModelOnFinish)
                {
                    // The marker for the edited preparation type is made before the nested
                    // adaptation runs.
                    MinThicknessMarkerMaker.MakeMarker(t, ProcessorException, tp.PartType, false, callerWatchDog);

                    // generate automatically the adapted to the preparation tooth segmented part
                    using (p = new AdaptToothmodelToVirtualPreparationProcessor())
                    {
                        p.inp = new ToothPartTypeCollection(tp.PartType);
                        p.Teeth = new List<Tooth>() { t };
                        // Skipped when ApplicableTeeth is empty, so nothing is adapted for a tooth
                        // the nested processor does not accept.
                        if (p.ApplicableTeeth.Count > 0)
                            p.FinalizeAction();
                    }
                }
            }
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
                return null;

            return GetModifiedParts();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // An empty list, not null, disables the processor when preoperative planning isn't
            // supported.
            if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported )
                return new List<Tooth>();

            List<Tooth> a = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (a != null && a.Count > 0)
            {
                // Teeth are returned in both branches. Priority becomes 0 unless planning mode is
                // on and either high priority isn't restricted to user-triggered workflows or the
                // first tooth's jaw was triggered by the user, with an unset flag counting as
                // false.
                if (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode &&
                    (!ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser || (tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser).GetValueOrDefault(false)))
                    return a;
                else
                {
                    priority = 0;
                    return a;
                }
            }

            return a;
        }
        #endregion Methods
    }
}
