using System.Collections.Generic;
using DentalBaseDotNet;

namespace JawModeling
{
    public partial class TeethCord
    {
        /// <summary>
        /// Puts the cord's teeth back to their reset poses along the pinned bow given (generated with the teeth at
        /// those poses, the arch the reset brings them onto): the bow stays as it is, each free tooth goes back to
        /// its reset pose on it, a pinned tooth stays where it is. Without a bow, as ResetCord.
        /// </summary>
        public bool ResetCordUsePinnedBow(List<Matrix4> refMat, bool applyScaling, SplineCurveDrawingInterface pinnedBow)
        {
            if (pinnedBow == null)
                return ResetCord(refMat, applyScaling);
            if (refMat == null || m_JawFTPsInCord == null || refMat.Count != m_JawFTPsInCord.Count)
                return false;
            for (int i = 0; i < refMat.Count; i++)
                if (!m_JawFTPsInCord[i].IsFixed)
                {
                    m_JawFTPsInCord[i].TransformFeatureToothPart(m_JawFTPsInCord[i].BaseToothPart.MatrixToWorld.Inverse());
                    m_JawFTPsInCord[i].TransformFeatureToothPart(refMat[i]);
                }
            UpdateControlSplinesFromFTPs();
            return true;
        }
    }
}
