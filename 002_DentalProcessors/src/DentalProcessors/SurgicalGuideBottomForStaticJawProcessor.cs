/*
 * Binds the bottom processor to the static jaw in dual-jaw cases and adds a stackable-guide
 * variant that keeps that same static-jaw role.
 */
using DentalData;


namespace DentalProcessors;

public partial class SurgicalGuideBottomForStaticJawProcessor : SurgicalGuideBottomProcessor
{
    public override JawType UsedForJawInDualJawCase => JawType.StaticJaw;
}

public class MasterGuideBottomForStaticJawProcessor : SurgicalGuideBottomForStaticJawProcessor
{
    public override bool IsUsedForStackableGuideDesign  => true;
    public override JawType UsedForJawInDualJawCase => JawType.StaticJaw;
}
