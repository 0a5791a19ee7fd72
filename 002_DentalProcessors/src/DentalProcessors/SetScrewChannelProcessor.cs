using System.Collections.Generic;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The screw channel step for teeth whose screw channel is defined by hand: sets the screw
    /// channel to its default direction and marks the abutment support (and the abutment) as set by
    /// this step, so that abutment matching does not redo it and deleting the reconstruction keeps
    /// the abutment.
    /// </summary>
    public class SetScrewChannelProcessor : IProcessor
    {
        public SetScrewChannelProcessor()
        {
            m_DongleModuleID = 2;
            JawMovementAllowed = false;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.AbutmentSupport);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ScrewChannel);
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.ImplantConfig == null || !t.ImplantTypeForManualScrewChannelDefinition)
                return false;
            return base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            if (!AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(t))
                return;
            t[ToothPartType.AbutmentSupport].SetProcessorsUsed(GetType());
            t[ToothPartType.Abutment]?.SetProcessorsUsed(GetType());
        }
    }
}
