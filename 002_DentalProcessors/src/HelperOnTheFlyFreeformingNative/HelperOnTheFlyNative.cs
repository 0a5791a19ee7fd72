using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace HelperOnTheFlyFreeformingNative
{
    /// <summary>
    /// The on-the-fly deformation data of one tooth part (HelperOnTheFlyTPData, in memory from
    /// Marshal.AllocHGlobal, so that NativeMemory.Free releases it): the part's mesh as it was when
    /// the data was made (the reference) and the deformed vertices, which the deformations compute
    /// from the reference and UpdateTPInViewer hands to the part. The first bytes of the 496-byte
    /// block hold the handle of that state.
    /// </summary>
    public static unsafe class HelperOnTheFlyNative
    {
        /// <summary>The state behind one HelperOnTheFlyTPData.</summary>
        internal sealed class TPDataState
        {
            public ToothPart Part;

            /// <summary>The part's mesh when the data was made (one reference held).</summary>
            public IMesh* OriginalMesh;

            /// <summary>Copy of the mesh's vertices then (the part's coordinates).</summary>
            public Vec3[] Reference;

            /// <summary>The deformed vertices (the part's coordinates).</summary>
            public Vec3[] Deformed;

            public int[] Triangles;

            /// <summary>The vertex the user picked for a feature deformation; -1 for none.</summary>
            public int SelectedVertex = -1;

            /// <summary>The plane through the picked vertex, facing the viewer at the pick.</summary>
            public CPlane DecodingPlane = CPlane.NaN;

            /// <summary>Which reactions act: bit 0 upper jaw, 1 deformation, 2 cutting, 3 minimal thickness.</summary>
            public uint OptionsMask;
        }

        internal static TPDataState State(HelperOnTheFlyTPData* data)
        {
            IntPtr handle = *(IntPtr*)data;
            return handle == IntPtr.Zero ? null : (TPDataState)GCHandle.FromIntPtr(handle).Target;
        }

        /// <summary>Makes the data of the part from its current mesh; null when it has no mesh.</summary>
        internal static HelperOnTheFlyTPData* HelperOnTheFlyTPData_Create(ToothPart part)
        {
            IMesh* mesh = part?.GetMesh();
            if (mesh == null)
                return null;
            var data = (HelperOnTheFlyTPData*)Marshal.AllocHGlobal(sizeof(HelperOnTheFlyTPData));
            for (int i = 0; i < sizeof(HelperOnTheFlyTPData); i++)
                ((byte*)data)[i] = 0;
            var state = new TPDataState { Part = part };
            SetReference(state, mesh);
            *(IntPtr*)data = GCHandle.ToIntPtr(GCHandle.Alloc(state));
            return data;
        }

        private static void SetReference(TPDataState state, IMesh* mesh)
        {
            IMesh.AddRef(mesh);
            IMesh.Release(state.OriginalMesh);
            state.OriginalMesh = mesh;
            state.Reference = new Vec3[mesh->VertexCount];
            for (int i = 0; i < state.Reference.Length; i++)
                state.Reference[i] = mesh->GetVertex(i);
            state.Deformed = (Vec3[])state.Reference.Clone();
            state.Triangles = new int[mesh->TriangleCount * 3];
            for (int i = 0; i < state.Triangles.Length; i++)
                state.Triangles[i] = mesh->Triangles[i];
            state.SelectedVertex = -1;
        }

        /// <summary>Hands the deformed vertices to the part's mesh (when it still has as many vertices); nothing is drawn here.</summary>
        public static void HelperOnTheFlyTPData_UpdateTPInViewer(HelperOnTheFlyTPData* data, bool defaultUpdate)
        {
            TPDataState state = State(data);
            IMesh* mesh = state?.Part.GetMesh();
            if (mesh == null || mesh->VertexCount != state.Deformed.Length)
                return;
            for (int i = 0; i < state.Deformed.Length; i++)
                mesh->SetVertex(i, state.Deformed[i]);
        }

        /// <summary>Takes back the deformation: the deformed vertices are the reference again.</summary>
        public static void HelperOnTheFlyTPData_ResetToReference(HelperOnTheFlyTPData* data)
        {
            TPDataState state = State(data);
            if (state != null)
                state.Deformed = (Vec3[])state.Reference.Clone();
        }

        /// <summary>Lets go of the part and its mesh and frees the state; the part keeps the mesh it shows.</summary>
        public static void HelperOnTheFlyTPData_RemoveMeshInfoFormViewerAndReset(HelperOnTheFlyTPData* data)
        {
            IntPtr handle = *(IntPtr*)data;
            if (handle == IntPtr.Zero)
                return;
            GCHandle gc = GCHandle.FromIntPtr(handle);
            var state = (TPDataState)gc.Target;
            IMesh.Release(state.OriginalMesh);
            state.OriginalMesh = null;
            state.Part = null;
            gc.Free();
            *(IntPtr*)data = IntPtr.Zero;
        }

        /// <summary>Whether the data was made from this mesh.</summary>
        public static bool HelperOnTheFlyTPData_ReferenceHasTheSameMesh(HelperOnTheFlyTPData* data, IMesh* mesh)
        {
            TPDataState state = State(data);
            return state != null && mesh != null && state.OriginalMesh == mesh;
        }

        /// <summary>Whether the mesh has the structure of the data (as many vertices, the same triangles).</summary>
        public static bool HelperOnTheFlyTPData_DataAreForSameMesh(HelperOnTheFlyTPData* data, IMesh* mesh)
        {
            TPDataState state = State(data);
            if (state == null || mesh == null || mesh->VertexCount != state.Reference.Length || mesh->TriangleCount * 3 != state.Triangles.Length)
                return false;
            for (int i = 0; i < state.Triangles.Length; i++)
                if (mesh->Triangles[i] != state.Triangles[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Keeps the picked vertex (a vertex of the part's mesh; null: none) and the plane through
        /// it facing the viewer's mouse ray, for the feature deformation that follows.
        /// </summary>
        public static void HelperOnTheFlyTPData_StoreMouseSelectionAndDecodingPlane(HelperOnTheFlyTPData* data, CVertex* vertex)
        {
            TPDataState state = State(data);
            if (state == null)
                return;
            state.SelectedVertex = -1;
            state.DecodingPlane = CPlane.NaN;
            IMesh* mesh = state.Part.GetMesh();
            if (vertex == null || mesh == null)
                return;
            long index = ((double*)vertex - mesh->Vertices) / 3;
            if (index < 0 || index >= mesh->VertexCount)
                return;
            state.SelectedVertex = (int)index;
            Vec3 world = state.Part.MatrixToWorld.Mult(mesh->GetVertex((int)index));
            DentalBaseDotNet.Viewer viewer = DentalBaseDotNet.Viewer.ViewerWithLastMouseEvents;
            if (viewer != null)
                state.DecodingPlane = new CPlane(-viewer.MouseRay.Direction, world);
        }

        /// <summary>Whether a triangle edge of the deformed mesh crosses a triangle it does not touch.</summary>
        public static bool HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(HelperOnTheFlyTPData* data)
        {
            return HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(data, 0);
        }

        /// <summary>The same for one mesh of the data: the data holds one mesh (0).</summary>
        public static bool HelperOnTheFlyTPData_DeformationResultHasSelfIntersections(HelperOnTheFlyTPData* data, int meshID)
        {
            TPDataState state = State(data);
            return state != null && meshID == 0 && IntersectingVertices(state).Count > 0;
        }

        /// <summary>
        /// Repairs mesh 0: the vertices of crossing triangles are moved to the average of their
        /// neighbours, at most maxIterations times.
        /// </summary>
        public static HelperOnTheFlySelfIntersectionsStatus HelperOnTheFlyTPData_RemoveSelfIntersections(HelperOnTheFlyTPData* data, int meshID, int maxIterations)
        {
            TPDataState state = State(data);
            if (state == null || meshID != 0)
                return HelperOnTheFlySelfIntersectionsStatus.HelperOnTheFlySelfIntersectionsStatus_SomeIntersectionsLeft;
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                HashSet<int> bad = IntersectingVertices(state);
                if (bad.Count == 0)
                    break;
                var sum = new Dictionary<int, Vec3>();
                var count = new Dictionary<int, int>();
                for (int t = 0; t < state.Triangles.Length; t += 3)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int a = state.Triangles[t + k];
                        if (!bad.Contains(a))
                            continue;
                        for (int j = 1; j < 3; j++)
                        {
                            int b = state.Triangles[t + (k + j) % 3];
                            sum[a] = (sum.ContainsKey(a) ? sum[a] : Vec3.Zero) + state.Deformed[b];
                            count[a] = (count.ContainsKey(a) ? count[a] : 0) + 1;
                        }
                    }
                }
                foreach (int v in bad)
                    if (count.ContainsKey(v))
                        state.Deformed[v] = sum[v] / count[v];
            }
            return IntersectingVertices(state).Count == 0
                ? HelperOnTheFlySelfIntersectionsStatus.HelperOnTheFlySelfIntersectionsStatus_NoIntersectionsLeft
                : HelperOnTheFlySelfIntersectionsStatus.HelperOnTheFlySelfIntersectionsStatus_SomeIntersectionsLeft;
        }

        /// <summary>The corners of the triangles that an edge of another, not touching triangle crosses.</summary>
        private static HashSet<int> IntersectingVertices(TPDataState state)
        {
            var bad = new HashSet<int>();
            int[] tri = state.Triangles;
            Vec3[] p = state.Deformed;
            for (int t = 0; t < tri.Length; t += 3)
            {
                for (int e = 0; e < tri.Length; e += 3)
                {
                    if (e == t || SharesCorner(tri, t, e))
                        continue;
                    for (int k = 0; k < 3; k++)
                    {
                        if (SegmentCrossesTriangle(p[tri[e + k]], p[tri[e + (k + 1) % 3]], p[tri[t]], p[tri[t + 1]], p[tri[t + 2]]))
                        {
                            bad.Add(tri[t]); bad.Add(tri[t + 1]); bad.Add(tri[t + 2]);
                            bad.Add(tri[e + k]); bad.Add(tri[e + (k + 1) % 3]);
                        }
                    }
                }
            }
            return bad;
        }

        private static bool SharesCorner(int[] tri, int t, int e)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (tri[t + i] == tri[e + j])
                        return true;
            return false;
        }

        private static bool SegmentCrossesTriangle(Vec3 s0, Vec3 s1, Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 d = s1 - s0, e1 = b - a, e2 = c - a, h = d.Cross(e2);
            double det = e1.Dot(h);
            if (Math.Abs(det) < 1e-12)
                return false;
            Vec3 s = s0 - a, q = s.Cross(e1);
            double u = s.Dot(h) / det, v = d.Dot(q) / det, t = e2.Dot(q) / det;
            return u > 0 && v > 0 && u + v < 1 && t > 0 && t < 1;
        }

        /// <summary>
        /// Checks the mesh before on-the-fly data is made from it: the native meshes here carry no
        /// data of their own besides vertices and triangles, so there is nothing to bring up to date.
        /// </summary>
        public static void ValidateHelperOnTheFlyTPDataAndUpdateMetaData(IMesh* mesh)
        {
        }

        /// <summary>
        /// The point of the mesh (vertices in world coordinates) nearest to p, with the normal of
        /// the triangle there and p's signed distance to it (negative behind the triangle's face);
        /// false for a mesh without triangles.
        /// </summary>
        internal static bool NearestOnMesh(Vec3 p, Vec3[] vertices, IMesh* mesh, out Vec3 nearest, out Vec3 normal, out double signedDistance)
        {
            nearest = normal = Vec3.NaN;
            signedDistance = double.PositiveInfinity;
            double best = double.PositiveInfinity;
            for (int t = 0; mesh != null && t < mesh->TriangleCount; t++)
            {
                Vec3 a = vertices[mesh->Triangles[3 * t]], b = vertices[mesh->Triangles[3 * t + 1]], c = vertices[mesh->Triangles[3 * t + 2]];
                Vec3 q = ClosestPointOnTriangle(p, a, b, c);
                double d = p.distanceTo(q);
                if (d >= best)
                    continue;
                best = d;
                nearest = q;
                normal = (b - a).Cross(c - a).GetNormalized();
                signedDistance = (p - q).Dot(normal) < 0 ? -d : d;
            }
            return !double.IsPositiveInfinity(best);
        }

        private static Vec3 ClosestPointOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0)
                return a;
            Vec3 bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3)
                return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return a + ab * (d1 / (d1 - d3));
            Vec3 cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6)
                return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
