/*
 * Adds CollarJoint to the bottom processor's modified parts and marks this processor as used for
 * stackable guide design.
 */
using DentalData;


namespace DentalProcessors;

public class MasterGuideBottomProcessor : SurgicalGuideBottomProcessor
{
    public override ToothPartTypeCollection GetModifiedParts()
    {
        var result = base.GetModifiedParts();
        result.Add(ToothPartType.CollarJoint);

        return result;
    }

    public override bool IsUsedForStackableGuideDesign  => true;
}
