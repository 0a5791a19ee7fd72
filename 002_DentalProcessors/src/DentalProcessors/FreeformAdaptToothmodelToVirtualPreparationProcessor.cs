/*
 * Lets the user edit the adapted tooth model freeform, with the same licence, planning support and
 * priority rules as the freeform virtual preparation processor. Modified and input parts are the
 * adapted model types from MapVirtualPreparationToAdaptedToothModel, narrowed to the start
 * location's type when it is one of them. Finishing a tooth runs only the base finalization, with
 * no mass loss, marker or adaptation step.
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
    public class FreeformAdaptToothmodelToVirtualPreparationProcessor : FreeformProcessor
    {
        public FreeformAdaptToothmodelToVirtualPreparationProcessor()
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

            // Every value of the map, meaning each adapted model type, is an edit target.
            ToothPartTypeCollection tpC = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);

            if (tpC.Contains(StartInfoLocationPartType ?? ToothPartType.Unknown))
            {
                System.GC.KeepAlive(this);
                return new ToothPartTypeCollection(StartInfoLocationPartType ?? ToothPartType.Unknown);
            }

            return tpC;
        }
              
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Same side-effect set as the virtual preparation editor, except the adapted tooth
            // models, which are edited directly here.
            ToothPartTypeCollection res = new ToothPartTypeCollection(ToothPartType.AvailableHelperParts, ToothPartType.ResizedAndRepositionedBite).
              Join(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts).
              Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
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
            base.FinalizeActionForTooth(t);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
            {
                System.GC.KeepAlive(this);
                return null;
            }

            return GetModifiedParts();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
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
            if (p != null && p.Count > 0)
            {
                // Priority drops to 0 outside preoperative planning mode, or when high priority
                // needs a user trigger that the first tried tooth's jaw lacks.
                if (!DentalData.Config.ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode ||
                    (DentalData.Config.ApplicationSettings.VirtualPreparationHighPriorityOnlyIfTriggeredByUser && tryTeeth[0].Jaw.VirtualPreparationWorkflowTriggeredByUser != true))
                {
                    priority = 0;
                }
                System.GC.KeepAlive(this);
                return p;
            }
            System.GC.KeepAlive(this);
            return p;
        }

        /// <summary>
        /// Always reports true for this processor.
        /// </summary>
        public override bool? ProcessorMayRequireMinThicknessMarkerTypeForCrownType
        {
            get
            {
                bool? res = true;
                System.GC.KeepAlive(this);
                return res;
            }
        }
    }
}
