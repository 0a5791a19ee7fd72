/*
 * The prosthetic base adaptation of merged teeth: a step of the CAD host that this
 * code base does not hold. The merge step asks only whether a part went through it (by its type, as it asks of
 * AdaptProstheticBaseProcessor), so the name is all there is here.
 */
namespace DentalProcessors
{
    public static class AdaptProstheticBaseForMergedTeethProcessor
    {
    }
}
