using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    /// <summary>
    /// The deformation itself: the gingiva follows the movement of the tooth models on its teeth.
    /// Each gingiva vertex moves by the blend of the tooth models' movements since Initialize,
    /// weighted by the inverse square of its distance to each model (nearest vertex), so a vertex
    /// next to a moved tooth goes with it and one between a moved and a resting tooth goes halfway.
    /// </summary>
    public partial class VirtualGingivaWithToothDeformer
    {
        /// <summary>The gingiva's vertices in world coordinates at Initialize.</summary>
        private Vec3[] m_GingivaStartVertices;

        /// <summary>Per tooth, the weight of each gingiva vertex (the weights of a vertex sum to 1).</summary>
        private readonly Dictionary<Tooth, double[]> m_Weights = new Dictionary<Tooth, double[]>();

        /// <summary>
        /// Takes the current state as the start: the gingiva's vertices and, for each of its teeth
        /// with a supported tooth model, the model's and the gingiva's placement.
        /// </summary>
        private void Initialize(bool useSmoothing)
        {
            ClearNativeData();
            m_GingivaStartVertices = m_Gingiva.GetVerticesInWorld();
            var distances = new Dictionary<Tooth, double[]>();
            foreach (Tooth tooth in m_Gingiva.Teeth)
            {
                ToothPart model = tooth.GetPartByType(SupportedToothPartTypes);
                if (model == null || model == m_Gingiva || model.VertexCount == 0)
                    continue;
                m_ToothModelInfos[tooth] = new ToothModelInfo
                {
                    ToothModel = model,
                    ToothModelStartMatrixToWorld = model.MatrixToWorld,
                    GingivaStartMatrixToWorld = m_Gingiva.MatrixToWorld
                };
                Vec3[] modelVertices = model.GetVerticesInWorld();
                var d = new double[m_GingivaStartVertices.Length];
                for (int i = 0; i < d.Length; i++)
                {
                    double nearest = double.MaxValue;
                    foreach (Vec3 q in modelVertices)
                        nearest = Math.Min(nearest, m_GingivaStartVertices[i].distanceTo(q));
                    d[i] = nearest;
                }
                distances[tooth] = d;
            }
            for (int i = 0; i < m_GingivaStartVertices.Length; i++)
            {
                double sum = 0;
                foreach (double[] d in distances.Values)
                    sum += d[i] == 0 ? double.PositiveInfinity : 1 / (d[i] * d[i]);
                foreach (KeyValuePair<Tooth, double[]> entry in distances)
                {
                    if (!m_Weights.ContainsKey(entry.Key))
                        m_Weights[entry.Key] = new double[m_GingivaStartVertices.Length];
                    double w = entry.Value[i] == 0 ? double.PositiveInfinity : 1 / (entry.Value[i] * entry.Value[i]);
                    m_Weights[entry.Key][i] = double.IsPositiveInfinity(sum) ? (double.IsPositiveInfinity(w) ? 1 : 0) : w / sum;
                }
            }
        }

        /// <summary>Forgets the start state; the gingiva keeps its current shape.</summary>
        private unsafe void ClearNativeData()
        {
            m_pLaplacianMeshProcessing = null;
            foreach (ToothModelInfo info in m_ToothModelInfos.Values)
                info.m_pNativeToothModelInfoData = null;
            m_ToothModelInfos.Clear();
            m_Weights.Clear();
            m_GingivaStartVertices = null;
        }

        /// <summary>
        /// Moves the gingiva's vertices with the tooth models (see the class). With smoothing, each
        /// vertex's movement is averaged once with those of its triangle neighbours.
        /// </summary>
        public unsafe RetVal Update(bool useSmoothing)
        {
            IMesh* mesh = m_Gingiva?.GetMesh();
            if (mesh == null || m_GingivaStartVertices == null || mesh->VertexCount != m_GingivaStartVertices.Length)
                return RetVal.INVALID_PARAMS;
            int n = m_GingivaStartVertices.Length;
            var move = new Vec3[n];
            foreach (KeyValuePair<Tooth, ToothModelInfo> entry in m_ToothModelInfos)
            {
                ToothModelInfo info = entry.Value;
                Matrix4 relative = info.ToothModelStartMatrixToWorld.Inverse() * info.ToothModel.MatrixToWorld;
                double[] w = m_Weights[entry.Key];
                for (int i = 0; i < n; i++)
                    move[i] = move[i] + (relative.Mult(m_GingivaStartVertices[i]) - m_GingivaStartVertices[i]) * w[i];
            }
            if (useSmoothing)
                move = SmoothOverNeighbours(mesh, move);
            Matrix4 toLocal = m_Gingiva.MatrixToWorld.Inverse();
            for (int i = 0; i < n; i++)
                mesh->SetVertex(i, toLocal.Mult(m_GingivaStartVertices[i] + move[i]));
            return RetVal.OK;
        }

        /// <summary>Each value averaged with the values of the vertices it shares a triangle with.</summary>
        private static unsafe Vec3[] SmoothOverNeighbours(IMesh* mesh, Vec3[] values)
        {
            var sum = (Vec3[])values.Clone();
            var count = new int[values.Length];
            for (int t = 0; t < mesh->TriangleCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * t + k], b = mesh->Triangles[3 * t + (k + 1) % 3];
                    sum[a] = sum[a] + values[b];
                    count[a]++;
                    sum[b] = sum[b] + values[a];
                    count[b]++;
                }
            }
            for (int i = 0; i < sum.Length; i++)
                sum[i] = sum[i] / (count[i] + 1);
            return sum;
        }
    }
}
