/*
 * Reference side for symmetry: none, left, right, or both.
 */
namespace JawModeling;

public enum ReferenceSymmetrySide
{
    None,
    Left,
    Right,
    Both
}
