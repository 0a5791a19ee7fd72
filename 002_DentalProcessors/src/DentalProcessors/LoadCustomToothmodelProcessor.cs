/*
 * Loads custom tooth models and must not run alongside the other model-loading processors listed
 * on it. It allows existing reconstructions and wax-up scans, locks jaw movement and never raises
 * placement priority. Settings decide which parts it modifies in ortho mode, and whether
 * custom-abutment teeth without an abutment crown may take a model.
 */
using System.Collections.Generic;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    [ProcessorMustNotRunParallelToThisProcessor(new System.Type[]
    {
        typeof(FreeformProcessor),
        typeof(CopyAndPasteToothProcessor),
        typeof(VirtualToothExtractionProcessor),
        typeof(LoadSingleToothmodelProcessorNew),
        typeof(LoadBridgeModelsProcessor),
        typeof(LoadBridgeModelsForBackwardPlanningProcessor),
        typeof(LoadBiteSplintModelsProcessor),
        typeof(SmileDesignLoadBridgeModelsProcessor)
    })]
    public class LoadCustomToothmodelProcessor : LoadToothmodelProcessor
    {
        public LoadCustomToothmodelProcessor()
        {
            ControlTypeName = "DentalProcessorControls.LoadCustomToothmodelProcessorControl";
            m_ForbiddenWithReconstructions = false;
            m_AllowWaxupScanExistenceWhenPreviousToothModelExists = true;
            JawMovementAllowed = false;
            // Either setting on its own turns on considering old tooth models by default.
            LoadToothmodelConsiderOldToothModelsDefault =
                Config.ApplicationSettings.LoadToothmodelConsiderOldToothModels
                || Config.ApplicationSettings.LoadCustomToothmodelConsiderOldToothModels;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The exact type check keeps subclasses on the base part list. OrthoPlanningMode true
            // selects ortho plan models, false selects restorative models before adaptation, and
            // null falls back to the base list.
            if (Config.ApplicationSettings.ExoOrthoMode && OrthoPlanningMode.HasValue && GetType() == typeof(LoadCustomToothmodelProcessor))
            {
                if (OrthoPlanningMode.Value)
                    return ToothPartTypeCollection.OrthoPlanRestorativeToothModels;
                return ToothPartTypeCollection.RestorativeToothModelsBeforeAdaptation;
            }

            return base.GetModifiedParts();
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Priority is reset to zero whatever the base set, while the base's tooth list is
            // returned unchanged.
            priority = 0;
            return teeth;
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t != null
                && t[ToothPartType.AbutmentCrown] == null
                && t.ReconstructionType == ReconstructionType.CustomAbutment
                && !Config.ApplicationSettings.CustomAbutmentOnlyWorkflowLoadsToothModels
                && !Config.ApplicationSettings.CustomAbutmentOnlyWorkflowLoadsToothModelsManually)
            {
                // Custom-abutment teeth with no abutment crown part are refused outright unless
                // either setting lets that workflow load tooth models. Every other case goes to
                // the base check.
                return false;
            }

            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }
    }
}
