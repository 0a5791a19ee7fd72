/*
 * Re-runs crown-bottom processing without user interaction for those teeth in the list that have a
 * SupraStructure part. It uses a temporary CrownBottomProcessor set not to store backups and, on
 * finalize, to readapt models and force minimum-thickness markers.
 */
using System.Collections.Generic;
using DentalData;
using DentalProcessors;

namespace DentalProcessors.Service
{

    internal class UpdateSupraStructuresService : IUpdateSupraStructuresService
    {
        public virtual void Update(List<Tooth> teeth)
        {
            List<Tooth> list = new();
            foreach (Tooth tooth in teeth)
            {
                if (tooth[ToothPartType.SupraStructure] != null)
                {
                    list.Add(tooth);
                }
            }

            // When no tooth has a supra-structure, no processor is created.
            if (list.Count != 0)
            {
                CrownBottomProcessor crownBottomProcessor = new();
                bool flag = false;
                try
                {
                    crownBottomProcessor.IsTemporaryProcessorSoDontStoreBackupsAtAll = true;
                    crownBottomProcessor.Teeth = list;
                    crownBottomProcessor.m_FinalizeActionCallsReadaptModels = true;
                    crownBottomProcessor.m_FinalizeActionForceCreateMinThicknessMarkers = true;
                    crownBottomProcessor.DoNonInteractivePrepareAndFinalizeAction();

                    flag = true;
                }
                finally
                {
                    // If setup or the action throws, the processor is disposed here before the
                    // exception propagates. On success it is disposed after the block instead, so
                    // it is disposed once on either path.
                    if (!flag)
                    {
                        crownBottomProcessor.Dispose();
                    }
                }

                crownBottomProcessor.Dispose();
            }
        }
    }
}
