// Stand-in for the CAD host's processor undo backup (the object behind IProcessor.UndoActionBackup);
// not the host's code. It keeps the processors-used marks of the parts as they were when the
// processor stored its backup, and puts them back on undo.
using System;
using System.Collections.Generic;
using DentalData;

namespace DentalHelperLib
{
    public class ProcessorUndoBackup
    {
        private readonly Dictionary<ToothPart, Dictionary<Type, int>> m_ProcessorsUsed = new Dictionary<ToothPart, Dictionary<Type, int>>();

        /// <summary>When set, parts the step made and did not use are disposed instead of being kept for undo.</summary>
        public bool ForceDisposeOfUnusedPartsInsteadOfRegistering { get; set; }

        /// <summary>Records the parts' processors-used marks; a part recorded before keeps its first record.</summary>
        public void StoreProcessorAppliedFlags(IEnumerable<ToothPart> parts)
        {
            foreach (ToothPart part in parts)
            {
                if (!m_ProcessorsUsed.ContainsKey(part))
                    m_ProcessorsUsed[part] = new Dictionary<Type, int>(part.ProcessorsUsed);
            }
        }

        /// <summary>Puts the recorded processors-used marks back.</summary>
        public void UndoProcessorAppliedFlags()
        {
            foreach (KeyValuePair<ToothPart, Dictionary<Type, int>> entry in m_ProcessorsUsed)
            {
                entry.Key.ProcessorsUsed.Clear();
                foreach (KeyValuePair<Type, int> used in entry.Value)
                    entry.Key.ProcessorsUsed[used.Key] = used.Value;
            }
        }

        private readonly IProcessor m_Processor;

        public ProcessorUndoBackup()
        {
        }

        /// <summary>The undo backup of the processor (which holds the backup of its teeth).</summary>
        public ProcessorUndoBackup(IProcessor processor)
        {
            m_Processor = processor;
        }

        /// <summary>Whether the processor's backup holds the part itself (not a part like it).</summary>
        public bool IsPartInBackupByReferenceCheckOnly(ToothPart part)
        {
            return m_Processor != null && m_Processor.UndoActionBackupHolds(part);
        }

        /// <summary>The tooth's backup: the parts it held when the backup was stored.</summary>
        public ToothUndoBackup GetBackup(Tooth t)
        {
            return new ToothUndoBackup(m_Processor != null ? m_Processor.UndoActionBackupPartsOf(t) : new List<ToothPart>());
        }

        /// <summary>Drops the tooth's backup, releasing its mesh copies when asked.</summary>
        public void RemoveBackup(Tooth t, bool release)
        {
            m_Processor?.UndoActionBackupRemoveTooth(t, release);
        }

        /// <summary>The tooth of the number as the processor's backup holds it (its state when the backup was stored), or null.</summary>
        public Tooth GetExistingBackupToothForNumber(int toothNumber)
        {
            return m_Processor?.UndoActionBackupToothForNumber(toothNumber);
        }

        /// <summary>The parts of the type the processor's backup of the tooth holds (as they were typed when it was stored).</summary>
        public List<ToothPart> GetPartsInThisBackupByTypeForTooth(Tooth t, ToothPartType type)
        {
            return m_Processor == null ? new List<ToothPart>() : m_Processor.UndoActionBackupPartsOfType(t, type);
        }
    }
}
