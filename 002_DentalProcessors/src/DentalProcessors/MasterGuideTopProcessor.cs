/*
 * A top processor that differs only by being marked for stackable guide design.
 */
namespace DentalProcessors;

public class MasterGuideTopProcessor : SurgicalGuideTopProcessor
{
    public override bool IsUsedForStackableGuideDesign  => true;
}
