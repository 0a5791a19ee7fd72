/*
 * Lets the user reposition the production blank parts of restoration, inlay and onlay teeth by
 * wrapping each part in a ProductionBlankEditInterface for the length of an action. PrepareAction
 * attaches the interfaces, and FinalizeAction or Dispose detaches them and resets the parts'
 * render materials. For undo, one backup matrix is kept per jaw, computed as the part's stored
 * model-analysis matrix multiplied by its MatrixToWorld. UndoAction and RestoreCustomBackup solve
 * back from that product to a MatrixToWorld and then re-place the alignment parts.
 */
using System.Collections.Generic;

using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;

namespace DentalProcessors
{
	public class ProstheticProductionBlankAlignmentProcessor : IProcessor
	{
        /// <summary>
        /// Null while no action is active; AddEditInterfaces creates it and RemoveEditInterfaces
        /// disposes its entries and sets it back to null.
        /// </summary>
        private List<ProductionBlankEditInterface> m_EditInterfaces;
        /// <summary>
        /// Matrix4.Zero means no backup for that jaw, so StoreCustomBackup without overwrite fills
        /// a slot only while it is zero or NaN/infinite. With several parts in one jaw, the first
        /// part wins without overwrite and the last part wins with overwrite.
        /// </summary>
        private Matrix4 m_BackupInitialMatrixToWorldForUpperAlignment;
        private Matrix4 m_BackupInitialMatrixToWorldForLowerAlignment;

        public ProstheticProductionBlankAlignmentProcessor()
		{
			ControlTypeName = "DentalProcessorControls.ProstheticProductionBlankAlignmentProcessorControl";
			JawMovementAllowed = false;
            m_EditInterfaces = null;
            IsTemporaryProcessorSoDontStoreBackupsAtAll = true;

            m_BackupInitialMatrixToWorldForUpperAlignment = Matrix4.Zero;
            m_BackupInitialMatrixToWorldForLowerAlignment = Matrix4.Zero;
        }

        protected override void Dispose(bool disposing)
        {
            // The try/finally makes the base dispose run even if removing the interfaces throws.
            // The finalizer path (disposing false) leaves the managed interfaces alone.
            if (disposing)
            {
                try
                {
                    RemoveEditInterfaces();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.ProstheticProductionBlank |
                ToothPartType.ProstheticDecoration |
                ToothPartType.ProstheticDesignInformation);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Takes the alignment part set minus the directly modified parts, so no part type is
            // reported both directly and indirectly.
            var modifiedPartsIndirectly = ToothPartTypeCollection.ProstheticProductionBlankAlignmentParts.Minus(GetModifiedParts());

            return modifiedPartsIndirectly;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.OriginalSituationModel |
                ToothPartType.OriginalSituationAntagonist |
                ToothPartType.ProstheticAlignmentObject);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.ProstheticProductionBlank |
                ToothPartType.ProstheticDecoration |
                ToothPartType.ProstheticDesignInformation);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.Restoration | ReconstructionType.Inlay | ReconstructionType.Onlay);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The license check runs before the base is consulted; if it fails, an empty list
            // comes back without calling the base.
            if (!LicenseSystemNotReferencedClass.DongleActivatorCheckSyncT(9))
                return new List<Tooth>();

            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if(applicableTeeth?.Count > 0)
            {
                bool? isProductionBlankAlignmentPartsAllowed = ProstheticToothPreset.ProductionBlankAlignment.IsProductionBlankAlignmentAllowedByLicense();
                // The license answer is a nullable bool, so both null and false reject every
                // tooth.
                if (!(isProductionBlankAlignmentPartsAllowed == true))
                {
                    return new List<Tooth>();
                }

                return applicableTeeth;
            }            

