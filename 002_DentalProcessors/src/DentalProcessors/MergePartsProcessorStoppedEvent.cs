/*
 * Declares a delegate type that takes a MergePartsProcessor and an int myRunId and returns
 * nothing.
 */
namespace DentalProcessors
{
    public delegate void MergePartsProcessorStoppedEvent(MergePartsProcessor processor, int myRunId);
}
