/*
 * Implements IGenerateCopyAndPasteModelService with only an empty public constructor.
 */
using DentalData;
using DentalServices;

public class GenerateCopyAndPasteModelService : DentalProcessors.IGenerateCopyAndPasteModelService
{
	public GenerateCopyAndPasteModelService()
	{
	}
}
