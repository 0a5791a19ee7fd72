using DentalBaseDotNet;
using DentalData;

namespace JawModeling
{
    public partial class ScalableJawChain
    {
        /// <summary>
        /// Hands the moved tooth's transformation to its cord, which moves the cord's other teeth along (scaling
        /// them when the chain's teeth are scalable); a tooth in no cord just takes the transformation. False for a
        /// part that is not in the chain.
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
            return cord.ReactToToothTranslationOrRotation(m_ChainTeethScalable, true);
        }
    }
}
