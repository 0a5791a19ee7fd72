using System;
using DentalBaseDotNet;
using DentalData;

namespace JawModeling
{
    public partial class ProsthesisJawChain
    {
        /// <summary>
        /// The chain's answer to a move of one of its teeth: the tooth's cord takes the move (the acting tooth)
        /// and its teeth follow; a tooth of no cord is moved alone. False when the part is not in the chain or
        /// the cord refuses the move.
        /// </summary>
        public override bool ReactToToothPartTransformation(ToothPart tp, ref Matrix4 mat)
        {
            int index = m_JawTPsInChain == null ? -1 : m_JawTPsInChain.IndexOf(tp);
            if (index < 0 || m_JawFTPsInChain == null)
                return false;
            FeatureToothPart ftp = m_JawFTPsInChain[index];
            int cordID = GetCordIDForThisFTPID(index);
            if (cordID < 0 || m_TeethCords == null || cordID >= m_TeethCords.Count)
            {
                ftp.TransformFeatureToothPart(mat);
                return true;
            }
            TeethCord cord = m_TeethCords[cordID];
            cord.ActionInfo(ftp, mat);
            return cord.ReactToToothTranslationOrRotation_Prosthesis(m_ChainTeethScalable, true);
        }

        /// <summary>
        /// Finds the deepest intersection between a tooth of this chain and an antagonist tooth in the opposite
        /// chain (only pinned antagonists when onlyForRed): their extents along the tooth's occlusal axis overlap by
        /// more than the smallest distance regarded, and their boxes meet across it. The tooth (ignoreTp) is then to
        /// move away by the overlap, at most the translation limit: back along its occlusal axis (m1), or outward
        /// along its buccal axis when reactInLabialDirection; m2 is no further move. ignoreTp stays null when no
        /// tooth intersects. False when the chains cannot be compared.
        /// </summary>
        private bool FindTheLargestIntersectionInOppositeAndComputeReaction(JawChain oppositeChain, ref ToothPart ignoreTp, bool onlyForRed, bool reactInLabialDirection, ref Matrix4 m1, ref Matrix4 m2)
        {
            if (m_JawTPsInChain == null || oppositeChain?.TPsInChain == null || oppositeChain.FTPsInChain == null)
                return false;
            double deepest = m_signedDistanceSmallestLimit;
            Vec3 moveDirection = Vec3.Zero;
            ignoreTp = null;
            for (int i = 0; i < m_JawTPsInChain.Count; i++)
            {
                ToothPart tp = m_JawTPsInChain[i];
                Vec3 n = m_JawFTPsInChain[i].AxisOcclusalInChain.GetNormalized();
                foreach (int j in GetOppositeIDs(i, oppositeChain))
                {
                    if (onlyForRed && !oppositeChain.FTPsInChain[j].IsFixed)
                        continue;
                    double overlap = Overlap(tp, oppositeChain.TPsInChain[j], n);
                    if (overlap > deepest)
                    {
                        deepest = overlap;
                        ignoreTp = tp;
                        moveDirection = reactInLabialDirection && tp.Tooth != null
                            ? tp.Tooth.CalculateAxisBuccal(m_JawFTPsInChain[i].AxisMesialInChain.GetNormalized(), n).GetNormalized()
                            : -n;
                    }
                }
            }
            m1 = ignoreTp == null ? Matrix4.Identity : Matrix4.Translation(moveDirection * Math.Min(deepest, m_upperTranslationLimit));
            m2 = Matrix4.Identity;
            return true;
        }

        /// <summary>How far the two parts overlap along the axis (their vertices' extents), when their extents across it overlap too; 0 otherwise.</summary>
        private static double Overlap(ToothPart a, ToothPart b, Vec3 axis)
        {
            Vec3[] pa = a.GetVerticesInWorld(), pb = b.GetVerticesInWorld();
            if (pa.Length == 0 || pb.Length == 0)
                return 0;
            Vec3 u = axis.GetOrthogonalVector().GetNormalized(), v = axis.Cross(u).GetNormalized();
            foreach (Vec3 across in new[] { u, v })
                if (!Meets(pa, pb, across))
                    return 0;
            double aMax = Span(pa, axis, out double aLow), bMax = Span(pb, axis, out double bLow);
            return Math.Min(aMax, bMax) - Math.Max(aLow, bLow);
        }

        private static bool Meets(Vec3[] pa, Vec3[] pb, Vec3 direction)
        {
            double aMax = Span(pa, direction, out double aMin), bMax = Span(pb, direction, out double bMin);
            return aMin <= bMax && bMin <= aMax;
        }

        /// <summary>The largest projection of the points onto the direction (the smallest in min).</summary>
        private static double Span(Vec3[] points, Vec3 direction, out double min)
        {
            double max = double.NegativeInfinity;
            min = double.PositiveInfinity;
            foreach (Vec3 p in points)
            {
                double d = p.Dot(direction);
                max = Math.Max(max, d);
                min = Math.Min(min, d);
            }
            return max;
        }
    }
}
