/*
 * Callback raised when an insertion direction edit finishes, given the source tooth part.
 */
using DentalData;

namespace DentalProcessors;

public delegate void InsertionDirectionEditActionFinishedEventHandler(ToothPart source);
