/*
 * Lets the user edit a virtual preparation freeform, then refreshes the results that depend on it.
 * Modified and input parts are the virtual preparation types, narrowed to the start location's
 * part type when that is one of them. PrepareActionForTooth tags the edited part.
 * FinalizeActionForTooth may rebuild the tooth mass loss parts, the minimum thickness marker and
 * the adapted tooth model, depending on application settings. Which teeth apply depends on
 * planning support, planning mode and the session filtering switched on in the constructor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using Microsoft.VisualBasic.FileIO;
using DentalServices;

namespace DentalProcessors
{
    public class FreeformVirtualPreparationProcessor : FreeformProcessor
    {
        public FreeformVirtualPreparationProcessor()
        {
            TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts = true;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                System.GC.KeepAlive(this);
                return null;
            }

            ToothPartTypeCollection tpC = ToothPartTypeCollection.VirtualPreparations;

            // A null start type becomes Unknown before the check. When the session started on a
            // virtual preparation part, only that type is edited.
            if (tpC.Contains(StartInfoLocationPartType ?? ToothPartType.Unknown))
            {             
                System.GC.KeepAlive(this);
                return new ToothPartTypeCollection(StartInfoLocationPartType ?? ToothPartType.Unknown);
            }

            return tpC;
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Lists the parts that change as a side effect of editing: helper parts, the resized
            // bite, tooth mass loss helpers, and minimum thickness and adapted model parts for
            // every preparation type, plus cardex and margin line parts.
            ToothPartTypeCollection res = new ToothPartTypeCollection(ToothPartType.AvailableHelperParts, ToothPartType.ResizedAndRepositionedBite).
              Join(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts).
              Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values).
              Join(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
            res.AddRange(new ToothPartTypeCollection(ToothPartType.PartitionCardex, ToothPartType.PreparationCardex, ToothPartType.OcclusionMarginLine));
            System.GC.KeepAlive(this);
            return res;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return null;
        }

        public override void PrepareActionForTooth(Tooth t)
        {
            ToothPart p = GetPartToModify(t);
            if (!ReferenceEquals(p, null))
            {
                // The label is OR-ed in, so flags already set on the part are kept.
                p.FreeformStaticFeatureLabels |= FeatureLabel.VoIdSpacerTraceOrHelper;
            }
            System.GC.KeepAlive(this);
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            AdaptToothmodelToVirtualPreparationProcessor p = null;

            ToothPart iP = GetPartToModify(t);
            if (!ReferenceEquals(iP, null))
            {                
                AsyncOperationWatchDog watchDog = WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun;

                if (Config.ApplicationSettings.VirtualPreparationGenerateReducedToothAndCutAwayPart)
                {
                    VirtualPreparationProcessor.CreateOrUpdateEstimatedToothMassLossParts(iP, WatchDogOfAsyncAwaitHelperThatIsResponsibleForCurrentProcessorRun);
                }

                if (Config.ApplicationSettings.VirtualPreparationGenerateAdaptedToothModelOnFinish)
                {                    
                    // The minimum thickness marker is made before the adaptation runs.
                    MinThicknessMarkerMaker.MakeMarker(t, ProcessorException, iP.PartType, false, watchDog);
                    // A temporary adaptation processor is narrowed to the edited part type and to
                    // this one tooth. It runs only if that tooth passes its applicability check,
                    // and the using block disposes it afterwards.
                    using (AdaptToothmodelToVirtualPreparationProcessor x = new AdaptToothmodelToVirtualPreparationProcessor())
                    {
                        p = x;
                        p.inp = new ToothPartTypeCollection(iP.PartType);
                        p.Teeth = new List<Tooth>() { t };
                        if (p.ApplicableTeeth.Count > 0)
                        {
                            p.FinalizeAction();
                        }
                    }
                }
            }

            System.GC.KeepAlive(this);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                System.GC.KeepAlive(this);
                return null;
            }
            // Input and modified parts are the same set, so the preparation is edited in place.
            return GetModifiedParts();
        }
        
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // No per-tooth check is made here.
            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Without preoperative restorative planning support, no tooth applies.
            if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
            {
                System.GC.KeepAlive(this);
                return new List<Tooth>();
            }
                
            List<Tooth> p = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (p != null && p.Count>0)
            {
                // Teeth stay applicable but get priority 0 outside preoperative restorative
                // planning mode. The same happens when high priority is reserved for
                // user-triggered workflows and the first tried tooth's jaw was not triggered by
                // the user; null counts as not triggered.
                if (!DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode ||
                    (DentalData.Config.ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser && tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser != true) )
                {
                    priority = 0;
                }
                System.GC.KeepAlive(this);
                return p;
            }
            System.GC.KeepAlive(this);
            return p;
        }
    }
}
