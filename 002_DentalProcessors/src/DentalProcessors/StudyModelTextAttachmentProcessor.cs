/*
 * Same behaviour as the ortho text attachment processor, under its own processor type.
 */
using DentalData;

namespace DentalProcessors
{
    [ProcessorTypeMightNotExistInOlderVersions]
    public class StudyModelTextAttachmentProcessor : OrthoTextAttachmentProcessor
    {

    }
}
