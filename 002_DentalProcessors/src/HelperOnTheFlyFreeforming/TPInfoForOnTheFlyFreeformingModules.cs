using System;
using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;
using HelperOnTheFlyFreeformingNative;
using static HelperOnTheFlyFreeformingNative.HelperOnTheFlyNative;

namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// The on-the-fly modules of one tooth part. The deformed shape is always worked out from the
    /// reference (the part's mesh when the modules were set up): first the abrasion (the cusps down
    /// to a level along the occlusal axis), then the push out of the antagonists (a vertex behind an
    /// antagonist's surface goes onto it), then the minimal thickness (a vertex behind the marker's
    /// surface goes onto it). UpdateTPInViewer hands the result to the part.
    /// </summary>
    public partial class TPInfoForOnTheFlyFreeforming
    {
        private uint m_OptionsMask;

        /// <summary>
        /// The starting values of the modules (the acting states stay as the helper set them): the
        /// abrasion the part was left with, no pending abrasion or deformation update.
        /// </summary>
        public void InitTPI_Defaults()
        {
            m_currentAbrasionRatio = (float)(m_forTP?.GetMeshData_Double("OnTheFly_CurrentAbrasionRatio") ?? 0.0);
            m_newAbrasionRatio = 0.0f;
            m_FeatureDeform_DelayedInitRequired = true;
            m_RequireDeformationUpdate = false;
        }

        /// <summary>
        /// Sets up the modules: the deformation data from the part's mesh (kept when it exists), the
        /// part as antagonist of others and its minimal thickness marker. False without a mesh.
        /// </summary>
        public unsafe bool InitTPI_Modules()
        {
            if (m_forTP == null || m_forTP.GetMesh() == null)
                return false;
            CheckAndUpdateMetaData(m_forTP);
            if (m_TPMeshData == null)
                m_TPMeshData = HelperOnTheFlyTPData_Create(m_forTP);
            if (m_TPMeshData == null)
                return false;
            State(m_TPMeshData).OptionsMask = m_OptionsMask;
            bool valid = InitTPI_GivenToothAsAntagonist();
            if (!Reinit_MinThicknessData())
                valid = false;
            m_ReferencesValidAfterUndoRedo = true;
            return valid;
        }

        /// <summary>Sets the modules up again from the part's mesh as it is now.</summary>
        public bool ReinitTPI_Modules()
        {
            DisposeUnmanagedResource();
            return InitTPI_Modules();
        }

        /// <summary>
        /// The part's minimal thickness marker as reference surface; true when there is none (nothing
        /// to keep), false when it cannot be read.
        /// </summary>
        public bool Reinit_MinThicknessData()
        {
            if (m_GivenToothMinThicknessInfo != null)
            {
                m_GivenToothMinThicknessInfo.Dispose();
                m_GivenToothMinThicknessInfo = null;
            }
            ToothPart marker = GetMinThicknessMarkerPart(m_forTP);
            if (marker == null)
                return true;
            m_GivenToothMinThicknessInfo = new OnTheFlyAntagonistInfo();
            if (m_GivenToothMinThicknessInfo.Init(marker, OnTheFlyAntagonistInfoType.OTFAIT_Ignore, this, 0.0, m_OrthoPlanningMode, true))
                return true;
            m_GivenToothMinThicknessInfo.Dispose();
            m_GivenToothMinThicknessInfo = null;
            return false;
        }

        /// <summary>
        /// After an undo or redo (or when asked, or when the part's mesh is no longer the data's),
        /// the modules are set up again from the part's mesh.
        /// </summary>
        public void UpdateReferenceToBeValidAfterUndoRedo(bool forceUpdate = false)
        {
            if (forceUpdate || !m_ReferencesValidAfterUndoRedo || AReinitIsRequired())
                ReinitTPI_Modules();
        }

        /// <summary>Takes the part's mesh as it is now as the reference of the deformation.</summary>
        public unsafe void ResetAndInit_OffsetArrays_FromMesh()
        {
            if (m_TPMeshData == null)
                return;
            DisposeUnmanagedResource();
            m_TPMeshData = HelperOnTheFlyTPData_Create(m_forTP);
            if (m_TPMeshData != null)
                State(m_TPMeshData).OptionsMask = m_OptionsMask;
        }

        /// <summary>Which reactions act (see HelperOnTheFlyFreeforming.GetOptionsMaskFor).</summary>
        public unsafe void SetOptionsMask(uint optionsMask)
        {
            m_OptionsMask = optionsMask;
            if (m_TPMeshData != null)
                State(m_TPMeshData).OptionsMask = optionsMask;
        }

        /// <summary>Keeps the abrasion ratio with the part, so it is there again after an undo or a reload.</summary>
        public void StoreMetaData_CurrentState()
        {
            m_forTP?.SetMeshData_Double("OnTheFly_CurrentAbrasionRatio", m_currentAbrasionRatio);
        }

        /// <summary>
        /// Takes the new abrasion ratio (added to the current one, kept between 0 and 1) and works
        /// the deformed shape out again. False without deformation data.
        /// </summary>
        public unsafe bool UpdateToothAbrasion()
        {
            if (m_TPMeshData == null)
                return false;
            m_currentAbrasionRatio = Math.Max(0f, Math.Min(1f, m_currentAbrasionRatio + m_newAbrasionRatio));
            m_newAbrasionRatio = 0f;
            HelperOnTheFlyNative.TPDataState state = State(m_TPMeshData);
            state.Deformed = Abraded(state.Reference);
            return true;
        }

        /// <summary>
        /// Works the deformed shape out from the reference (moved by the correction, in the part's
        /// coordinates): abrasion, then the antagonists, then the minimal thickness, each when its
        /// module acts on the part.
        /// </summary>
        public unsafe void DeformWith(ref Matrix4 correction)
        {
            if (m_TPMeshData == null || m_forTP == null)
                return;
            HelperOnTheFlyNative.TPDataState state = State(m_TPMeshData);
            Vec3[] shape = Abraded(state.Reference);
            for (int i = 0; i < shape.Length; i++)
                shape[i] = correction.Mult(shape[i]);
            if (m_ActingState_DeformationWithAntagonist > OnTheFlyActingState.ToothPartActingState_Inactive && m_AllPossibleAntagonistsInfo != null)
            {
                foreach (OnTheFlyAntagonistInfo antagonist in m_AllPossibleAntagonistsInfo)
                {
                    if (antagonist != null && antagonist != m_GivenToothAsAntagonistInfo)
                        PushOutOf(antagonist, shape);
                }
            }
            state.Deformed = shape;
            if (m_ActingState_DeformationWithMinThickness > OnTheFlyActingState.ToothPartActingState_Inactive)
            {
                Matrix4 identity = Matrix4.Identity;
                DeformWithMinThickness(ref identity);
            }
        }

        /// <summary>Keeps the deformed shape (moved by the correction) out of the minimal thickness marker.</summary>
        public unsafe void DeformWithMinThickness(ref Matrix4 correction)
        {
            if (m_TPMeshData == null || m_forTP == null || m_GivenToothMinThicknessInfo == null)
                return;
            HelperOnTheFlyNative.TPDataState state = State(m_TPMeshData);
            Vec3[] shape = (Vec3[])state.Deformed.Clone();
            for (int i = 0; i < shape.Length; i++)
                shape[i] = correction.Mult(shape[i]);
            PushOutOf(m_GivenToothMinThicknessInfo, shape);
            state.Deformed = shape;
        }

        /// <summary>
        /// The shape with its cusps taken down to the current abrasion level along the occlusal axis (the
        /// part's, else its tooth's).
        /// </summary>
        private Vec3[] Abraded(Vec3[] shape)
        {
            var result = (Vec3[])shape.Clone();
            if (m_currentAbrasionRatio <= 0 || result.Length == 0)
                return result;
            Vec3 worldAxis = m_forTP.GetMeshData_Direction("OcclusalDirection", true) ?? m_forTP.AxisOcclusal;
            if (worldAxis.isNaN_Or_Infinity && m_forTP.Tooth != null)
                worldAxis = m_forTP.Tooth.AxisOcclusal;
            Vec3 axis = m_forTP.MatrixToWorld.Inverse().MultDirMatrix(worldAxis).GetNormalized();
            double top = double.MinValue, bottom = double.MaxValue;
            foreach (Vec3 v in result)
            {
                top = Math.Max(top, v.Dot(axis));
                bottom = Math.Min(bottom, v.Dot(axis));
            }
            double level = top - m_currentAbrasionRatio * (top - bottom);
            for (int i = 0; i < result.Length; i++)
            {
                double h = result[i].Dot(axis);
                if (h > level)
                    result[i] = result[i] - axis * (h - level);
            }
            return result;
        }

        /// <summary>Moves each vertex (the part's coordinates) that lies behind the reference surface onto it.</summary>
        private unsafe void PushOutOf(OnTheFlyAntagonistInfo reference, Vec3[] shape)
        {
            Vec3[] surface = reference.ReferenceVertices();
            IMesh* mesh = reference.ReferenceMesh;
            if (surface == null || mesh == null)
                return;
            Matrix4 toWorld = m_forTP.MatrixToWorld, toLocal = toWorld.Inverse();
            for (int i = 0; i < shape.Length; i++)
            {
                Vec3 p = toWorld.Mult(shape[i]);
                if (NearestOnMesh(p, surface, mesh, out Vec3 nearest, out Vec3 normal, out double distance) && distance < 0)
                    shape[i] = toLocal.Mult(nearest);
            }
        }

        /// <summary>A pontic whose mesh is closed: every triangle edge is shared by two triangles.</summary>
        public static unsafe bool ConsiderAsPonticClosedMesh(ToothPart forTP)
        {
            if (!ConsiderAsPontic(forTP) || forTP.GetMesh() == null)
                return false;
            IMesh* mesh = forTP.GetMesh();
            var edges = new Dictionary<long, int>();
            for (int t = 0; t < mesh->TriangleCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh->Triangles[3 * t + k], b = mesh->Triangles[3 * t + (k + 1) % 3];
                    long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                    edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }
            return mesh->TriangleCount > 0 && !edges.ContainsValue(1);
        }

        /// <summary>Whether both parts have meshes of as many vertices and triangles (so vertex i of one mirrors vertex i of the other).</summary>
        public unsafe bool HasSimilarMirroredMeshStructureAs(TPInfoForOnTheFlyFreeforming other)
        {
            IMesh* own = m_forTP?.GetMesh(), theirs = other?.m_forTP?.GetMesh();
            return own != null && theirs != null && own->VertexCount == theirs->VertexCount && own->TriangleCount == theirs->TriangleCount;
        }

        /// <summary>
        /// The reflection that takes the other part onto this one: about the plane halfway between
        /// the two parts' centres, at right angles to the line between them.
        /// </summary>
        private Matrix4 MirrorFrom(TPInfoForOnTheFlyFreeforming other)
        {
            Vec3 from = other.m_forTP.GetCenter(), to = m_forTP.GetCenter();
            Vec3 n = (to - from).GetNormalized();
            Vec3 mid = (from + to) / 2;
            double d = mid.Dot(n);
            // p' = p - 2 (p.n - d) n
            return new Matrix4(
                1 - 2 * n.x * n.x, -2 * n.x * n.y, -2 * n.x * n.z, 2 * d * n.x,
                -2 * n.y * n.x, 1 - 2 * n.y * n.y, -2 * n.y * n.z, 2 * d * n.y,
                -2 * n.z * n.x, -2 * n.z * n.y, 1 - 2 * n.z * n.z, 2 * d * n.z,
                0, 0, 0, 1);
        }

        /// <summary>
        /// Gives this part the mirror image of the other part's mesh (the triangles turned, so they
        /// face outward again) and sets the modules up again from it. False when either part has no mesh.
        /// </summary>
        public unsafe bool MirrorMeshesAndReinitFrom(TPInfoForOnTheFlyFreeforming other)
        {
            IMesh* source = other?.m_forTP?.GetMesh();
            if (source == null || m_forTP == null || other == this)
                return false;
            Matrix4 mirror = MirrorFrom(other), toLocal = m_forTP.MatrixToWorld.Inverse();
            Vec3[] world = other.m_forTP.GetVerticesInWorld();
            IMesh* mirrored = IMesh.Create(source->VertexCount, source->TriangleCount);
            for (int i = 0; i < world.Length; i++)
                mirrored->SetVertex(i, toLocal.Mult(mirror.Mult(world[i])));
            for (int t = 0; t < source->TriangleCount; t++)
            {
                mirrored->Triangles[3 * t] = source->Triangles[3 * t];
                mirrored->Triangles[3 * t + 1] = source->Triangles[3 * t + 2];
                mirrored->Triangles[3 * t + 2] = source->Triangles[3 * t + 1];
            }
            m_forTP.SetMesh(mirrored);
            bool ok = ReinitTPI_Modules();
            m_SymmetryDataInSynch = other.m_SymmetryDataInSynch = ok;
            return ok;
        }

        /// <summary>Takes the mirror image of the other part's deformed shape (vertex i of one mirrors vertex i of the other) and shows it.</summary>
        public unsafe void MirrorDataAndSynchFrom(TPInfoForOnTheFlyFreeforming other)
        {
            if (!HasSimilarMirroredMeshStructureAs(other) || m_TPMeshData == null || other.m_TPMeshData == null)
                return;
            Matrix4 mirror = MirrorFrom(other), toLocal = m_forTP.MatrixToWorld.Inverse(), otherToWorld = other.m_forTP.MatrixToWorld;
            Vec3[] theirs = State(other.m_TPMeshData).Deformed;
            var shape = new Vec3[theirs.Length];
            for (int i = 0; i < shape.Length; i++)
                shape[i] = toLocal.Mult(mirror.Mult(otherToWorld.Mult(theirs[i])));
            State(m_TPMeshData).Deformed = shape;
            UpdateTPInViewer(false);
            m_SymmetryDataInSynch = other.m_SymmetryDataInSynch = true;
        }

        /// <summary>The contralateral part takes over the reacting part's abrasion and reactions.</summary>
        public static void UpdateDataFromTo_Symmetrically(TPInfoForOnTheFlyFreeforming from, TPInfoForOnTheFlyFreeforming to)
        {
            if (from == null || to == null)
                return;
            to.m_currentAbrasionRatio = from.m_currentAbrasionRatio;
            to.SetOptionsMask(from.m_OptionsMask);
            to.m_RequireDeformationUpdate |= from.m_RequireDeformationUpdate;
            to.m_SymmetryDataInSynch = true;
        }
    }
}