            // A null or empty base result also yields an empty list rather than null.
            return new List<Tooth>();
        }

        public override void PrepareAction()
        {
            base.PrepareAction();

            // The edit interfaces are added only after the base preparation has run.
            AddEditInterfaces();
        }

        public override void FinalizeAction()
        {
            // The interfaces are detached before the base finalizes, which is the reverse of the
            // order in PrepareAction.
            RemoveEditInterfaces();

            base.FinalizeAction();
        }

        public override void UndoAction()
        {
            base.UndoAction();

            // The base undo runs first, then the per-jaw matrices are restored, and the blank
            // visualization is refreshed last so it reflects the restored placement.
            RestoreCustomBackup();

            ProstheticBaseProcessor.UpdateRenderEffectProductionBlankVisualization(ApplicableTeeth);
        }

        public override void UndoActionStoreBackup(bool overWriteExistingBackup)
        {
            // The custom backup is captured before the base backup, with the same overwrite flag.
            StoreCustomBackup(overWriteExistingBackup);
            base.UndoActionStoreBackup(overWriteExistingBackup);
        }

        public void RestoreInitialPresetProductionBlankAlignment()
        {
            // Without overwrite, this keeps any existing backup, so an undo returns to the
            // position before the first edit rather than the reset one.
            StoreCustomBackup(false);

            foreach(var toothPart in GetAllPartsToModify(true))
            {
                var storedMatrixToWorldSinceModelAnalysisPlacement = toothPart.GetMeshData_Matrix4(ToothPart.StoreKeyForProstheticToothPresetMatrixSinceModelAnalysisPlacement);
                var matrix = storedMatrixToWorldSinceModelAnalysisPlacement.GetValueOrDefault(Matrix4.Zero);
                if(!matrix.isZero && !matrix.isNaN_Or_Infinity)
                {
                    // Setting MatrixToWorld to the inverse of the stored matrix makes the product
                    // stored × MatrixToWorld, the value StoreCustomBackup records, the identity. A
                    // zero or invalid stored matrix skips this, but the alignment parts are still
                    // re-placed.
                    var matrixToWorld = matrix.Inverse();                    
                    toothPart.MatrixToWorld = matrixToWorld;
                }

                ProstheticToothPreset.ProductionBlankAlignment.PlacePresetProductionBlankAlignmentPartsAccordingToAlignmentObject(toothPart);
            }
        }
        public void DiscardUndoAction()
        {
            // After this, the next StoreCustomBackup(false) captures a fresh starting position for
            // both jaws.
            m_BackupInitialMatrixToWorldForUpperAlignment = Matrix4.Zero;
            m_BackupInitialMatrixToWorldForLowerAlignment = Matrix4.Zero;
        }

        private void AddEditInterfaces()
        {
            if(m_EditInterfaces == null)
            {
                m_EditInterfaces = new List<ProductionBlankEditInterface>();
            }

            foreach(var part in GetAllPartsToModify(true))
            {
                var ei = new ProductionBlankEditInterface(GetScene(), part, new List<ViewerObject> { }, false);
                ei.SerializationDisabled = true;

                // The interface's starting matrix is applied to the part's mesh before the part
                // becomes its child. The rotation center is recomputed only once the part is
                // attached.
                var matrix = ei.MatrixToWorld;
                part.ApplyTransformationToMeshRelative(matrix);

                ei.ChildObjectAdd(part);
                ei.UpdateRotationCenter();

                // Each drag start stores a backup; RemoveEditInterfaces disposes the interface but
                // does not detach this handler.
                ei.EditActionStartEvent += OnEditActionStartEvent;

                m_EditInterfaces.Add(ei);

                // RemoveEditInterfaces swaps this back to the configured material for the part
                // type.
                part.RenderMaterial = part.RenderMaterial_FreeformingAllowed;
            }
        }

        private void RemoveEditInterfaces()
        {
            var oldEditInterfaces = m_EditInterfaces;

            if(oldEditInterfaces != null)
            {
                foreach(var editInterface in oldEditInterfaces)
                {
                    // Null entries in the list are skipped rather than throwing.
                    editInterface?.Dispose();
                }

                m_EditInterfaces.Clear();
                m_EditInterfaces = null;
            }

            // Materials are reset even when no interfaces existed, for example when Dispose runs
            // without a preceding PrepareAction.
            foreach (var part in GetAllPartsToModify(true))
            {
                var color = Config.ColorParams.GetRenderMaterial(part.PartType);
                part.RenderMaterial = color;
            }
        }

        private void OnEditActionStartEvent(BasicEditInterface sender)
        {
            if (GetScene() != null)
            {
                GetScene().FreeformSetIgnoreEventsUntilNextMouseUp();
            }

            // Without overwrite, only the first edit after a reset or discard records the
            // position, so repeated drags keep the original.
            StoreCustomBackup(false);
        }

        private void StoreCustomBackup(bool overWriteExistingBackup)
        {            
            foreach(var part in GetAllPartsToModify(true))
            {
                var matrixToWorld = part.MatrixToWorld;
                var storedMatrixToWorldSinceModelAnalysisPlacement = part.GetMeshData_Matrix4(ToothPart.StoreKeyForProstheticToothPresetMatrixSinceModelAnalysisPlacement);
                // If the part has no stored matrix, the default Zero makes the product zero, and
                // the check below skips the part.
                var storedMatrixForOriginalProductionBlank = (storedMatrixToWorldSinceModelAnalysisPlacement.GetValueOrDefault(Matrix4.Zero)) * matrixToWorld;

                if (!storedMatrixForOriginalProductionBlank.isZero && !storedMatrixForOriginalProductionBlank.isNaN_Or_Infinity)
                {
                    var isUpper = part.IsUpper;
                    // A part whose IsUpper is null is treated as lower jaw.
                    if (isUpper.GetValueOrDefault(false))
                    {
                        if (overWriteExistingBackup || m_BackupInitialMatrixToWorldForUpperAlignment.isZero || m_BackupInitialMatrixToWorldForUpperAlignment.isNaN_Or_Infinity)
                        {
                            m_BackupInitialMatrixToWorldForUpperAlignment = storedMatrixForOriginalProductionBlank;
                        }
                    }
                    else
                    {
                        if (overWriteExistingBackup || m_BackupInitialMatrixToWorldForLowerAlignment.isZero || m_BackupInitialMatrixToWorldForLowerAlignment.isNaN_Or_Infinity)
                        {
                            m_BackupInitialMatrixToWorldForLowerAlignment = storedMatrixForOriginalProductionBlank;
                        }
                    }
                }
            }
        }

        private void RestoreCustomBackup()
        {
            foreach (var part in GetAllPartsToModify(true))
            {
                var storedMatrixToWorldSinceModelAnalysisPlacement = part.GetMeshData_Matrix4(ToothPart.StoreKeyForProstheticToothPresetMatrixSinceModelAnalysisPlacement);
                var storedMatrixToWorld = storedMatrixToWorldSinceModelAnalysisPlacement.GetValueOrDefault(Matrix4.Zero);

                var isUpper = part.IsUpper;
                var storedMatrixForOriginalProductionBlank = isUpper.GetValueOrDefault(false) ? m_BackupInitialMatrixToWorldForUpperAlignment : m_BackupInitialMatrixToWorldForLowerAlignment;

                if (!storedMatrixForOriginalProductionBlank.isZero && !storedMatrixForOriginalProductionBlank.isNaN_Or_Infinity)
                {
                    var oldMatrixToWorld = part.MatrixToWorld;
                    // This rebuilds the same product the backup was taken from. If it already
                    // matches the backup within single precision, the part is left untouched.
                    var oldMatrixToWorldIncludingStoredMatrix = storedMatrixToWorld * oldMatrixToWorld;

                    if (!storedMatrixForOriginalProductionBlank.isAlmostEqual_SinglePrecision(oldMatrixToWorldIncludingStoredMatrix))
                    {
                        // The code solves stored × X = backup for the new MatrixToWorld X, giving
                        // X = stored⁻¹ × backup. If the stored matrix is the identity, X is simply
                        // the backup.
                        Matrix4 matrix = storedMatrixToWorld.Inverse() * storedMatrixForOriginalProductionBlank;
                        part.MatrixToWorld = matrix;

                        ProstheticToothPreset.ProductionBlankAlignment.PlacePresetProductionBlankAlignmentPartsAccordingToAlignmentObject(part);
                    }
                }
            }
        }
    }
}
