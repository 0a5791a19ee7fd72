/*
 * The offset substructure's own work: the worker that UpdatePostheticBase starts makes the
 * construction part of the current bridge, its virtual prosthetic model moved inwards along its
 * vertex normals by the minimal thickness of the bridge's first tooth (the room left for the
 * veneering), on every tooth of the model; and the adaptation to the margin that FinalizeAction
 * asks for, in which each point of a margin line of the part's teeth draws the part's nearest
 * vertex not drawn yet onto itself, so that the part's border meets the preparation margin.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class OffsetSubstructureProcessor
    {
        private unsafe void AsyncUpdateProstheticBase(object processor)
        {
            AsyncOperationWatchDog watchDog = m_WatchDog;
            bool success = false;
            try
            {
                ToothList bridge = CurrentBridge;
                ToothPart model = null;
                foreach (Tooth tooth in bridge)
                    model = model ?? tooth[ToothPartType.VirtualPostheticModel];
                if (model == null || model.VertexCount == 0 || watchDog.CancellationPending)
                    return;
                watchDog.ProgressMainStep++;
                var part = new ToothPart(ToothPartType.PostheticConstructionParts, model.Scene);
                part.SetMesh(MeshVertexNormals.Offset(model.GetMesh(), -bridge[0].GetConstructionParam(ConstructionParam.MinThickness)));
                part.MatrixToWorld = model.MatrixToWorld;
                foreach (Tooth tooth in model.Teeth)
                {
                    tooth.RemovePartByType(ToothPartType.PostheticConstructionParts);
                    tooth.AddPart(part);
                    watchDog.ProgressMainStep++;
                }
                success = !watchDog.CancellationPending;
            }
            finally
            {
                m_IsSuccess = success;
                m_IsRunning = false;
            }
        }

        /// <summary>
        /// Draws the part's nearest vertex not drawn yet onto each point of its teeth's margin lines and marks the part adapted; a part
        /// already marked is left unless adaptAgain. A part none of whose teeth has a margin line gives DependantObjectMissing.
        /// </summary>
        private unsafe RetVal AdaptPartToMargin(ToothPart part, bool adaptAgain)
        {
            if (part == null || part.VertexCount == 0)
                return RetVal.InvalidParameter;
            if (!adaptAgain && part.GetMeshData_Int("OffsetSubstructureAdaptedToMargin").GetValueOrDefault() > 0)
                return RetVal.Success;
            var marginPoints = new List<Vec3>();
            foreach (Tooth tooth in part.Teeth)
            {
                ToothPart margin = tooth[ToothPartType.MarginLine];
                if (margin != null)
                    marginPoints.AddRange(margin.GetVerticesInWorld());
            }
            if (marginPoints.Count == 0)
                return RetVal.DependantObjectMissing;

            Vec3[] vertices = part.GetVerticesInWorld();
            Matrix4 toPart = part.MatrixToWorld.Inverse();
            var drawn = new HashSet<int>();
            foreach (Vec3 point in marginPoints)
            {
                if (m_WatchDog != null && m_WatchDog.CancellationPending)
                    return RetVal.UserBreak;
                int nearest = -1;
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (!drawn.Contains(i) && (nearest < 0 || vertices[i].distanceTo(point) < vertices[nearest].distanceTo(point)))
                        nearest = i;
                }
                if (nearest < 0)
                    break;
                drawn.Add(nearest);
                part.GetMesh()->SetVertex(nearest, toPart.Mult(point));
            }
            part.SetMeshData_Int("OffsetSubstructureAdaptedToMargin", 1);
            return RetVal.Success;
        }
    }
}
