using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// The bite splint bottom step's work: the bottom built on its worker thread, the undercuts it
    /// shows, the minimal thickness marker and the release of its native helpers.
    /// </summary>
    public partial class BiteSplintBottomProcessor
    {
        /// <summary>
        /// The worker: the bottom is the jaw scans of the applicable teeth (each once, in world
        /// coordinates) as one mesh, each vertex moved outward along its normal by the bite splint
        /// teeth's undercut thickness (UserUndercutThickness), kept as the BiteSplintBottom of every
        /// bite splint tooth (an existing bottom takes the new mesh), its occlusal axis the
        /// insertion axis. Stops without a result when the watchdog is cancelled.
        /// </summary>
        private unsafe void AsyncUpdateBiteSplint(object processor)
        {
            try
            {
                List<Tooth> teeth = GetApplicableBiteSplintTeeth();
                List<ToothPart> scans = GetAllPartsForInput(false).Where(p => p.VertexCount > 0).ToList();
                if (teeth.Count == 0 || scans.Count == 0)
                    return;
                IMesh* mesh;
                using (var built = new ToothPart(ToothPartType.BiteSplintBottom, scans[0].Scene))
                {
                    foreach (ToothPart scan in scans)
                    {
                        if (m_WatchDog?.CancellationPending == true)
                            return;
                        built.CopyIntoMesh(scan, true, default(FeatureLabel), default(FeatureLabel));
                        if (m_WatchDog != null)
                            m_WatchDog.ProgressMainStep++;
                    }
                    double gap = IProcessor.GetCombinedParameterForTeeth(teeth, ConstructionParam.UserUndercutThickness) ?? 0.0;
                    mesh = MeshVertexNormals.Offset(built.GetMesh(), double.IsNaN(gap) ? 0.0 : gap);
                }
                ToothPart bottom = teeth[0][ToothPartType.BiteSplintBottom] ?? new ToothPart(ToothPartType.BiteSplintBottom, scans[0].Scene);
                bottom.MatrixToWorld = Matrix4.Identity;
                bottom.SetMesh(mesh);
                bottom.AxisOcclusal = InsertionAxis;
                foreach (Tooth t in teeth)
                {
                    if (t[ToothPartType.BiteSplintBottom] != bottom)
                    {
                        t.RemovePartByType(ToothPartType.BiteSplintBottom);
                        t.AddPart(bottom);
                    }
                }
                bottom.IsAddedToViewer = true;
                m_IsSuccess = m_WatchDog?.CancellationPending != true;
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("BiteSplintBottomProcessor", e), true);
                m_IsSuccess = false;
            }
            finally
            {
                m_IsRunning = false;
            }
        }

        /// <summary>Shows the undercuts against the insertion axis on the input parts (the jaw scans).</summary>
        private void ShowUndercuts()
        {
            foreach (ToothPart part in GetAllPartsForInput(false))
                UndercutTextureCoordinates.Show(part, InsertionAxis, UnderCutTexId);
        }

        /// <summary>Shows the undercuts on the bottom; the deformed corners name what was just freeformed, the whole part is looked at again.</summary>
        private unsafe void VisualizeUndercutsOnBottom(ToothPart bottom, CVertex** deformedVertices, int deformedVertexCount)
        {
            UndercutTextureCoordinates.Show(bottom, InsertionAxis, UnderCutTexId);
        }

        /// <summary>
        /// The marker of the bottom's minimal thickness: the bottom moved outward along its normals
        /// by the thickness, hidden, as the Marker of the bottom's teeth.
        /// </summary>
        private static unsafe ToothPart CreateMinThicknessMarker(float thickness, ToothPart bottom)
        {
            var marker = new ToothPart(ToothPartType.Marker, bottom.Scene) { Visible = false, MatrixToWorld = bottom.MatrixToWorld };
            marker.SetMesh(MeshVertexNormals.Offset(bottom.GetMesh(), thickness));
            foreach (Tooth t in bottom.Teeth)
                t.AddPart(marker);
            bottom.Scene?.AddObject(marker);
            return marker;
        }

        /// <summary>Frees the freeform visualization helper.</summary>
        private unsafe void DestroyVisualizationHelper()
        {
            if (m_BiteSplintVisualizeHelper != null)
            {
                Module1.delete(m_BiteSplintVisualizeHelper, (ulong)sizeof(OnViewerFreeformDeformationHandlerNative));
                m_BiteSplintVisualizeHelper = null;
            }
        }

        /// <summary>Frees the undercut helper mesh, the scan point search, the scan mesh and the visualization helper.</summary>
        private unsafe void ReleaseNativeResources()
        {
            IMesh.Release(m_UndercutVisualizationHelperMesh);
            m_UndercutVisualizationHelperMesh = null;
            PointSearch.Release(m_JawScanPointSearch);
            m_JawScanPointSearch = null;
            IMesh.Release(m_ScanMesh);
            m_ScanMesh = null;
            DestroyVisualizationHelper();
        }
    }
}
