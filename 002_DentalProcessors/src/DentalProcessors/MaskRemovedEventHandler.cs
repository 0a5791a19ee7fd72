/*
 * Callback that receives the reduction mask cube that was removed.
 */
namespace DentalProcessors;

public delegate void MaskRemovedEventHandler(ReductionMaskCube obj);
