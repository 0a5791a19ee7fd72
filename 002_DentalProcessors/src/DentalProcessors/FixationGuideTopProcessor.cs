/*
 * Specializes the top processor for fixation guides: it reports the FixationGuideTop part type and
 * reads design data from the jaw's fixation-guide information, and two subclasses assign the
 * moving or static jaw role.
 */
using DentalData;
using static DentalData.SurgicalGuideData;


namespace DentalProcessors;

public class FixationGuideTopProcessor : SurgicalGuideTopProcessor
{
    public override ToothPartType GuideDesignResultPartType => ToothPartType.FixationGuideTop;

    /// <summary>
    /// Reads jaw.SurgicalGuideData directly, so it needs that data to be set.
    /// </summary>
    public override SurgicalGuideDesignInformationManipulator GetGuideDesignInformation (Jaw jaw)  {
        return jaw.SurgicalGuideData.FixationGuideDesignInformation;
    }
}

public class FixationGuideTopForMovingJawProcessor : FixationGuideTopProcessor
{
    public override JawType UsedForJawInDualJawCase => JawType.MovingJaw;
}

public class FixationGuideTopForStaticJawProcessor : FixationGuideTopProcessor
{
    public override JawType UsedForJawInDualJawCase => JawType.StaticJaw;
}
