/*
 * Registers a multi-die scan, taking MultiDieScan parts as input and modifying MultiDieScan, Wax
 * and Die parts. The first MultiDieScan input part is found lazily and cached together with a
 * snapshot of its teeth. Temporary extra jaw scans are owned in a private list and are removed and
 * disposed on cleanup or Dispose. WouldReattachExistingProcessorCallUndoAction reports true as
 * soon as any of this cached state is present.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using DentalNesting;

namespace DentalProcessors {
    public class MultiDieRegistrationProcessor : IProcessor {

        public int TextureCoordIndex;

        public UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>
        /// Stays null until ExtraMultiDieScan finds a MultiDieScan input part, and is reset to null
        /// in Dispose.
        /// </summary>
        private DentalData.ToothPart m_ExtraMultiDieScan;

        /// <summary>
        /// Snapshot of the scan part's teeth, taken when the part is first found, so later changes
        /// to that part's teeth do not show up here.
        /// </summary>
        private readonly List<DentalData.Tooth> m_ExtraMultiDieScanTeeth;

        /// <summary>
        /// Exposed only as a copy through TemporaryExtraJawScans, and emptied by
        /// TemporaryExtraJawScansCleanup.
        /// </summary>
        private readonly List<DentalData.ToothPart> m_TemporaryExtraJawScans;



        /// <summary>
        /// The constructor sets all default-parameters needed by the processor
        /// </summary>
        public MultiDieRegistrationProcessor() {
            m_TemporaryExtraJawScans = new List<DentalData.ToothPart>();
            m_ExtraMultiDieScanTeeth = new List<DentalData.Tooth>();
            
            m_ExtraMultiDieScan = null;

            ControlTypeName = "DentalProcessorControls.MultiDieRegistrationProcessorControl";

            MultithreadAction = false;
            JawMovementAllowed = false;

            AllowZeroToothNumber = true;

            TextureCoordIndex = 0;

            _GetPartForInputShouldIncludePartsFromCurrentProcessorBackup = true;
            _GetPartToModifyShouldIncludePartsFromCurrentProcessorBackup = true;
        }

        protected override void Dispose(bool disposing) {
            // Drops the cached scan, removes the temporary scans and disposes the undo/redo
            // information. The base Dispose runs in finally so that it still runs if this cleanup
            // throws.
            try {
                m_ExtraMultiDieScan = null;
                TemporaryExtraJawScansCleanup();
                m_TemporaryExtraJawScans.Clear();
                m_UndoRedoControlInformation?.Dispose();
                m_UndoRedoControlInformation = null;
            }
            finally {
                base.Dispose(disposing);
            }
        }

        public override void UndoAction() {
            base.UndoAction();
        }

        /// <summary>
        /// This method finalizes the performed action.
        /// </summary>
        public override void FinalizeAction() {
            base.FinalizeAction();
        }

        /// <summary>
        /// Returns the types of parts generated or modified by this processor.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts() {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.MultiDieScan, ToothPartType.Wax,
                                                                         ToothPartType.Die);
            return result;
        }

        public override ToothPartTypeCollection GetInputParts() {
            return new ToothPartTypeCollection(ToothPartType.MultiDieScan);
        }


        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (teeth != null && teeth.Count > 0) {
                // Only the first tooth's jaw is checked; if it requires bite registration, no
                // tooth is applicable.
                if (teeth[0].Jaw.BiteRegistrationRequired)
                    return new List<Tooth>();
                // Any applicable teeth get HighPriority; with none, the priority stays as the base
                // call set it.
                priority = HighPriority;
            }
            return teeth;
        }
        public ToothPart ExtraMultiDieScan {
            get {
                if (m_ExtraMultiDieScan != null)
                    return m_ExtraMultiDieScan;
                foreach (var part in GetAllPartsForInput(false)) {
                    // The first non-null MultiDieScan part wins. If none is found the field stays
                    // null and the search runs again on the next access.
                    if (part == null || part.PartType != ToothPartType.MultiDieScan) continue;
                    m_ExtraMultiDieScan = part;
                    m_ExtraMultiDieScanTeeth.Clear();
                    m_ExtraMultiDieScanTeeth.AddRange(m_ExtraMultiDieScan.Teeth);
                    break;
                }

                return m_ExtraMultiDieScan;
            }
        }

        public List<Tooth> ExtraMultiDieScanTeethBeforeProcessor {
            get {
                // Reading through the property first fills the cache, so the teeth snapshot exists
                // before it is copied.
                if (ExtraMultiDieScan == null)
                    return null;
                return new List<Tooth>(m_ExtraMultiDieScanTeeth);
            }
        }
        public List<ToothPart> TemporaryExtraJawScans {
            get {
                // Returns a copy so callers cannot change the internal list.
                return new List<ToothPart>(m_TemporaryExtraJawScans);
            }
        }

        /// <summary>
        /// Each part is removed and disposed, then the list is emptied so the same parts are not
        /// handled twice.
        /// </summary>
        public void TemporaryExtraJawScansCleanup() {
            foreach (var part in m_TemporaryExtraJawScans) {
                part.RemovePart();
                part?.Dispose();
            }
            m_TemporaryExtraJawScans.Clear();

        }

        public override bool? WouldReattachExistingProcessorCallUndoAction() {
            // Returns false only when there is no cached scan, no temporary scans and no teeth
            // snapshot.
            if (m_ExtraMultiDieScan == null &&
                m_TemporaryExtraJawScans.Count <= 0 &&
                m_ExtraMultiDieScanTeeth.Count <= 0)
                return false;
            return true;

        }
    }
}
