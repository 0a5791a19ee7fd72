using DentalBaseDotNet;

namespace DentalProcessors
{
    public partial class LoadBridgeModelsForBackwardPlanningProcessor
    {
        private OnMouseDownObjectEvent m_SecondaryViewMouseDownAdapter;
        private OnMouseDownObjectEvent m_SceneMouseDownAdapter;

        /// <summary>The scenes' mouse press (sender and hit point) handed to SecondaryView_OnMouseDownObject as a viewer mouse event on the object pressed; one delegate, so it can be taken off again.</summary>
        private OnMouseDownObjectEvent SecondaryView_OnMouseDownObjectAdapter =>
            m_SecondaryViewMouseDownAdapter ?? (m_SecondaryViewMouseDownAdapter = (sender, e) => SecondaryView_OnMouseDownObject(ToViewerMouseEventArgs(sender, e)));

        /// <summary>As SecondaryView_OnMouseDownObjectAdapter, for Scene_OnMouseDownObject.</summary>
        private OnMouseDownObjectEvent Scene_OnMouseDownObjectAdapter =>
            m_SceneMouseDownAdapter ?? (m_SceneMouseDownAdapter = (sender, e) => Scene_OnMouseDownObject(ToViewerMouseEventArgs(sender, e)));

        /// <summary>The press as a viewer mouse event: the object pressed (the sender, when it is one) at the hit point; null without arguments.</summary>
        private static ViewerMouseEventArgs ToViewerMouseEventArgs(object sender, OnMouseDownObjectArgs e)
        {
            if (e == null)
                return null;
            var viewerObject = sender as ViewerObject;
            return new ViewerMouseEventArgs(new ObjectPartInfo(viewerObject, viewerObject != null, e.CollisionPoint, Vec3.NaN, -1, -1)) { ViewerObject = viewerObject };
        }
    }
}
