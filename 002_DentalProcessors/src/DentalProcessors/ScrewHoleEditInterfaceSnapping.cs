/*
 * The snapping of the screw hole edit interface, which no file declared: its outline snaps to the
 * part it is to snap to now (CurrentSnapPart), or to all the tooth's parts when there is none.
 */
using DentalData;

namespace DentalProcessors
{
    public partial class ScrewHoleEditInterface
    {
        /// <summary>Snaps the outline to the current snap part (all the tooth's parts without one); rebuilds it when asked.</summary>
        public void UpdateSnapToSurface(bool updateVisuals)
        {
            if (this.Tooth == null)
                return;
            ToothPart snapPart = this.CurrentSnapPart;
            this.SetSnapToSurfaceParts(snapPart == null ? new ToothPart[0] : new[] { snapPart });
            this.SnapControlPointsToSurface();
            if (updateVisuals)
                this.UpdateVisuals();
        }
    }
}
