/*
 * A callback with no parameters, raised when the insertion direction angle limit changes.
 */
namespace DentalProcessors;

public delegate void InsertionDirectionAngleLimitChangedEventHandler();
