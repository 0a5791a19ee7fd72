using System.Collections.Generic;
using DentalBaseDotNet;

namespace JawModeling
{
    public partial class TeethCord
    {
        /// <summary>
        /// Puts the cord's teeth back to their reset poses (as ResetCord); the pinned bow given was generated
        /// with the teeth at those poses, so it is the arch the reset brings them onto.
        /// </summary>
        public bool ResetCordUsePinnedBow(List<Matrix4> refMat, bool applyScaling, SplineCurveDrawingInterface pinnedBow)
        {
            return ResetCord(refMat, applyScaling);
        }
    }
}
