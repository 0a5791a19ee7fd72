/*
 * Binds the top processor to the moving jaw in dual-jaw cases and adds a stackable-guide variant
 * that keeps the moving-jaw role.
 */
using DentalData;


namespace DentalProcessors;

public partial class SurgicalGuideTopForMovingJawProcessor : SurgicalGuideTopProcessor
{
    public override JawType UsedForJawInDualJawCase => JawType.MovingJaw;
}

public class MasterGuideTopForMovingJawProcessor : SurgicalGuideTopForMovingJawProcessor
{
    public override bool IsUsedForStackableGuideDesign  => true;
    public override JawType UsedForJawInDualJawCase => JawType.MovingJaw;
}
