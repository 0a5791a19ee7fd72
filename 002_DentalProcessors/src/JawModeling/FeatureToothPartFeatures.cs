using System.Collections.Generic;
using DentalBase;
using DentalBaseDotNet;
using DentalData;

namespace JawModeling
{
    /// <summary>The feature points of a tooth in the chain (from its box in the chain's frame) and its cached closed mesh.</summary>
    public partial class FeatureToothPart
    {
        /// <summary>The centre of the part's box in the frame of its occlusal and mesial axes (world coordinates).</summary>
        private static Vec3 ComputeReferenceCenterInChainFor(ToothPart tp, Vec3 occlusal, Vec3 mesial)
        {
            OBox3 box = tp.GetBoundingBoxO_XY(occlusal, mesial);
            return box == null || box.IsEmpty ? tp.GetCenter() : box.Center;
        }

        /// <summary>The control point: the tooth's reference centre in the chain.</summary>
        private void ComputeControlPoint(List<Vec3> positions)
        {
            positions.Clear();
            positions.Add(ComputeReferenceCenterInChain());
        }

        /// <summary>The occlusal feature point: the reference centre raised along the occlusal axis to the top of the tooth's box.</summary>
        private void ComputeOcclusalFeaturePoints(List<Vec3> positions)
        {
            positions.Clear();
            Vec3 occlusal = AxisOcclusalInChain.GetNormalized();
            OBox3 box = m_ToothPart.GetBoundingBoxO_XY(occlusal, AxisMesialInChain);
            positions.Add(ComputeReferenceCenterInChain() + occlusal * (box == null || box.IsEmpty ? 0 : box.AxisLengths.GetZ()));
        }

        /// <summary>The buccal feature point: the reference centre moved along the buccal axis to the side of the tooth's box.</summary>
        private void ComputeBuccalFeaturePoints(List<Vec3> positions)
        {
            positions.Clear();
            Vec3 occlusal = AxisOcclusalInChain.GetNormalized(), mesial = AxisMesialInChain.GetNormalized();
            Vec3 buccal = m_ToothPart.Tooth != null ? m_ToothPart.Tooth.CalculateAxisBuccal(mesial, occlusal).GetNormalized() : occlusal.Cross(mesial).GetNormalized();
            OBox3 box = m_ToothPart.GetBoundingBoxO_XY(occlusal, mesial);
            positions.Add(ComputeReferenceCenterInChain() + buccal * (box == null || box.IsEmpty ? 0 : box.AxisLengths.GetY()));
        }

        /// <summary>Keeps a copy of the tooth's mesh (in world coordinates) for the collision tests of the chain.</summary>
        private unsafe void CloseAndCacheMeshForCollisionMeshInfo()
        {
            if (m_FTPClosedCachedMesh != null)
                IMesh.Release(m_FTPClosedCachedMesh);
            m_FTPClosedCachedMesh = IMesh.Copy(m_ToothPart.GetMesh());
            if (m_FTPClosedCachedMesh != null)
                IMesh.Transform(m_FTPClosedCachedMesh, m_ToothPart.MatrixToWorld);
        }

        /// <summary>The point search over the cached mesh.</summary>
        private unsafe void CacheClosedMeshPointSearch()
        {
            if (m_FTPClosedCachedMeshPointSearch != null)
                PointSearch.Release(m_FTPClosedCachedMeshPointSearch);
            m_FTPClosedCachedMeshPointSearch = m_FTPClosedCachedMesh == null ? null : PointSearch.Create(m_FTPClosedCachedMesh);
        }

        /// <summary>Frees the cached mesh and its point search.</summary>
        private unsafe void removeFTPdataFromMemory()
        {
            if (m_FTPClosedCachedMeshPointSearch != null)
                PointSearch.Release(m_FTPClosedCachedMeshPointSearch);
            if (m_FTPClosedCachedMesh != null)
                IMesh.Release(m_FTPClosedCachedMesh);
            m_FTPClosedCachedMeshPointSearch = null;
            m_FTPClosedCachedMesh = null;
        }

        /// <summary>Moves the tooth by the matrix (after its placement) and its control spheres with it.</summary>
        public unsafe void TransformFeatureToothPart(Matrix4 m)
        {
            m_ToothPart.MatrixToWorld = m_ToothPart.MatrixToWorld * m;
            TransformFeatureControlSpheres(&m);
        }
    }
}
