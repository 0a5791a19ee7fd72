/*
 * Binds the bottom processor to the moving jaw in dual-jaw cases and adds a stackable-guide
 * variant that keeps that same moving-jaw role.
 */
using DentalData;


namespace DentalProcessors;

public partial class SurgicalGuideBottomForMovingJawProcessor : SurgicalGuideBottomProcessor
{
    public override JawType UsedForJawInDualJawCase => JawType.MovingJaw;
}

public class MasterGuideBottomForMovingJawProcessor : SurgicalGuideBottomForMovingJawProcessor
{
    public override bool IsUsedForStackableGuideDesign  => true;
    public override JawType UsedForJawInDualJawCase => JawType.MovingJaw;
}
