namespace JawModeling;

/// <summary>
/// Releasing the plane's native edit object.
/// </summary>
public partial class SymmetryPlaneEditInterface
{
    /// <summary>
    /// Frees the native edit object and leaves the base holding none, so a second release does nothing.
    /// </summary>
    private unsafe void ayhm()
    {
        var editObject = (DentalBase.JawModeling.SymmetryPlaneEditObject*)GetObject3D();
        if (editObject == null)
            return;
        SetObject3D(null);
        Module1.delete(editObject, (ulong)sizeof(DentalBase.JawModeling.SymmetryPlaneEditObject));
    }
}
