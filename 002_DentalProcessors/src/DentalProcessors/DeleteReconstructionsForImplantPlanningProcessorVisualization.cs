/*
 * The end of the implant planning's delete step, which no file declared: the main head scan goes back to the
 * visualization mode it had before PrepareAction restricted it (kept in _priorDicomVisualizationMode).
 */
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public partial class DeleteReconstructionsForImplantPlanningProcessor
    {
        private void ResetAndRestoreVisualizationMode()
        {
            Jaw jaw = GetJaw();
            if (jaw == null || jaw.DicomHeadScans.Count == 0 || _priorDicomVisualizationMode == VoxelationObject.VisualizationMode.Undefined)
                return;
            jaw.DicomHeadScans[0].CurrentVisualizationMode = _priorDicomVisualizationMode;
        }
    }
}
