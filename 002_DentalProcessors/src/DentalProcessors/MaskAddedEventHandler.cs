/*
 * Callback that receives the reduction mask cube that was added.
 */
namespace DentalProcessors;

public delegate void MaskAddedEventHandler(ReductionMaskCube obj);
