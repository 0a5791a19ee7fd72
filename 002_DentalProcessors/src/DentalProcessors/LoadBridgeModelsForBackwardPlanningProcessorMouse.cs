using DentalBaseDotNet;

namespace DentalProcessors
{
    public partial class LoadBridgeModelsForBackwardPlanningProcessor
    {
        // The scenes raise a mouse press with the object pressed and the point it was hit at; the step's handlers read the
        // press as a viewer mouse event on that spot.
        private void SecondaryView_OnMouseDownObject(object sender, OnMouseDownObjectArgs e)
        {
            SecondaryView_OnMouseDownObject(MouseDownAsViewerMouseEvent(sender, e));
        }

        private void Scene_OnMouseDownObject(object sender, OnMouseDownObjectArgs e)
        {
            Scene_OnMouseDownObject(MouseDownAsViewerMouseEvent(sender, e));
        }

        private static ViewerMouseEventArgs MouseDownAsViewerMouseEvent(object sender, OnMouseDownObjectArgs e)
        {
            var pressed = sender as ViewerObject;
            return new ViewerMouseEventArgs(pressed == null || e == null ? null : new ObjectPartInfo(pressed) { LocationGlobal = e.CollisionPoint });
        }
    }
}
