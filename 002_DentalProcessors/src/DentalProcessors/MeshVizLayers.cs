/*
 * Visualisation layers numbered 0 to 8, though declared out of order. Count is 9, one past the
 * highest layer, so it can size per-layer arrays.
 */
namespace DentalProcessors;

public enum MeshVizLayers
{
    StartRegions = 1,
    Laplacianinterpolation = 0,
    CurvatureMetric_KMax = 4,
    CurvatureMetric_KMaxAbs = 6,
    CurvatureMetric_KMaxB = 7,
    CurvatureMetric_KMaxPos = 5,
    CurvatureMetric_Mean = 2,
    CurvatureMetric_MeanPos = 3,
    CurvatureMetric_KMinBConvex = 8,
    Count = 9
}
