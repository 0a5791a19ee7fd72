using System.Drawing;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

namespace DentalProcessors
{
    public partial class SurgicalGuideBottomProcessor
    {
        /// <summary>Kept with a base mesh's mesh data: one value a corner, 1 where the corner lies in an undercut, else 0 (the coordinates into the undercut texture).</summary>
        public const string MetaDataKeyForUndercutTextureCoordinates = "SurgicalGuideBottom_UndercutTextureCoordinates";

        /// <summary>The bottom step's result: the guide's bottom.</summary>
        public override ToothPartType GuideDesignResultPartType => ToothPartType.SurgicalGuideBottom;

        /// <summary>
        /// Starts the step on the base mesh chosen for the working jaw's guide (SelectedBottomBaseMesh;
        /// nothing else set it), then as every step.
        /// </summary>
        public override void PrepareAction()
        {
            _selectedBottomBaseMesh = _selectedBottomBaseMeshAtProcessorStart = GetJaw() == null ? null : GetGuideDesignInformation(GetJaw())?.GetBaseMeshForJaw(CurrentWorkingJaw);
            base.PrepareAction();
        }

        /// <summary>
        /// Shows the undercuts against the insertion direction on the parts the bottom is made on: the
        /// gingiva contact surface of the working jaw when there is one, else every base mesh of the
        /// input (the parts HideUndercuts takes them off again).
        /// </summary>
        public unsafe void ShowOrUpdateUndercuts()
        {
            if (SelectedBottomBaseMesh == null && GingivaContactSurfaceForWorkingJaw == null)
                return;
            ToothPart gingivaContactSurface = GingivaContactSurfaceForWorkingJaw;
            foreach (ToothPart item in GetAllPartsForInput(false))
            {
                if (ApplicableBaseMeshTypesForBottomGeneration.Contains(item.PartType) && (gingivaContactSurface == null || item == gingivaContactSurface))
                    VisualizeUndercutsOnBottom(item, null, 0);
            }
        }

        /// <summary>
        /// Marks the part's undercuts: a corner lies in an undercut when one of its triangles faces away
        /// from the insertion direction (the guide could not be put on along it there). The marks are the
        /// part's undercut texture coordinates, shown through the undercut texture; without an insertion
        /// direction the texture is taken off. The deformed corners name what the user just freeformed;
        /// the whole part is looked at again.
        /// </summary>
        protected unsafe void VisualizeUndercutsOnBottom(ToothPart part, CVertex** deformedVertices, int deformedVertexCount)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null)
                return;
            if (!InsertionDirection.HasValue)
            {
                part.RemoveTexture(UnderCutTexId);
                part.SetMeshData_DoubleArray(MetaDataKeyForUndercutTextureCoordinates, null);
                return;
            }
            Vec3 direction = InsertionDirection.Value;
            Vec3[] p = part.GetVerticesInWorld();
            var undercut = new double[mesh->VertexCount];
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                int a = mesh->Triangles[3 * i], b = mesh->Triangles[3 * i + 1], c = mesh->Triangles[3 * i + 2];
                if ((p[b] - p[a]).Cross(p[c] - p[a]).Dot(direction) < -1e-12)
                    undercut[a] = undercut[b] = undercut[c] = 1;
            }
            part.SetMeshData_DoubleArray(MetaDataKeyForUndercutTextureCoordinates, undercut);
            if (part.GetTexture(UnderCutTexId) == null)
                part.SetTexture(UnderCutTexId, true, ITexture.CreateTwoColorTexture1D(part.Viewer, ColorParams.GetColor("SurgicalGuideBottomNoUndercut", Color.Empty), ColorParams.GetColor("SurgicalGuideBottomUndercut", Color.Red), false));
        }

        /// <summary>Frees the step's native helpers (the undercut helper mesh, the jaw scan copy, the freeform handler) and gives back the edit handle's disappear lock.</summary>
        private unsafe void bdny()
        {
            IMesh.Release(m_UndercutVisualizationHelperMesh);
            m_UndercutVisualizationHelperMesh = null;
            IMesh.Release(m_JawScanMeshForCollisionDetection);
            m_JawScanMeshForCollisionDetection = null;
            if (m_OnViewerFreeformDeformationHandler != null)
            {
                Module1.delete(m_OnViewerFreeformDeformationHandler, (ulong)sizeof(OnViewerFreeformDeformationHandlerNative));
                m_OnViewerFreeformDeformationHandler = null;
            }
            ((System.IDisposable)m_insertionDirectionEditInterfaceDisappearLock)?.Dispose();
            m_insertionDirectionEditInterfaceDisappearLock = null;
        }
    }
}
