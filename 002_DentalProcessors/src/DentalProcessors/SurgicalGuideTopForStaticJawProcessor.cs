/*
 * Binds the top processor to the static jaw in dual-jaw cases and adds a stackable-guide variant
 * that keeps the static-jaw role.
 */
using DentalData;


namespace DentalProcessors;

public partial class SurgicalGuideTopForStaticJawProcessor : SurgicalGuideTopProcessor
{
    public override JawType UsedForJawInDualJawCase => JawType.StaticJaw;
}

public class MasterGuideTopForStaticJawProcessor : SurgicalGuideTopForStaticJawProcessor
{
    public override bool IsUsedForStackableGuideDesign  => true;
    public override JawType UsedForJawInDualJawCase => JawType.StaticJaw;
}
