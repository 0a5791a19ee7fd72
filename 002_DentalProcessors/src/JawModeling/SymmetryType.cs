/*
 * Symmetry kinds: none, overall, front, or prosthesis front.
 */
namespace JawModeling;

public enum SymmetryType
{
    NoSymmetry,
    OverallSymmetry,
    FrontSymmetry,
    ProsthesisFrontSymmetry
}
