/*
 * How a click selects: not at all, a stump part, the whole mesh, or by teeth.
 */
namespace DentalProcessors;

public enum ClickSelectionMode
{
    None,
    TrySelectStumpPart,
    SelectWholeMesh,
    SelectByTeeth
}
