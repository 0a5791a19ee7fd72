/*
 * Freeform editing of adapted tooth models. Its input and modified parts are the same set: the
 * adapted model types from MapVirtualPreparationToAdaptedToothModel, narrowed to the start
 * location's part type when that is one of them. Before editing, the part to modify gets the
 * SimpleNewPart label, and GetModifiedPartsIndirectly lists the helper, min-thickness, stump and
 * cutaway parts that may change along with it. GetApplicableTeeth gates the processor on
 * preoperative planning support and on the settings.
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
    public class FreeformAdaptToothmodelToVirtualPreparationProcessor : FreeformProcessor
    {
        #region Constructors (1) 

        public FreeformAdaptToothmodelToVirtualPreparationProcessor()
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
            ToothPartTypeCollection vpList = new ToothPartTypeCollection(ToothPartTypeCollection.MapVirtualPreparationToAdaptedToothModel.Values);
            // Without a start location type, 0 is looked up. A start location on one adapted model
            // type returns just that type, and any other value returns the whole list.
            input = StartInfoLocationPartType.GetValueOrDefault((ToothPartType)0);
            if (vpList.Contains(input))
                return new ToothPartTypeCollection(input);
            else
                return vpList;

        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // The Join calls chain the fixed parts with the mass-loss helpers and the
            // min-thickness parts; the stumps and the cutaway preparation are added afterwards.
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.SpaceRetainerBuildup, ToothPartType.LibraryModelPontic)
                                                    .Join(ToothPartTypeCollection.ToothMassLossVisualizationHelperParts)
                                                        .Join(ToothPartTypeCollection.MapVirtualPreparationToMinThicknessPart.Values);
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
                // The OR keeps any labels that are already set.
                tp.FreeformStaticFeatureLabels |= FeatureLabel.SimpleNewPart;
            }
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            if (!DentalProcessorDLL.DentalCADAllowed)
                return null;

            // Input equals modified parts, so the processor reads the part it edits.
            return GetModifiedParts();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // An empty list, not null, disables the processor.
            if (!DentalProcessorDLL.PreoperativeRestorativePlanningSupported)
                return new List<Tooth>();

            List<Tooth> a = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (a != null && a.Count > 0)
            {
                // Both branches return the same teeth and only priority differs. tryTeeth[0] is
                // read only when the high-priority restriction is on; for example, planning mode
                // on, restriction on and the jaw flag unset gives priority 0.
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

        public override bool? ProcessorMayRequireMinThicknessMarkerTypeForCrownType { get => true; }

        #endregion Methods
    }
}
