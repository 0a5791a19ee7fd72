/*
 * Picks the tooth record numbered 0 for reconstruction selection, gated by an application setting.
 * GetApplicableTeeth prefers the first tooth 0 that already holds an original mesh and claims it
 * with high priority. Failing that, once LastTooth0WhereThisWasApplicable is set, it returns every
 * tooth numbered 0 at priority 0. On finalize, each tooth's part to modify is reported through a
 * queued mesh-modified event.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    /// <summary>
    /// Provides the reconstruction selection when in post operative prosthetic mode
    /// </summary>
    public class ReconstructionSelectionProcessor : IProcessor
    {
        public Tooth LastTooth0WhereThisWasApplicable;
        public List<ToothPart> _tooth0Parts;
        public List<Tooth> _addedTooth0Teeth;

        public List<Tooth> _addedTeeth;
        public List<Tooth> _removedTeeth;

        public List<Tooth> _addedAntagonistTeeth;
        public List<Tooth> _addedSpecialyHealthyTeethAutomatically;

        public Tooth LastDefinedTooth;

        private Dictionary<Tooth, IntPtr> m_MeshBackup;

        public ReconstructionSelectionProcessor()
            : base()
        {
            ControlTypeName = "DentalProcessorControls.ReconstructionSelectionProcessorControl";
            ModifiesOnlyOnePart = false;
            MultithreadAction = false;
            // Tooth number 0 must be allowed, because every path in GetApplicableTeeth selects
            // only teeth numbered 0.
            AllowZeroToothNumber = true;

            // With the setting off, the dongle ID is the literal 9966 rather than the module
            // constant, and GetApplicableTeeth then returns an empty list anyway.
            if (DentalData.Config.ApplicationSettings.ReconstructionSelectionProcessorEnabled)
            {
                m_DongleModuleID = (uint)DongleChecks.Module_ID.RECONSTRUCTION_AND_ANTAG_PROCESSOR;
            }
            else
            {
                m_DongleModuleID = 9966;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (!DentalData.Config.ApplicationSettings.ReconstructionSelectionProcessorEnabled)
                return new List<Tooth>();

            // Priority is reset before the search, so the fallback and empty results report 0.
            priority = 0;          
            foreach (var t in tryTeeth)
            {
                if (t.ToothNumber == 0 && t[ToothPartType.TOOTH_PART_ORIGINAL_MESH] != null)
                {
                    var l = new List<Tooth>();
                    l.Add(t);

                    priority = HighPriority;
                    return l;
                }
            }

            // A tooth 0 without an original mesh still qualifies once a tooth 0 was recorded. All
            // such teeth are returned, not just the first.
            if(LastTooth0WhereThisWasApplicable != null)
            {
                var l = new List<Tooth>();
                foreach (var t in tryTeeth)
                {
                    if(t.ToothNumber == 0)
                    {
                        l.Add(t);
                    }
                }
                return l;
            }

            return new List<Tooth>();
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // Queues a mesh-modified event for the part chosen for this tooth, and does not call
            // the base FinalizeActionForTooth.
            ToothPart changedToothPart = GetPartToModify(t);
            EnqueueToothPartMeshModifiedEvent(changedToothPart, new OnToothPartChangedEventArgs());
        }
    }
}
