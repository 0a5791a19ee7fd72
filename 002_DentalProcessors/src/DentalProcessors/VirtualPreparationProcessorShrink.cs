using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The shrinking itself: the shrunk result is the preparation part moved inwards along its
    /// surface normals by the tooth's shrinking construction parameter, its open border (the
    /// margin) kept where it is. And the one-tooth parts the planning shows with it: the pulpa
    /// protection zones and the estimated tooth mass loss. The kernel's offsets of those by the
    /// pulpa distances and its comparison of the surfaces are not here: each is its source as it is.
    /// </summary>
    public partial class VirtualPreparationProcessor
    {
        /// <summary>Makes (or makes again) the tooth's shrunk result from its preparation part.</summary>
        public override unsafe void FinalizeActionForTooth(Tooth t)
        {
            base.FinalizeActionForTooth(t);
            ToothPart preparation = GetPreparationPart(t);
            if (preparation == null || preparation.TriangleCount == 0)
                return;
            ToothPartType resultType = GetShrunkResultToothPartType(t).Value;
            ToothPart result = t[resultType];
            if (result == null)
            {
                result = new ToothPart(resultType, preparation.Scene);
                t.AddPart(result);
            }
            result.MatrixToWorld = Matrix4.Identity;
            result.SetMesh(ShrunkCopy(preparation, t.GetConstructionParam(GetShrinkingConstructionParam(t))));
            result.SetProcessorsUsed(GetType());
        }

        /// <summary>
        /// A copy of the part (world coordinates) whose corners, but those of its open border, are
        /// moved by the distance against their normals (the mean of the normals of their triangles).
        /// </summary>
        private static unsafe IMesh* ShrunkCopy(ToothPart part, double distance)
        {
            IMesh* mesh = part.GetMesh();
            Vec3[] corners = part.GetVerticesInWorld();
            var normals = new Vec3[corners.Length];
            var edges = new HashSet<(int, int)>();
            for (int i = 0; i < mesh->TriangleCount; i++)
            {
                int a = mesh->Triangles[3 * i], b = mesh->Triangles[3 * i + 1], c = mesh->Triangles[3 * i + 2];
                Vec3 n = (corners[b] - corners[a]).Cross(corners[c] - corners[a]);
                normals[a] += n;
                normals[b] += n;
                normals[c] += n;
                edges.Add((a, b));
                edges.Add((b, c));
                edges.Add((c, a));
            }
            var border = new HashSet<int>();
            foreach ((int a, int b) in edges)
            {
                if (!edges.Contains((b, a)))
                {
                    border.Add(a);
                    border.Add(b);
                }
            }
            IMesh* copy = IMesh.Create(corners.Length, mesh->TriangleCount);
            for (int i = 0; i < corners.Length; i++)
            {
                bool moves = !border.Contains(i) && !normals[i].isZeroVector;
                copy->SetVertex(i, moves ? corners[i] - normals[i].GetNormalized() * distance : corners[i]);
            }
            for (int i = 0; i < 3 * mesh->TriangleCount; i++)
                copy->Triangles[i] = mesh->Triangles[i];
            return copy;
        }

        /// <summary>
        /// The tooth's pulpa protection zone from its enamel (else its adapted tooth model) and the
        /// smaller unavailable area from its preparation base, each made where it is missing or when
        /// forced. Returns the protection zone, else the smaller area, else null.
        /// </summary>
        public static ToothPart CreateOrUpdateGenerateVirtualPulpaProtectionZone(Tooth t, bool forceUpdate, AsyncOperationWatchDog wd)
        {
            ToothPart zone = CopyInto(t, t[ToothPartType.Enamel] ?? t[ToothPartType.PreparationAdaptedToothModel], ToothPartType.PulpaProtectionZone, forceUpdate);
            ToothPart smaller = CopyInto(t, t[ToothPartType.VirtualPreparationBase], ToothPartType.UnavailableAreaSmallerPulpaProtectionZone, forceUpdate);
            return zone ?? smaller;
        }

        /// <summary>
        /// The estimated tooth mass loss of the preparation: the tooth's mass loss part, made again
        /// from the surface the preparation is cut from (the tooth's enamel, else its adapted tooth
        /// model, else its preparation base), naming the preparation it belongs to.
        /// </summary>
        public static ToothPart CreateOrUpdateEstimatedToothMassLossParts(ToothPart preparation, AsyncOperationWatchDog wd)
        {
            Tooth t = preparation.Tooth;
            if (t == null)
                return null;
            ToothPart loss = CopyInto(t, t[ToothPartType.Enamel] ?? t[ToothPartType.PreparationAdaptedToothModel] ?? t[ToothPartType.VirtualPreparationBase], ToothPartType.ToothMassLoss, true);
            loss?.SetMeshData_String("ToothMassLossOfPreparation", preparation.PartType.ToString());
            return loss;
        }

        /// <summary>The tooth's part of the type as a copy of the source (made when missing or forced), or null without a source.</summary>
        private static ToothPart CopyInto(Tooth t, ToothPart source, ToothPartType type, bool forceUpdate)
        {
            if (source == null)
                return null;
            ToothPart part = t[type];
            if (part != null && !forceUpdate)
                return part;
            if (part == null)
            {
                part = new ToothPart(type, source.Scene);
                t.AddPart(part);
            }
            part.CopyMeshFrom(source);
            part.MatrixToWorld = source.MatrixToWorld;
            return part;
        }
    }
}
