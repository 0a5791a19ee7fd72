using System;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace HelperOnTheFlyFreeforming
{
    /// <summary>
    /// The reference surface of an antagonist: a copy of the object's mesh in world coordinates,
    /// moved along the offset direction (occlusally) by the scan offset, with a point search and
    /// collision data over it.
    /// </summary>
    public unsafe partial class OnTheFlyAntagonistInfo
    {
        public bool Init(ViewerObject forTP, OnTheFlyAntagonistInfoType forAntagonistType, TPInfoForOnTheFlyFreeforming tpInfoFor, double scanOffset, bool? orthoPlanningMode, bool ownReferenceMesh)
        {
            RealDelete();
            m_forTP = forTP;
            m_OnTheFlyAntagonistInfoType = forAntagonistType;
            m_ref_TPInfo = tpInfoFor;
            OrthoPlanningMode = orthoPlanningMode;
            m_OcclusalOffset = scanOffset;
            IMesh* mesh = forTP?.GetMesh();
            if (mesh == null || mesh->TriangleCount == 0)
                return false;
            if (m_OffsetDirection.isZeroVector || m_OffsetDirection.isNaN_Or_Infinity)
                m_OffsetDirection = forTP is ToothPart tp ? GetAxisOcclusalForScanPart(tp) : forTP.MatrixToWorld.MultDirMatrix(Vec3.AxisZ).GetNormalized();
            m_ref_mesh = IMesh.Copy(mesh);
            m_ref_mesh_autodelete = ownReferenceMesh;
            Matrix4 toWorld = forTP.MatrixToWorld;
            Vec3 offset = m_OffsetDirection.GetNormalized() * scanOffset;
            for (int i = 0; i < m_ref_mesh->VertexCount; i++)
                m_ref_mesh->SetVertex(i, toWorld.Mult(m_ref_mesh->GetVertex(i)) + offset);
            m_ref_PS = PointSearch.Create(m_ref_mesh);
            m_ref_CMI = (CollisionMeshInfo*)Marshal.AllocHGlobal(sizeof(CollisionMeshInfo));
            m_ref_CMI->Mesh = m_ref_mesh;
            m_ref_CMI_valid = true;
            return true;
        }

        /// <summary>Frees the reference surface and its search and collision data.</summary>
        private void RealDelete()
        {
            PointSearch.Release(m_ref_PS);
            m_ref_PS = null;
            if (m_ref_CMI != null)
                Marshal.FreeHGlobal((IntPtr)m_ref_CMI);
            m_ref_CMI = null;
            if (m_ref_mesh_autodelete)
                IMesh.Release(m_ref_mesh);
            m_ref_mesh = null;
            m_ref_mesh_autodelete = false;
            m_ref_CMI_valid = false;
        }

        /// <summary>Moves the reference surface further along the offset direction (occlusally).</summary>
        public void OffsetOcclusallyReferenceSurface(double byOffset)
        {
            if (m_ref_mesh == null)
                return;
            Vec3 offset = m_OffsetDirection.GetNormalized() * byOffset;
            for (int i = 0; i < m_ref_mesh->VertexCount; i++)
                m_ref_mesh->SetVertex(i, m_ref_mesh->GetVertex(i) + offset);
            m_OcclusalOffset += byOffset;
            PointSearch.Release(m_ref_PS);
            m_ref_PS = PointSearch.Create(m_ref_mesh);
        }

        /// <summary>The direction the scan's chewing surfaces face (its stored occlusal direction, else the part's).</summary>
        public static Vec3 GetAxisOcclusalForScanPart(ToothPart scanPart)
        {
            return (scanPart.GetMeshData_Direction("OcclusalDirection", true) ?? scanPart.AxisOcclusal).GetNormalized();
        }

        /// <summary>The reference surface (world coordinates), or null.</summary>
        internal IMesh* ReferenceMesh => m_ref_mesh;

        /// <summary>The reference surface's vertices (world coordinates), or null.</summary>
        internal Vec3[] ReferenceVertices()
        {
            if (m_ref_mesh == null)
                return null;
            var result = new Vec3[m_ref_mesh->VertexCount];
            for (int i = 0; i < result.Length; i++)
                result[i] = m_ref_mesh->GetVertex(i);
            return result;
        }
    }
}
