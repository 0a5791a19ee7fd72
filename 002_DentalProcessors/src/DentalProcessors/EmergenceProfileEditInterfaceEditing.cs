/*
 * The mouse and frame handlers of the emergence profile edit interface and its active point's
 * direction, which no file declared. A press on one of the profile's points makes it the active one
 * (the profile as it was is stored for undo); moving the mouse with the left button down drags it,
 * the profile being built fast; the release, or a frame drawn a while after the last fast build,
 * builds it in full. Points under the cursor are hits on this part without a triangle, point
 * -1 - VertexID, as the Delete key finds them.
 */
using System;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;

namespace DentalProcessors
{
    public unsafe partial class EmergenceProfileEditInterface
    {
        /// <summary>The direction the active point may be moved in.</summary>
        public enum DirectionRestriction
        {
            None = 0
        }

        /// <summary>How long after its last fast build a profile is built in full at the next frame.</summary>
        private static readonly TimeSpan FullUpdateDelayAfterFastUpdate = TimeSpan.FromMilliseconds(300);

        /// <summary>The direction the active point may be moved in (-1 without a native object or active point).</summary>
        public int ActivePointDirectionRestriction
        {
            get
            {
                EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
                return emergenceProfileObject == null ? -1 : emergenceProfileObject->GetActivePointDirectionRestriction();
            }
        }

        /// <summary>Makes the point (-1: none) the active one, moved only in the direction given.</summary>
        public void SetActivePointID(int id, DirectionRestriction restriction)
        {
            EmergenceProfileObject* emergenceProfileObject = base.GetEmergenceProfileObject();
            if (emergenceProfileObject != null)
                emergenceProfileObject->SetActivePoint(id, (int)restriction, 0L, 0L);
            GC.KeepAlive(this);
        }

        /// <summary>The profile's point under the mouse cursor, or -1.</summary>
        private int PointUnderCursor()
        {
            base.Viewer.UpdateObjectsUnderMouseCursor(true, null);
            foreach (ObjectPartInfo info in base.Viewer.ObjectsUnderCursor)
                if (object.ReferenceEquals(info.ViewerObject, this) && info.TriangleID < 0)
                    return info.VertexID < 0 ? -1 - info.VertexID : -1;
            return -1;
        }

        /// <summary>
        /// A press on one of the profile's points makes it the active one; the profile is stored for undo first. The
        /// handler hangs on the part and on the viewer: the second call for the same press finds the point active already.
        /// </summary>
        private void _mouseDownObjectEvent(object sender, OnMouseDownObjectArgs e)
        {
            if (!object.ReferenceEquals(sender, this) || base.GetEmergenceProfileObject() == null || !this.IsEditEnabled
                || base.IsDisposedViewerObject || base.Viewer == null || base.Viewer.IsMouseViewIsActivated)
                return;
            int pointId = PointUnderCursor();
            if (pointId < 0 || pointId == this.ActivePointID)
                return;
            base.Backup_StoreData(true);
            this.SetActivePointID(pointId, DirectionRestriction.None);
            this.timeOfLastPointChange = DateTime.Now;
        }

        /// <summary>With the left button down the active point follows the mouse: the profile is built fast.</summary>
        private void OnViewerMouseMove(object sender, MouseEventArgs args)
        {
            if (args == null || args.Button != MouseButtons.Left || !this.IsEditEnabled || base.IsDisposedViewerObject
                || base.Viewer.IsMouseViewIsActivated)
                return;
            int activePointId = this.ActivePointID;
            if (activePointId < 0)
                return;
            this.m_LastMovedID = activePointId;
            this.timeOfLastPointChange = DateTime.Now;
            this.UpdateVisuals(true);
        }

        /// <summary>The release after a drag builds the profile in full.</summary>
        private void OnViewerMouseUp(object sender, MouseEventArgs args)
        {
            if (this.IsEditEnabled && this.CurrentMeshWasCreatedFastForInteractivity)
                this.UpdateVisuals(false);
        }

        /// <summary>A double click changes nothing of the profile.</summary>
        private void OnViewerMouseDoubleClick(object sender, MouseEventArgs args)
        {
        }

        /// <summary>A frame of this part's viewer drawn a while after the last fast build builds the profile in full.</summary>
        private void OnFinishedFrameEvent(Viewer viewer)
        {
            if (!object.ReferenceEquals(viewer, base.Viewer) || this.timeOfLastFastUpdate == null
                || DateTime.Now - this.timeOfLastFastUpdate.Value < FullUpdateDelayAfterFastUpdate)
                return;
            this.timeOfLastFastUpdate = null;
            if (this.CurrentMeshWasCreatedFastForInteractivity)
                this.UpdateVisuals(false);
        }
    }
}
