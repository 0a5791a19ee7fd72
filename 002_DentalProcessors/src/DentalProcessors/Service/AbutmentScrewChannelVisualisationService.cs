/*
 * Recreates an angled abutment's screw channel in its default direction and copies that direction
 * onto the abutment support. The angle checks and the direction reset are delegated to
 * AbutmentBottomProcessor.
 */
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
      // Acts only when angled screw channels are allowed and the abutment support exists. The
      // screw channel is always removed first.
      if (Config.ApplicationSettings.ImplantLibraryAllowScrewChannelAngles &&
          currentTooth[ToothPartType.AbutmentSupport] != null)
      {
        currentTooth.RemovePartByType(ToothPartType.ScrewChannel);

        // A minimum user angle that is null or exactly 0.0 counts as not angulated. For example,
        // 0.0 skips the reset, while 5.0 triggers it.
        if (AbutmentBottomProcessor.HasAngulatedScrewChannel(currentTooth) ||
            (currentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle.HasValue &&
             currentTooth.ImplantConfig.SelectedAxisScrewChannelMinUserAngle.Value != 0.0))
        {
          if (AbutmentBottomProcessor.SetScrewChannelDirectionToDefault(currentTooth))
          {
            // Reads the screw channel that the default reset made anew.
            var scrocchDir = currentTooth[ToothPartType.ScrewChannel].AxisOcclusal;

            // The support keeps the direction under this key even though the channel part is
            // removed again at the start of the next call.
            currentTooth[ToothPartType.AbutmentSupport].SetMeshData_Direction(
              "ScrewChannelDirectionSetFromCode", scrocchDir, true, true);
          }
        }
      }
    }

    public virtual void ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed()
    {
      // Forwards to the static AbutmentBottomProcessor method, so this service holds no state of
      // its own for it.
      AbutmentBottomProcessor.ResetIsScrewChannelDirectionOutOfAngulationPlaneErrorMessageSuppressed();
    }
  }
}
