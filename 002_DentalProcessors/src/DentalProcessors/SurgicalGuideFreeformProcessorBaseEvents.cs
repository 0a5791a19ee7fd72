using DentalData;

namespace DentalProcessors
{
    public abstract partial class SurgicalGuideFreeformProcessorBase
    {
        /// <summary>
        /// Follows (or stops following) the scene's freeform movements and the freeform undo and redo, which the derived
        /// steps answer in OnViewerFreeformMovement and OnUndoRedoActionSuccessEvent.
        /// </summary>
        protected void AddRemoveEvents(bool add)
        {
            Scene scene = GetScene();
            if (scene == null)
            {
                return;
            }
            scene.OnViewerFreeformMovement -= OnViewerFreeformMovement;
            if (m_UndoRedoControlInformation != null)
            {
                m_UndoRedoControlInformation.OnUndoRedoActionSuccessEvent -= OnUndoRedoActionSuccessEvent;
            }
            if (add)
            {
                scene.OnViewerFreeformMovement += OnViewerFreeformMovement;
                if (m_UndoRedoControlInformation != null)
                {
                    m_UndoRedoControlInformation.OnUndoRedoActionSuccessEvent += OnUndoRedoActionSuccessEvent;
                }
            }
        }

        /// <summary>
        /// Lets the user freeform the merged guides' protected areas, or not: once allowed, the jaw records that the user
        /// modified them (undo writes the record from before the step back).
        /// </summary>
        public void ToggleFreeformingOfProtectedAreas(bool enable)
        {
            if (enable && GetJaw()?.SurgicalGuideData != null)
            {
                GetJaw().SurgicalGuideData.MergedPartsProtectedPartsWereModifiedByUser = true;
            }
        }
    }
}
