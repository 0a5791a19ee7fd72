using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class CorrectPlacementForBackwardPlanningProcessor
    {
        /// <summary>The on-the-fly freeforming helper the step's control works with; null until it sets one.</summary>
        public HelperOnTheFlyFreeforming.HelperOnTheFlyFreeforming OnTheFlyFreeformingHelper { get; set; }

        /// <summary>
        /// Lets the view's copies of the applicable teeth's tooth models be moved (or no longer): each copy may be freeformed
        /// when enabled and its model may be freeformed in the case's scene.
        /// </summary>
        private void EnableDisableToothModelPropertiesForFreeformingInSecondaryView(ImplantPlanningView ipv, bool enableTrueDisableFalse)
        {
            if (ipv == null)
                return;
            foreach (Tooth t in ApplicableTeeth)
            {
                foreach (ToothPart model in t.GetPartsOfTypes(ToothPartTypeCollection.ToothModelToothPartTypes))
                {
                    ViewerObject copy = ipv.GetSecondary((ViewerObject)model);
                    if (copy != null)
                        copy.FreeformingAllowed = enableTrueDisableFalse && model.FreeformingAllowed;
                }
            }
            System.GC.KeepAlive(this);
        }

        /// <summary>The case's objects shown again as without the step, and the DICOM volume back in the mode it had before the step restricted it.</summary>
        public void ResetAndRestoreVisualizationModeAndSceneObjectVisibilities()
        {
            ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), null);
            Jaw jaw = GetJaw();
            if (jaw != null && jaw.DicomHeadScans.Count > 0 && jaw.DicomHeadScans[0] != null)
                jaw.DicomHeadScans[0].CurrentVisualizationMode = _priorDicomVisualizationMode;
            System.GC.KeepAlive(this);
        }

        // The secondary scenes raise a mouse press with the object pressed and the point it was hit at; the handler reads
        // the press as a viewer mouse event on that spot.
        private void SecondaryView_OnMouseDownObject(object sender, OnMouseDownObjectArgs e)
        {
            var pressed = sender as ViewerObject;
            SecondaryView_OnMouseDownObject(new ViewerMouseEventArgs(pressed == null || e == null ? null : new ObjectPartInfo(pressed) { LocationGlobal = e.CollisionPoint }));
        }
    }
}
