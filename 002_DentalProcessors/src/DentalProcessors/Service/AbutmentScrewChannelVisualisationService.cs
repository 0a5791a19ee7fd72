using DentalData;
using DentalProcessors.Models.Interface.AbutmentMarkerMatching.Services;
using DentalBaseDotNet;
using DentalProcessors.Service;

namespace DentalProcessors.Service
{
  public class AbutmentScrewChannelVisualisationService : IAbutmentScrewChannelVisualisationService
  {
    public virtual void DisplayDefaultScrewChannelIfAngulated(Tooth currentTooth)
    {
      // Acts only when angled screw channels are allowed and the big screw geometry exists. The
      // small geometry is always removed first.
      if (Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles &&
          currentTooth[ToothPartType.ScrewBigGeometry] != null)
      {
        currentTooth.RemovePartByType(ToothPartType.ScrewSmallGeometry);

        // A null minimum user angle counts as unset, and exactly 0.0 counts as not angled.
        if (AbutmentBottomProcessor.HasAngulatedScrewChannel(currentTooth) ||
            (currentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle.HasValue &&
             currentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle.Value != 0.0))
        {
          if (AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(currentTooth))
          {
            // Reads the small screw geometry again, so it relies on the default reset having
            // recreated the part removed above.
            var scrocchDir = currentTooth[ToothPartType.ScrewSmallGeometry].AxisOcclusal;

            currentTooth[ToothPartType.ScrewBigGeometry].SetMeshData_Direction(
              "ScrewChannelDirectionSetFromCode", scrocchDir, true, true);
          }
        }
      }
    }

    public virtual void ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed()
    {
      AbutmentBottomProcessor.ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
    }
  }
}
