using DentalData;

namespace DentalProcessors
{
    public partial class ImplantPlanningUtilities
    {
        /// <summary>
        /// The jaw the user asked a fixation guide for: the static jaw, the moving jaw (the upper of a
        /// case planning both jaws), both, or none (also without a case or guide data).
        /// </summary>
        public static JawType GetJawWhereFixationGuideWasRequested(Jaw jaw)
        {
            if (jaw == null || jaw.SurgicalGuideData == null)
                return JawType.NONE;
            bool forStaticJaw = jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForStaticJaw.GetValueOrDefault();
            bool forMovingJaw = jaw.SurgicalGuideData.FixationGuideCreationIsRequestedForMovingJaw.GetValueOrDefault();
            JawType staticJaw = jaw.SurgicalGuideData.FixationGuideDesignInformation.StaticJaw;
            if (forStaticJaw && forMovingJaw)
                return JawType.BOTH_JAWS;
            if (forStaticJaw)
                return staticJaw;
            if (forMovingJaw)
                return JawType.UPPER_JAW;
            return JawType.NONE;
        }
    }
}
