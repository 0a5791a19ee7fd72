using DentalData;

namespace DentalProcessors
{
    public abstract partial class GuideDesignProcessorBase
    {
        /// <summary>
        /// The part the guide's result is designed against: a top needs the bottom of its guide
        /// (the designed fixation guide for a fixation guide top), a bottom the top.
        /// </summary>
        public ToothPartType GuideDesignResultCounterPartType
        {
            get
            {
                switch (GuideDesignResultPartType)
                {
                    case ToothPartType.FixationGuideTop:
                        return ToothPartType.DesignedFixationGuide;
                    case ToothPartType.DesignedFixationGuide:
                        return ToothPartType.FixationGuideTop;
                    case ToothPartType.SurgicalGuideBottom:
                        return ToothPartType.SurgicalGuideTop;
                    default:
                        return ToothPartType.SurgicalGuideBottom;
                }
            }
        }

        /// <summary>The guide's result part on the jaw the step works on, or null.</summary>
        public ToothPart GuideDesignResultPartForWorkingJaw => GetJaw()?.SurgicalGuideData.GetPartForWorkingJaw(CurrentWorkingJaw, GuideDesignResultPartType);

        /// <summary>The counter part (see GuideDesignResultCounterPartType) on the jaw the step works on, or null.</summary>
        public ToothPart GuideDesignResultCounterPartForWorkingJaw => GetJaw()?.SurgicalGuideData.GetPartForWorkingJaw(CurrentWorkingJaw, GuideDesignResultCounterPartType);

        /// <summary>Whether the guide of the working jaw rests on a gingiva contact surface the user defines.</summary>
        public bool DefineGingivaContactSurfaceForWorkingJaw => GetJaw() != null && GetGuideDesignInformation(GetJaw())?.GetForJaw(CurrentWorkingJaw)?.DefineGingivaContactSurface == true;

        /// <summary>The gingiva contact surface of the working jaw, or null.</summary>
        public ToothPart GingivaContactSurfaceForWorkingJaw => GetJaw()?.SurgicalGuideData.GetPartForWorkingJaw(CurrentWorkingJaw, ToothPartType.GingivaContactSurface);
    }
}
