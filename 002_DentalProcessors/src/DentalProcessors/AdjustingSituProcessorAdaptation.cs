/*
 * The adaptation itself. Each step moves the corners of a tooth's model (its part to modify) towards
 * the situation scan by at most the step length: the tooth's own scan, else the scan of its jaw
 * (CreateSituModels). Corners farther from the scan than the movement length keep their place, no
 * corner comes closer than desiredDistanceToNeighbor to a neighbouring tooth's model, and a tooth
 * whose corners all lie within targetCloseness of the scan is finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalOcclusion;

namespace DentalProcessors
{
    public partial class AdjustingSituProcessor
    {
        /// <summary>
        /// The situation scans of the lower and the upper jaw for the run: the jaw's one scan, or its
        /// scans merged into one (in world coordinates); null for a jaw without any.
        /// </summary>
        private void CreateSituModels()
        {
            FinaliseInternalSituModels();
            Jaw jaw = ApplicableTeeth[0].Jaw;
            situMeshTemporaryLower = CreateSituModel(jaw.AllPartsOfType(ToothPartType.SITU, false));
            situMeshTemporaryUpper = CreateSituModel(jaw.AllPartsOfType(ToothPartType.SITU, true));
        }

        private void FinaliseInternalSituModels()
        {
            foreach (ViewerObject model in new[] { situMeshTemporaryLower, situMeshTemporaryUpper })
            {
                if (model != null && !(model is ToothPart))
                    model.Dispose();
            }
            situMeshTemporaryLower = situMeshTemporaryUpper = null;
        }

        private static unsafe ViewerObject CreateSituModel(List<ToothPart> scans)
        {
            if (scans.Count <= 1)
                return scans.FirstOrDefault();
            IMesh* mesh = IMesh.Create(scans.Sum(s => s.VertexCount), scans.Sum(s => s.TriangleCount));
            int vertex = 0, triangle = 0;
            foreach (ToothPart scan in scans)
            {
                IMesh* source = scan.GetMesh();
                foreach (Vec3 v in scan.GetVerticesInWorld())
                    mesh->SetVertex(vertex++, v);
                for (int i = 0; i < scan.TriangleCount * 3; i++)
                    mesh->Triangles[triangle++] = source->Triangles[i] + vertex - scan.VertexCount;
            }
            var model = new ViewerObject();
            model.SetMesh(mesh);
            return model;
        }

        /// <summary>One step of the run for the tooth (see the file's head); the tooth is then one whose thickness is assured.</summary>
        private void ExecuteActionForTooth(Tooth t)
        {
            ToothPart part = GetPartToModify(t);
            ViewerObject situ = t[ToothPartType.SITU] ?? (t.IsUpper == true ? situMeshTemporaryUpper : situMeshTemporaryLower);
            if (part == null || situ == null || situ.TriangleCount == 0)
                return;
            bool finished = AdaptPartTowardsSitu(part, situ, m_dings);
            foreach (Tooth n in new[] { t.MesialNeighbor, t.DistalNeighbor })
            {
                ToothPart neighbor = n == null || part.Teeth.Contains(n) ? null : GetPartToModify(n) ?? GetPartForInput(n);
                if (neighbor != null && neighbor != part && neighbor.TriangleCount > 0)
                    KeepAwayFrom(part, neighbor, desiredDistanceToNeighbor);
            }
            lock (finishedTeeth)
            {
                finishedTeeth[t.ToothNumber] = finished;
                if (!teethToAssureThickness.Contains(t))
                    teethToAssureThickness.Add(t);
            }
        }

        /// <summary>
        /// Moves each corner within the movement length of the scan towards its nearest point on it,
        /// by at most the step; true when every such corner lies within targetCloseness of the scan.
        /// </summary>
        private static unsafe bool AdaptPartTowardsSitu(ToothPart part, ViewerObject situ, double step)
        {
            Vec3[] corners = part.GetVerticesInWorld();
            bool finished = true;
            foreach (CVertexExtended v in Occlusions.Measure(corners, CollisionDetectionService.GetWorldTriangles(situ)).Vertices)
            {
                double distance = Math.Abs(v.Distance);
                if (distance > maxMovementLength)
                    continue;
                if (distance > targetCloseness)
                    finished = false;
                if (distance > 0)
                    corners[v.Index] = v.Position + (v.OnAntagonist - v.Position) * (Math.Min(step, distance) / distance);
            }
            SetWorldCorners(part, corners);
            return finished;
        }

        /// <summary>Moves the corners that lie closer to the other part than the distance (or inside it) out to that distance.</summary>
        private static void KeepAwayFrom(ToothPart part, ToothPart other, double distance)
        {
            Vec3[] corners = part.GetVerticesInWorld();
            foreach (CVertexExtended v in Occlusions.Measure(corners, CollisionDetectionService.GetWorldTriangles(other)).Vertices)
            {
                if (v.Distance < distance)
                    corners[v.Index] = v.OnAntagonist + v.AntagonistNormal * distance;
            }
            SetWorldCorners(part, corners);
        }

        private static unsafe void SetWorldCorners(ToothPart part, Vec3[] corners)
        {
            IMesh* mesh = part.GetMesh();
            Matrix4 toPart = part.MatrixToWorld.Inverse();
            for (int i = 0; i < corners.Length; i++)
                mesh->SetVertex(i, toPart.Mult(corners[i]));
        }

        /// <summary>
        /// Adapts the connectors of the applicable teeth to the situation scan of their jaw in the
        /// steps of a run (the movement length in ten steps), until each is finished or the run is
        /// cancelled.
        /// </summary>
        private void ExecuteAdjustingConnectors(AsyncOperationWatchDog watchDog)
        {
            CreateSituModels();
            const int steps = 10;
            foreach (ToothPart connector in ApplicableTeeth.SelectMany(t => t.GetAllPartsByType(ToothPartType.Connector)).Distinct())
            {
                ViewerObject situ = connector.IsUpper == true ? situMeshTemporaryUpper : situMeshTemporaryLower;
                for (int c = 0; situ != null && c < steps && watchDog?.CancellationPending != true; c++)
                {
                    if (AdaptPartTowardsSitu(connector, situ, maxMovementLength / steps))
                        break;
                }
            }
        }
    }
}
