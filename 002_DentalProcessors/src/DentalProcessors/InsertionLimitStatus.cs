/*
 * Insertion limit result: no violation, between teeth, average bridge, or both violated.
 */
namespace DentalProcessors;

public enum InsertionLimitStatus
{
    NoViolation,
    BetweenTeethViolation,
    AverageBridgeViolation,
    BothViolated
}
