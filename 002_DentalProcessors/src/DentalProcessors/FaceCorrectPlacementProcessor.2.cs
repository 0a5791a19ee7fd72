/*
 * Repositions the face scan by applying the jaw transformation to its mesh both before and after
 * the interactive action. Only the DualscannerFaceScan part is read and modified. The action runs
 * on one thread with jaw movement allowed, and undo backups cover only the applicable teeth. An
 * undo/redo helper is created in the constructor and released on disposal.
 */
using System;
using DentalHelperLib;
using DentalData;
using DentalBaseDotNet;
using DentalProcessors;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions()]
    [ProcessorIsCompatibleWithTheseOtherProcessors(typeof(AddRemoveMeshProcessor))]
    public class FaceCorrectPlacementProcessor : IProcessor
    {
        public UndoRedoControlInformation m_UndoRedoControlInformation;

        public FaceCorrectPlacementProcessor() : base()
        {
            m_DongleModuleID = 35;
            ControlTypeName = @"DentalProcessorControls.FaceScanCorrectPlacementProcessorControl";
            ModifiesOnlyOnePart = true;
            MultithreadAction = false;
            m_UndoRedoControlInformation = new UndoRedoControlInformation();
            JawMovementAllowed = true;
            UndoActionStoreBackupForApplicableTeethOnly = true;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.DualscannerFaceScan);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return GetModifiedParts();
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            foreach (ToothPart tp in GetAllPartsToModify(false))
            {
                if (tp != null)
                {
                    tp.ApplyTransformationToMeshUsingJawMatrix();
                }
            }
            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (ToothPart tp in GetAllPartsToModify(false))
            {
                if (tp != null)
                {
                    // After placement the transformation is applied again and the part is marked
                    // as produced by this processor. The MesialDirection and OcclusalDirection
                    // mesh data are cleared, so direction data kept from before the move is
                    // dropped.
                    tp.ApplyTransformationToMeshUsingJawMatrix();
                    tp.SetProcessorsUsed(typeof(FaceCorrectPlacementProcessor));
                    tp.ClearMeshData("MesialDirection");
                    tp.ClearMeshData("OcclusalDirection");
                }
            }
            GC.KeepAlive(this);
        }

        protected override void Dispose(bool disposing)
        {
            // The release runs inside try so that base.Dispose still executes in finally even if
            // releasing the undo/redo information throws.
            try
            {
                ReleaseUndoRedoControlInformation();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void ReleaseUndoRedoControlInformation()
        {
            // The field is nulled before the helper is cleaned up, so a second call finds null and
            // does nothing.
            var controlInformation = m_UndoRedoControlInformation;
            m_UndoRedoControlInformation = null;
            if (controlInformation != null)
            {
                controlInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
                controlInformation.Dispose();
            }

            GC.KeepAlive(this);
        }
    }
}
