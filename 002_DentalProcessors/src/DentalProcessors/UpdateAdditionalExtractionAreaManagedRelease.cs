namespace DentalProcessors;

/// <summary>
/// Releasing the native extraction area object.
/// </summary>
public partial class UpdateAdditionalExtractionAreaManaged
{
    /// <summary>
    /// Frees the native object and leaves none behind, so the later release paths do nothing.
    /// </summary>
    private unsafe void Finalise()
    {
        if (_native == null)
            return;
        UpdateAdditionalExtractionArea* native = _native;
        _native = null;
        Module1.delete(native, (ulong)sizeof(UpdateAdditionalExtractionArea));
    }
}
