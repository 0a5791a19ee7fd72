/*
 * Callback that receives the reduction mask cube whose placement finished.
 */
namespace DentalProcessors;

public delegate void MaskCubePlacementFinishedEventHandler(ReductionMaskCube obj);
