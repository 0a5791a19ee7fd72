/*
 * Same behaviour as the ortho alignment processor under its own type, which the ortho alignment
 * and study design processors look for.
 */
using DentalData;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class StudyModelAlignmentProcessor : OrthoModelAlignmentProcessor
    {
    }
}
