/*
 * Lets the user rotate prosthetic production blank alignment parts and undo that rotation.
 * PrepareAction wraps each part to modify in a ProductionBlankEditInterface, and FinalizeAction or
 * Dispose removes them again. Base backups are switched off, so the class keeps its own backup:
 * one matrix for the upper jaw and one for the lower. Each is the part's stored
 * ProstheticToothPresetMatrixSinceModelAnalysisPlacement times its MatrixToWorld, and a zero
 * matrix means no backup. RestoreCustomBackup solves that product back into MatrixToWorld, and
 * after every placement change the dependent alignment parts are placed again from the moved part.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using DentalData;
using DentalHelperLib;
using DentalBaseDotNet;

#pragma warning disable CA1416 // Validate platform compatibility

namespace DentalProcessors
{
    /// <summary>
    /// Marks ProstheticToothPlacementProcessor as a processor that must not run in parallel with
    /// this one.
    /// </summary>
    [ProcessorMustNotRunParallelToThisProcessor(new Type[] { typeof(ProstheticToothPlacementProcessor) })]
    public class ProstheticProductionBlankAlignmentProcessor : IProcessor
    {
        #region Constructors

        public ProstheticProductionBlankAlignmentProcessor()
            : base()
        {
            ControlTypeName = "DentalProcessorControls.ProstheticProductionBlankAlignmentProcessorControl";

            JawMovementAllowed = false;

            m_EditInterfaces = null;

            // With base backups off, undo relies on the two custom backup matrices below. They
            // start as zero, the empty value that StoreCustomBackup fills.
            IsTemporaryProcessorSoDontStoreBackupsAtAll = true;

            m_BackupInitialMatrixToWorldForUpperAlignment = Matrix4.Zero;
            m_BackupInitialMatrixToWorldForLowerAlignment = Matrix4.Zero;
        }

        private void ___Dispose(bool disposing) // see http://www.codeproject.com/Articles/15360/Implementing-IDisposable-and-the-Dispose-Pattern-P
        {
            // The finally block makes sure base.Dispose runs even if removing the edit interfaces
            // throws; the edit interfaces are removed only when disposing is true.
            try
            {
                if (disposing)
                {
                    // Release the managed resources you added in
                    // this derived class here.
                    RemoveEditInterfaces();
                }
            }
            finally
            {
                // call the inherited Dispose(bool) method
                base.Dispose(disposing);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        protected override void Dispose(bool disposing) // see http://www.codeproject.com/Articles/15360/Implementing-IDisposable-and-the-Dispose-Pattern-P
        {
            ___Dispose(disposing);
        }

        #endregion Constructors

        #region IProcessor implementation

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticProductionBlankAlignmentPartAggregateUpper);
        }

        // we need to specify only one aggregate here, because the activation and scene update
        // should be done for the upper and lower parts anyway simultaneously
        // also make sure to not duplicate items if the user changes the jaw
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection ret = ToothPartTypeCollection.ProstheticProductionBlankAlignmentParts.Minus(GetModifiedParts());
            return ret;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.UnalignedScanDataJaw);
            return ret;
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ProstheticProductionBlankAlignmentPartAggregateUpper);
        }

        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.ProstheticProductionBlank);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A license failure, a null or empty base result, or a failed preset license check
            // each give an empty list; only an explicit true passes the two license checks.
            if (true != License.IsProducionBlankAlignmentAggregateAllowedByLicense(true))
            {
                return new List<Tooth>();
            }
            List<Tooth>? teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (    (null == teeth)
                 || (0 == teeth.Count)
               )
            {
                return new List<Tooth>();
            }
            if (ProstheticToothPreset.ProductionBlankAlignment.IsProductionBlankAlignmentAllowedByLicense(false) != true)
            {
                return new List<Tooth>();
            }
            return teeth;
        }

        public override void PrepareAction()
        {
            // Base preparation runs first, then the edit interfaces are attached so the parts can
            // be rotated during the action.
            base.PrepareAction();

            AddEditInterfaces();
        }


        public override void FinalizeAction()
        {
            // Removing the edit interfaces, which also resets each part's render material, happens
            // before base finalization.
            RemoveEditInterfaces();

            base.FinalizeAction();
        }


        public override void UndoAction()
        {
            // Base undo runs first, then the custom backup is applied, because base backups are
            // not stored. The production blank visualization of the applicable teeth is refreshed
            // last to show the restored placement.
            base.UndoAction();

            RestoreCustomBackup();

            ProstheticBaseProcessor.UpdateRenderEffectProductionBlankVisualization(ApplicableTeeth);
        }


        // https://stackoverflow.com/questions/22133566/code-contracts-interface-iclasscoderequires-condition-not-found-when-c
        [SuppressMessage("Microsoft.Design", "CA1062:CheckParametersForNull")]
        public override void UndoActionStoreBackup(bool overWriteExistingBackup)
        {
            // The custom backup is stored before the base backup; without overwriting, an existing
            // valid backup for each jaw is kept.
            StoreCustomBackup(overWriteExistingBackup);

            base.UndoActionStoreBackup(overWriteExistingBackup);
        }

        #endregion IProcessor implementation

        #region available to application

        public void RestoreInitialPresetProductionBlankAlignment()
        {
            // The current alignment is stored first, keeping any existing backup, so undo can
            // return to the state before the reset. The edit interfaces are removed while
            // MatrixToWorld is rewritten.
            StoreCustomBackup(false);

            RemoveEditInterfaces();

            foreach (ToothPart toothPart in GetAllPartsToModify(true))
            {
                Matrix4 matrixSinceModelAnalysisPlacement = toothPart.GetMeshData_Matrix4("ProstheticToothPresetMatrixSinceModelAnalysisPlacement") ?? Matrix4.Zero;
                if (   !matrixSinceModelAnalysisPlacement.isZero
                    && !matrixSinceModelAnalysisPlacement.isNaN_Or_Infinity
                   )
                {
                    // Setting MatrixToWorld to the inverse makes its product with the stored
                    // matrix the identity, which is the placement from the model analysis. Parts
                    // whose stored matrix is missing, zero or non-finite keep their current
                    // MatrixToWorld.
                    toothPart.MatrixToWorld = matrixSinceModelAnalysisPlacement.Inverse();
                }

                // Dependent alignment parts are placed again from this part, and the edit
                // interfaces are then rebuilt around the new placement.
                ProstheticToothPreset.ProductionBlankAlignment.PlacePresetProductionBlankAlignmentPartsAccordingToAlignmentObject(toothPart);
            }
            
            AddEditInterfaces();
        }

        // since we do not use the applyprocessor of the base class, we need to do manual undo storing
        public void DiscardUndoAction()
        {
            // A zero matrix is the empty backup: RestoreCustomBackup skips it, and the next
            // StoreCustomBackup fills it even without overwrite.
            m_BackupInitialMatrixToWorldForUpperAlignment = Matrix4.Zero;
            m_BackupInitialMatrixToWorldForLowerAlignment = Matrix4.Zero;
        }

        #endregion

        #region private

        private List<ProductionBlankEditInterface>? m_EditInterfaces;
        private Matrix4 m_BackupInitialMatrixToWorldForUpperAlignment;
        private Matrix4 m_BackupInitialMatrixToWorldForLowerAlignment;

        [SuppressMessage("Microsoft.Design", "CA1062:CheckParametersForNull")]
        private void AddEditInterfaces()
        {
            if (m_EditInterfaces == null)
            {
                m_EditInterfaces = new List<ProductionBlankEditInterface>();
            }

            // blank rotation only around its own middle axis. At the moment it doesn't make any sense to allow movement either...

            foreach (ToothPart tp in GetAllPartsToModify(true))
            {
                // The edit frame uses the part's occlusal direction as Z, falling back to the
                // world Z axis, takes any vector orthogonal to it as X, and is centred at the
                // origin.
                Vec3? dirOptional = tp.GetMeshData_Direction("OcclusalDirection", true);
                Vec3 dirZ = dirOptional ?? Vec3.AxisZ;

                Vec3 dirX = dirZ.GetOrthogonalVector();

                Matrix4 centerOfBlank = Matrix4.TransformationToCoordinateSystem(Vec3.Zero, dirX, dirZ);

                ProductionBlankEditInterface edit = new ProductionBlankEditInterface(GetScene(), tp, new List<ViewerObject>(), false);
                edit.MatrixToWorld = centerOfBlank;
                // An application setting decides whether rotation is restricted to the blank's own
                // occlusal axis, and serialization of the edit interface is turned off.
                edit.ReconstructionContrainsCrowns = Config.ApplicationSettings.TotalProsthesisProstheticProductionBlankRestrictRotationAroundBlankAxisOcclusal;
                edit.SerializationDisabled = true;

                // restore the world transformation and make it relative instead
                Matrix4 m = edit.MatrixToWorld;
                tp.ApplyTransformationToMeshRelative(m);
                edit.ChildObjectAdd(tp, false);
                edit.UpdateRotationCenter();
                // Starting a drag stores the custom backup, so undo returns to the placement from
                // before the first edit.
                edit.EditActionStartEvent += OnEditActionStartEvent;

                m_EditInterfaces.Add(edit);

                tp.RenderMaterial = tp.RenderMaterial_FreeformingAllowed;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:CheckParametersForNull")]
        private void RemoveEditInterfaces()
        {
            // Each edit interface is disposed and the list is dropped, so AddEditInterfaces starts
            // with a new list. The render materials are reset even when no interfaces exist.
            if (m_EditInterfaces != null)
            {
                foreach (ProductionBlankEditInterface edit in m_EditInterfaces)
                {
                    edit?.Dispose();
                }
                m_EditInterfaces.Clear();
                m_EditInterfaces = null;
            }

            foreach (ToothPart toothPart in GetAllPartsToModify(true))
            {
                toothPart.RenderMaterial = Config.ColorParams.GetRenderMaterial(toothPart.PartType);
            }
        }

        private void OnEditActionStartEvent(BasicEditInterface sender)
        {
            if (GetScene() != null)
            {
                // The scene is told to ignore freeform events until the next mouse up. Then the
                // backup is stored without overwriting an existing one.
                GetScene().FreeformSetIgnoreEventsUntilNextMouseUp();
            }

            StoreCustomBackup(false);
        }

        private void StoreCustomBackup(bool overWriteExistingBackup)
        {
            foreach (ToothPart toothPart in GetAllPartsToModify(true))
            {
                // A missing stored matrix becomes zero, so the product m is zero and nothing is
                // stored for that part.
                Matrix4 matrixSinceModelAnalysisPlacement = toothPart.GetMeshData_Matrix4("ProstheticToothPresetMatrixSinceModelAnalysisPlacement") ?? Matrix4.Zero;
                Matrix4 currentTransformation = toothPart.MatrixToWorld;
                Matrix4 m = matrixSinceModelAnalysisPlacement * currentTransformation;
                if (!m.isZero && !m.isNaN_Or_Infinity)
                {
                    // A part whose IsUpper is not true is treated as lower jaw. Without overwrite,
                    // the first valid matrix for a jaw is kept, so later drags do not replace the
                    // pre-edit state. With overwrite, the last part of that jaw wins.
                    if (toothPart.IsUpper == true)
                    {
                        if (   overWriteExistingBackup
                            || (true == m_BackupInitialMatrixToWorldForUpperAlignment.isZero)
                            || (true == m_BackupInitialMatrixToWorldForUpperAlignment.isNaN_Or_Infinity)
                           )
                        {
                            m_BackupInitialMatrixToWorldForUpperAlignment = m;
                        }
                    }
                    else
                    {
                        if (   overWriteExistingBackup
                            || (true == m_BackupInitialMatrixToWorldForLowerAlignment.isZero)
                            || (true == m_BackupInitialMatrixToWorldForLowerAlignment.isNaN_Or_Infinity)
                           )
                        {
                            m_BackupInitialMatrixToWorldForLowerAlignment = m;
                        }
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:CheckParametersForNull")]
        private void RestoreCustomBackup()
        {
            foreach (ToothPart toothPart in GetAllPartsToModify(true))
            {
                Matrix4 matrixSinceModelAnalysisPlacement = toothPart.GetMeshData_Matrix4("ProstheticToothPresetMatrixSinceModelAnalysisPlacement") ?? Matrix4.Zero;
                Matrix4 backup;
                if (true == toothPart.IsUpper)
                {
                    backup = m_BackupInitialMatrixToWorldForUpperAlignment;
                }
                else
                {
                    backup = m_BackupInitialMatrixToWorldForLowerAlignment;
                }
                // A zero or non-finite backup means nothing was stored for this jaw, so the part
                // is left as it is.
                if (   !backup.isZero
                    && !backup.isNaN_Or_Infinity
                   )
                {
                    Matrix4 currentTransformation = toothPart.MatrixToWorld;
                    Matrix4 target = matrixSinceModelAnalysisPlacement * currentTransformation;
                    // Parts already matching the backup within single precision are not rewritten.
                    // Otherwise MatrixToWorld becomes the inverse of the stored matrix times the
                    // backup, so the stored matrix times MatrixToWorld equals the backup again,
                    // and the dependent parts are placed again.
                    if (!backup.isAlmostEqual_SinglePrecision(target))
                    {
                        Matrix4 undoStep = backup;
                        Matrix4 fix = matrixSinceModelAnalysisPlacement.Inverse() * undoStep;
                        toothPart.MatrixToWorld = fix;

                        ProstheticToothPreset.ProductionBlankAlignment.PlacePresetProductionBlankAlignmentPartsAccordingToAlignmentObject(toothPart);
                    }
                }
            }
        }

        #endregion private
    }
}

#pragma warning restore CA1416 // Validate platform compatibility
