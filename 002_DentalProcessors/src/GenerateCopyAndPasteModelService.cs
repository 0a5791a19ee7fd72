public partial class GenerateCopyAndPasteModelService : DentalProcessors.IGenerateCopyAndPasteModelService
{
    /// <summary>
    /// Parameterless constructor with an empty body; it sets no state.
    /// </summary>
    public GenerateCopyAndPasteModelService()
    {
    }
}
