/*
 * Jaw selection: upper, lower, both, or none.
 */
namespace DentalProcessors;

public enum SelectedJaw
{
    Upper,
    Lower,
    Both,
    None
}
