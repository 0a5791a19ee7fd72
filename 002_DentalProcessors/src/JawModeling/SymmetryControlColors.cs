/*
 * Colours for symmetry controls: default, pinned, or unpinned.
 */
namespace JawModeling;

public enum SymmetryControlColors
{
    Default,
    Pinned,
    Unpinned
}
