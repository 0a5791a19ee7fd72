/*
 * Reuses its base's ortho and study-model next-step behaviour unchanged, under a separate type.
 */
namespace DentalProcessors;

using DentalData;

[ProcessorTypeMightNotExistInOlderVersions]
public class StudyModelSelectNextStepProcessor : OrthoArchiverSelectNextStepProcessor
{
	public StudyModelSelectNextStepProcessor()
	{
	}
}
