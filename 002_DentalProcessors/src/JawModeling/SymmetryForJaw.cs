/*
 * Jaws that symmetry applies to: none, upper, lower, or both.
 */
namespace JawModeling;

public enum SymmetryForJaw
{
    None,
    Upper,
    Lower,
    Both
}
