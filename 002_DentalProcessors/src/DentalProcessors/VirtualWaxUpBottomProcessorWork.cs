using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The work of the virtual wax-up bottom step: the bottom built on its worker thread, the
    /// undercuts shown on the input parts, and the release of the native helpers.
    /// </summary>
    public partial class VirtualWaxUpBottomProcessor
    {
        /// <summary>
        /// The worker: builds the one freeform bottom of the applicable teeth from the input parts
        /// they use (each once, in world coordinates), lifted along the insertion axis by the first
        /// tooth's minimum distance, and puts it on every applicable tooth (an existing bottom takes
        /// the new mesh). Stops without a result when the watchdog is cancelled.
        /// </summary>
        private unsafe void AsyncUpdateProstheticBaseBottom(object processor)
        {
            try
            {
                List<ToothPart> used = GetAllUsedPartsForInput().Where(p => p.VertexCount > 0 && p.PartType != ToothPartType.VirtualWaxupFreeformBottom).Distinct().ToList();
                if (used.Count == 0 || ApplicableTeeth.Count == 0)
                    return;
                Tooth first = ApplicableTeeth[0];
                var bottom = first[ToothPartType.VirtualWaxupFreeformBottom] ?? new ToothPart(ToothPartType.VirtualWaxupFreeformBottom, used[0].Scene);
                var built = new ToothPart(ToothPartType.VirtualWaxupFreeformBottom, used[0].Scene);
                foreach (ToothPart part in used)
                {
                    if (m_WatchDog?.CancellationPending == true)
                        return;
                    built.CopyIntoMesh(part, true, default(FeatureLabel), default(FeatureLabel));
                }
                double lift = first.GetConstructionParam(ConstructionParam.MinimumDistance);
                IMesh* mesh = IMesh.Copy(built.GetMesh());
                built.Dispose();
                IMesh.Transform(mesh, Matrix4.Translation(InsertionAxis * (double.IsNaN(lift) ? 0 : lift)));
                bottom.MatrixToWorld = Matrix4.Identity;
                bottom.SetMesh(mesh);
                bottom.AxisOcclusal = InsertionAxis;
                foreach (Tooth t in ApplicableTeeth)
                    t.AddPart(bottom);
                bottom.IsAddedToViewer = true;
                m_IsSuccess = m_WatchDog?.CancellationPending != true;
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("VirtualWaxUpBottomProcessor", e), true);
                m_IsSuccess = false;
            }
            finally
            {
                m_IsRunning = false;
            }
        }

        /// <summary>Shows the undercuts against the insertion axis on the input parts and the bottom.</summary>
        private unsafe void ShowUndercuts()
        {
            List<ToothPart> parts = GetAllPartsForInput(false);
            ToothPart bottom = GetVirtualWaxUpBottomPart();
            if (bottom != null && !parts.Contains(bottom))
                parts.Add(bottom);
            foreach (ToothPart part in parts)
                VisualizeUndercutsOnBottom(part, null, 0);
        }

        /// <summary>
        /// Marks the part's undercuts: its undercut visualizer (which shares its mesh) is shown
        /// while a triangle of the part faces away from the insertion axis, and taken off when none
        /// does. The deformed corners name what the user just freeformed; the whole part is looked
        /// at again.
        /// </summary>
        private unsafe void VisualizeUndercutsOnBottom(ToothPart part, CVertex** deformedVertices, int deformedVertexCount)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null)
                return;
            Vec3 axis = InsertionAxis;
            Vec3[] p = part.GetVerticesInWorld();
            bool undercut = false;
            for (int i = 0; i < mesh->TriangleCount && !undercut; i++)
            {
                Vec3 a = p[mesh->Triangles[3 * i]], b = p[mesh->Triangles[3 * i + 1]], c = p[mesh->Triangles[3 * i + 2]];
                undercut = (b - a).Cross(c - a).Dot(axis) < -1e-12;
            }
            if (undercut)
                GetOrCreateUndercutVisualizer(part).Visible = part.Visible;
            else
                RemoveUndercutVisualizer(part);
        }

        /// <summary>Frees the native helpers of the step and takes the undercut visualizers off its parts.</summary>
        private unsafe void Cleanup()
        {
            IMesh.Release(m_UndercutVisualizationHelperMesh);
            m_UndercutVisualizationHelperMesh = null;
            IMesh.Release(m_ScanMesh);
            m_ScanMesh = null;
            PointSearch.Release(m_VanillaMeshPointSearch);
            m_VanillaMeshPointSearch = null;
            PointSearch.Release(m_JawScanPointSearch);
            m_JawScanPointSearch = null;
            if (m_VirtualWaxupBaseBottomVisualizeHelper != null)
            {
                Module1.delete(m_VirtualWaxupBaseBottomVisualizeHelper, (ulong)sizeof(OnViewerFreeformDeformationHandlerNative));
                m_VirtualWaxupBaseBottomVisualizeHelper = null;
            }
            if (ApplicableTeeth.Count > 0 && ApplicableTeeth[0].Jaw != null)
                foreach (ToothPart part in GetAllPartsForInput(false))
                    RemoveUndercutVisualizer(part);
        }

        /// <summary>Disposes an undercut visualizer on the viewer's thread.</summary>
        private static class UndercutVisualizerDisposal
        {
            public delegate void DisposeVisualizerDelegate(ToothPart visualizer);

            public static void DisposeVisualizer(ToothPart visualizer)
            {
                visualizer?.Dispose();
            }
        }
    }
}
