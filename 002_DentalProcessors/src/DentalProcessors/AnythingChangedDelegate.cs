/*
 * A callback with no parameters and no result, raised to signal that something changed.
 */
namespace DentalProcessors;

public delegate void AnythingChangedDelegate();
