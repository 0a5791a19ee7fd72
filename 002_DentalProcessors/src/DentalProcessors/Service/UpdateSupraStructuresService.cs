/*
 * Re-runs crown bottom processing without user interaction for the given teeth that carry a
 * CrownBottom part. A temporary processor is used that stores no backups, readapts models and
 * forces minimum thickness markers on finalize. If no tooth qualifies, nothing is created or run.
 */
using System.Collections.Generic;
using DentalData;

namespace DentalProcessors.Service
{
    internal class UpdateSupraStructuresService : IUpdateSupraStructuresService
    {
        public virtual void Update(List<Tooth> teeth)
        {
            CrownBottomProcessor crownBottomProcessor = null;
            List<Tooth> list = new List<Tooth>();
            foreach (Tooth tooth in teeth)
            {
                if (tooth[ToothPartType.CrownBottom] != null)
                {
                    list.Add(tooth);
                }
            }
            if (list.Count == 0)
            {
                return;
            }
            // The using block disposes the processor even if the prepare/finalize run throws.
            using (CrownBottomProcessor crownBottomProcessor2 = new CrownBottomProcessor())
            {
                crownBottomProcessor = crownBottomProcessor2;
                crownBottomProcessor.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                crownBottomProcessor.Teeth = list;
                crownBottomProcessor.m_FinalizeActionCallsReadaptModels = true;
                crownBottomProcessor.m_FinalizeActionForceCreateMinThicknessMarkers = true;
                crownBottomProcessor.DoNonInteractivePrepareAndFinalizeAction();
            }
        }
    }
}
