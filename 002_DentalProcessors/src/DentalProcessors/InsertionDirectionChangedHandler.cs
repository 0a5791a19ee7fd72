/*
 * A callback with no parameters, raised when the insertion direction changes.
 */
namespace DentalProcessors;

public delegate void InsertionDirectionChangedHandler();
