using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The prosthetic base bottom step's scan and undercut work: the jaw scan it works against, the
    /// undercuts it shows, and the release of its native helpers.
    /// </summary>
    public partial class ProstheticBaseBottomProcessor
    {
        /// <summary>
        /// Takes the jaw scans of the applicable teeth (each once) into one native mesh in world
        /// coordinates, with a point search over it, in place of earlier ones.
        /// </summary>
        private unsafe void UpdateScanMesh()
        {
            Dispose_Unmanaged_Resources();
            using (var scan = new ToothPart(ToothPartType.ProstheticBaseBottom, null))
            {
                foreach (ToothPart part in GetAllPartsForInput(false))
                    scan.CopyIntoMesh(part, true, default(FeatureLabel), default(FeatureLabel));
                m_ScanMesh = IMesh.Copy(scan.GetMesh());
            }
            m_JawScanPointSearch = PointSearch.Create(m_ScanMesh);
            UpdateScanMeshPendingBeforeNextRun = false;
        }

        /// <summary>Shows the undercuts against the insertion axis on the input parts (the jaw scans).</summary>
        private void ShowUndercuts()
        {
            foreach (ToothPart part in GetAllPartsForInput(false))
                UndercutTextureCoordinates.Show(part, InsertionAxis, UnderCutTexId);
        }

        /// <summary>Shows the undercuts on the base bottom; the deformed corners name what was just freeformed, the whole part is looked at again.</summary>
        private unsafe void VisualizeUndercutsOnBottom(ToothPart bottom, CVertex** deformedVertices, int deformedVertexCount)
        {
            UndercutTextureCoordinates.Show(bottom, InsertionAxis, UnderCutTexId);
        }

        /// <summary>Frees the scan mesh, the point searches, the undercut helper mesh and the visualization helper.</summary>
        private unsafe void Dispose_Unmanaged_Resources()
        {
            IMesh.Release(m_ScanMesh);
            m_ScanMesh = null;
            IMesh.Release(m_UndercutVisualizationHelperMesh);
            m_UndercutVisualizationHelperMesh = null;
            PointSearch.Release(m_JawScanPointSearch);
            m_JawScanPointSearch = null;
            PointSearch.Release(m_VanillaMeshPointSearch);
            m_VanillaMeshPointSearch = null;
            if (m_ProstheticBaseBottomVisualizeHelper != null)
            {
                Module1.delete(m_ProstheticBaseBottomVisualizeHelper, (ulong)sizeof(OnViewerFreeformDeformationHandlerNative));
                m_ProstheticBaseBottomVisualizeHelper = null;
            }
        }
    }
}
