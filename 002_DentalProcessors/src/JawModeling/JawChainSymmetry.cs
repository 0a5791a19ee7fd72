using System;
using DentalBaseDotNet;
using DentalData;

namespace JawModeling
{
    /// <summary>
    /// The symmetry of a chain: the teeth of the symmetry list stand in pairs (the list's i-th and its
    /// (count - 1 - i)-th tooth are partners across the symmetry plane); mirroring takes the teeth of the
    /// reference side and places their partners as their mirror images.
    /// </summary>
    public abstract partial class JawChain
    {
        /// <summary>The reflection across the plane through the centre with the normal.</summary>
        protected static Matrix4 ReflectionAcrossPlane(Vec3 center, Vec3 normal)
        {
            Vec3 n = normal.GetNormalized();
            double d = n.Dot(center);
            return new Matrix4(
                1 - 2 * n.x * n.x, -2 * n.x * n.y, -2 * n.x * n.z, 2 * d * n.x,
                -2 * n.y * n.x, 1 - 2 * n.y * n.y, -2 * n.y * n.z, 2 * d * n.y,
                -2 * n.z * n.x, -2 * n.z * n.y, 1 - 2 * n.z * n.z, 2 * d * n.z,
                0, 0, 0, 1);
        }

        /// <summary>Whether the chain has the teeth of the symmetry (the symmetry list is found), whether or not they are mirror images.</summary>
        protected Boolean IsSymmetryTypePossible(SymmetryType symmetryType)
        {
            Boolean teethMirrored = false;
            return FindSymmetryFTPs(symmetryType, ref teethMirrored, false);
        }

        /// <summary>Whether the chain has the teeth of the symmetry and they are mirror images of each other (said in teethMirrored).</summary>
        protected Boolean IsSymmetryTypePossibleAndAreTeethMirrored(SymmetryType symmetryType, ref Boolean teethMirrored)
        {
            teethMirrored = true;
            return FindSymmetryFTPs(symmetryType, ref teethMirrored, true) && teethMirrored;
        }

        private Boolean FindSymmetryFTPs(SymmetryType symmetryType, ref Boolean teethMirrored, Boolean checkIfTeethAreMirrored)
        {
            switch (symmetryType)
            {
                case SymmetryType.FrontSymmetry:
                    return FindFrontFTPsForSymmetry(ref teethMirrored, checkIfTeethAreMirrored);
                case SymmetryType.OverallSymmetry:
                    return FindOverallFTPsForSymmetry(ref teethMirrored, checkIfTeethAreMirrored);
                default:
                    return false;
            }
        }

        /// <summary>Places the target tooth as the mirror image of the source tooth (as their model-initial matrices relate them).</summary>
        protected void MirrorCopyFtpToFtp(FeatureToothPart source, FeatureToothPart target, Vec3 symmetryCenter, Vec3 symmetryNormal)
        {
            MirrorFtpToFtp_UseModelInitialMatrix(source, target, ReflectionAcrossPlane(symmetryCenter, symmetryNormal));
        }

        /// <summary>The teeth of the reference side give their partners on the other side their mirror image (the left side is the first half of the symmetry list).</summary>
        protected void MirrorByFreeformingAllFTPsInChainForSymmetry(ReferenceSymmetrySide referenceSide, Vec3 symmetryCenter, Vec3 symmetryNormal)
        {
            if (m_FTPsInChainForSymmetry == null || m_FTPsInChainForSymmetry.Count < 2)
                return;
            int count = m_FTPsInChainForSymmetry.Count;
            for (int i = 0; i < count / 2; i++)
            {
                FeatureToothPart left = m_FTPsInChainForSymmetry[i], right = m_FTPsInChainForSymmetry[count - 1 - i];
                if (referenceSide == ReferenceSymmetrySide.Right)
                    MirrorCopyFtpToFtp(right, left, symmetryCenter, symmetryNormal);
                else if (referenceSide == ReferenceSymmetrySide.Left)
                    MirrorCopyFtpToFtp(left, right, symmetryCenter, symmetryNormal);
            }
        }

        /// <summary>As MirrorByFreeformingAllFTPsInChainForSymmetry, for the teeth that act in the symmetry (all of the symmetry list).</summary>
        protected void MirrorFromReferenceSideToOpposite_FTPsWhichActInSymmetry(ReferenceSymmetrySide referenceSide, Vec3 symmetryCenter, Vec3 symmetryNormal)
        {
            MirrorByFreeformingAllFTPsInChainForSymmetry(referenceSide, symmetryCenter, symmetryNormal);
        }

        /// <summary>
        /// Whether the partner of the acting tooth (across the symmetry) now overlaps a neighbour in the chain: their
        /// boxes in the world intersect.
        /// </summary>
        protected Boolean OppositeSymmetryFTPCollidesWithNeighbor(Int32 activeNumber, ReferenceSymmetrySide referenceSide)
        {
            if (m_JawFTPsInChain == null || m_FTPsInChainForSymmetry == null || activeNumber < 0 || activeNumber >= m_JawFTPsInChain.Count)
                return false;
            int index = m_FTPsInChainForSymmetry.IndexOf(m_JawFTPsInChain[activeNumber]);
            if (index < 0)
                return false;
            FeatureToothPart opposite = m_FTPsInChainForSymmetry[m_FTPsInChainForSymmetry.Count - 1 - index];
            int chainIndex = m_JawFTPsInChain.IndexOf(opposite);
            foreach (int neighbor in new[] { chainIndex - 1, chainIndex + 1 })
            {
                if (neighbor < 0 || neighbor >= m_JawFTPsInChain.Count || neighbor == activeNumber)
                    continue;
                OBox3 a = WorldBox(opposite.BaseToothPart), b = WorldBox(m_JawFTPsInChain[neighbor].BaseToothPart);
                if (a != null && b != null && a.Intersect(b))
                    return true;
            }
            return false;
        }

        private static OBox3 WorldBox(ToothPart tp)
        {
            if (tp == null)
                return null;
            Vec3[] points = tp.GetVerticesInWorld();
            if (points.Length == 0)
                return null;
            return new OBox3(new System.Collections.Generic.List<Vec3>(points), Vec3.AxisZ, Vec3.AxisX);
        }
    }
}
