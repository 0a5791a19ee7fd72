using System;
using System.Collections.Generic;

using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using DentalNesting;
using DentalBaseDotNet.Attributes;
using DentalData.ReconstructionConstruction;

namespace DentalProcessors
{
    /// <summary>
    /// This processor is only for abutments (and possibly special Pontics), and static models
    /// </summary>
    [ProcessorMustNotRunParallelToThisProcessor(
      typeof(FreeformProcessor),
      typeof(CopyAndPasteToothProcessor),
      typeof(VirtualToothExtractionProcessor),
      typeof(LoadSingleToothmodelProcessorNew),
      typeof(LoadBridgeModelsProcessor),
      typeof(LoadBridgeModelsForBackwardPlanningProcessor),
      typeof(LoadBiteSplintModelsProcessor),
      typeof(SmileDesignLoadBridgeModelsProcessor)
      )]
    public class LoadCustomToothmodelProcessor : LoadToothmodelProcessor
    {
        /// <summary>
        /// Any exception while setting up the fields disposes the half-built processor before it
        /// propagates; the flag is cleared only after every assignment has succeeded.
        /// </summary>
        public LoadCustomToothmodelProcessor() : base()
        {
            Boolean dispose = true;

            try
            {
                ControlTypeName = "DentalProcessorControls.LoadCustomToothmodelProcessorControl";
                m_ForbiddenWithReconstructions = false;

                JawMovementAllowed = false;

                dispose = false;
            }
            finally { if (dispose) Dispose(); }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> result = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Whatever priority the base computed is overridden to zero, so this processor never
            // claims teeth ahead of others through priority.
            priority = 0;
            return result;
        }

        /// <summary>
        /// Only custom-type abutments should be singled out into this processor.
        /// 
        /// For custom abutments without a pontic base, this processor is not applicable unless
        /// CustomAbutmentOnlyWorkflowLoadsToothModels or CustomAbutmentOnlyWorkflowLoadsToothModelsManually is true
        /// </summary>
        /// <param name="t">Tooth to test</param>
        /// <param name="tryTeeth">list of teeth to try</param>
        /// <param name="toothPriority">priority for this operation, passed on to base</param>
        /// <returns>
        /// false: this operation is not applicable
        /// otherwise the result of the base processor</returns>
        public override Boolean? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // A custom-structure tooth with no pontic base is handled here only when the automatic
            // setting is off; teeth with a pontic base, other reconstruction types or a null tooth
            // go straight to the base check.
            if (t != null && t[ToothPartType.Ponticbase] == null && t.ReconstructionType == DentalData.ReconstructionType.CustomStructure
                && !(Boolean)ApplicationSettings.CustomAbutmentOnlyWorkflowLoadsToothModels)
            {
                // With both settings off, the tooth is rejected outright. With only the manual
                // setting on, the base decides, which gives the same result as the automatic path
                // below.
                if (!(Boolean)ApplicationSettings.CustomAbutmentOnlyWorkflowLoadsToothModelsManually)
                {
                    // The result is an explicit false rather than null, so the tooth is reported
                    // as not applicable instead of undecided.
                    Boolean? result = false;
                    return result;
                }

                return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            }

            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }
    }
}
