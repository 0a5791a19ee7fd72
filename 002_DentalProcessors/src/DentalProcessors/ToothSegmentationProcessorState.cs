using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public abstract partial class ToothSegmentationProcessor
    {
        /// <summary>
        /// The input scan's triangles inside the drawn margin (SegmentMargin), seen along the current tooth's
        /// occlusal axis for segmentation (the vertical when it has none); null, with CreateSegmentError set, when
        /// none lies inside.
        /// </summary>
        protected List<int> TrianglesInsideSegmentMargin(ToothPart input)
        {
            Vec3 axis = CurrentTooth.GetAxisOcclusalForSegmentationOrNaN(false, true, true);
            List<int> inside = GenerateCopyAndPasteModelService.TrianglesInsideMargin(input, SegmentMargin?.Points, axis.isNaN_Or_Infinity ? Vec3.AxisZ : axis, WatchDog);
            if (inside != null && inside.Count > 0)
                return inside;
            CreateSegmentError = "NoScanDataInsideMargin";
            return null;
        }

        /// <summary>
        /// Picks the tooth to segment (BestApplicableTooth) and its input part, and shows only what
        /// the segmentation of that tooth needs.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            m_Viewer = GetScene();
            m_CurrentTooth = BestApplicableTooth();
            m_CurrentInputPart = GetPartForInput(m_CurrentTooth);
            SetInitialPartVisibility();
        }

        /// <summary>
        /// Waits for a segmentation still running; a tooth that got its generated part is marked as
        /// done by this processor.
        /// </summary>
        public override void FinalizeAction()
        {
            m_Thread?.Join();
            base.FinalizeAction();
            if (CurrentTooth != null && GeneratedToothPart != null)
                MarkProcessorWasUsed(CurrentTooth);
        }

        /// <summary>
        /// Whether the processor was used on the tooth: its input part carries the was-used mark
        /// (WasUsedMetaDataKeyForTooth) that MarkProcessorWasUsed leaves.
        /// </summary>
        protected bool ProcessorWasUsed(Tooth tooth)
        {
            ToothPart input = GetPartForInput(tooth);
            return input != null && input.GetMeshData_Int(WasUsedMetaDataKeyForTooth(tooth.ToothNumber)) == 1;
        }

        /// <summary>Marks on the tooth's input part that the processor was used on the tooth.</summary>
        protected void MarkProcessorWasUsed(Tooth tooth)
        {
            GetPartForInput(tooth)?.SetMeshData_Int(WasUsedMetaDataKeyForTooth(tooth.ToothNumber), 1);
        }

        /// <summary>
        /// The deformation weights of the current input part from its vertices' feature labels:
        /// 1 where a vertex carries a label, 0 where it carries none.
        /// </summary>
        protected void SetWeightFromFeatureLabel()
        {
            ToothPart part = CurrentInputPart;
            if (part == null)
                return;
            double[] weights = new double[part.VertexCount];
            for (int i = 0; i < weights.Length; i++)
                weights[i] = part.GetVertexFeatureLabel(i) == FeatureLabel.MESH_VERTEXLABEL_NONE ? 0.0 : 1.0;
            part.SetDeformationWeights(weights);
        }

        /// <summary>Stops a running segmentation and drops the undo information and the correction backup.</summary>
        private unsafe void ReleaseResources()
        {
            CancelThreads();
            undoRedoInformation?.Dispose();
            undoRedoInformation = null;
            m_UndoRedoCorrectionInformation?.Dispose();
            m_UndoRedoCorrectionInformation = null;
            deformationBackup = null;
            backupIndex = -1;
            appliedAtBackupIndex = -1;
            m_disposed = true;
        }
    }
}
