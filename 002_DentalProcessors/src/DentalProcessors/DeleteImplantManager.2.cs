using System;
using System.Collections.Generic;
using System.Linq;

using DentalData;
using HC = DentalData.HelperClasses;
using SystemData = DentalData.SystemData;

using DentalConfig;

using DB = DentalBaseDotNet;
using DHL = DentalHelperLib;
using CP = DentalConfig.ConfigProcessor;
using CB = DentalConfig.ConfigBase;

using DentalServices;
using DentalData.ImplantPlanning;

namespace DentalProcessors
{
    // this was moved from DeleteImplantProcessor in order to be able to delete anchor pins without dealing with the implant processor
    public class DeleteImplantManager : IDisposable
    {
        /// <summary>
        /// Opacity applied to the other scene objects while implants are marked for deletion; 0.3
        /// leaves them at 30 % so the marked implants stand out.
        /// </summary>
        private double REDUCED_OPACITY = 0.3;
        private Jaw _jaw = null;
        private Scene _scene = null;

        /// <summary>
        /// Replaced by SaveViewerSetup; ResetViewerSetup writes back whatever is held here, so
        /// calling it without a prior save restores this default definition.
        /// </summary>
        private DB.ViewDefinition _savedViewDefinition = new DB.ViewDefinition();
        private Dictionary<DB.ViewerObject, double> _opacityDictionary = new Dictionary<DB.ViewerObject, double>();

        public DeleteImplantManager(Jaw jaw, DentalData.Scene scene)
        {
            _jaw = jaw;
            _scene = scene;
        }

        #region IDisposable

        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _jaw = null;
                _scene = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            System.GC.SuppressFinalize(this); System.GC.KeepAlive(this);
        }

        #endregion

        /// <summary>
        /// Null input is ignored. The order of steps matters: protocol libraries before the config,
        /// direction objects before the tooth config, attachments before the implant config.
        /// </summary>
        public void DeleteImplant(PlanningImplant implantToBeDeleted, bool preventViewArrangementUpdate)
        {
            if (implantToBeDeleted != null)
            {
                #region remove implant object(s) from views (2D only in case of primary views!)
                DHL.ImplantPlanningHelper.RemoveObjectFromViews(implantToBeDeleted, DHL.ImplantPlanningViewTypeCollection.CurrentlyOpen);
                DHL.ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
                #endregion

                #region somehow update focus to other implant

                // Focus moves only when the deleted implant is the focused one and at least one
                // other implant remains; the first other implant on an allowed tooth wins, and a
                // null allowed-teeth list means every tooth may be focused.
                if (!preventViewArrangementUpdate && object.ReferenceEquals(implantToBeDeleted, DHL.ImplantPlanningHelper.FocusedImplant) &&
                    DHL.ImplantPlanningHelper.PlanningImplants.Count > 1)
                {
                    // If no candidate passes the check, focus stays on the implant being deleted.
                    foreach (PlanningImplant pit in _jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.IMPLANT_ON_IMPLANT_PLANNING)))
                    {
                        if (!pit.Equals(implantToBeDeleted) &&
                            (DHL.ImplantPlanningHelper.TeethThatMayBeFocused == null || DHL.ImplantPlanningHelper.TeethThatMayBeFocused.Contains(pit.Tooth)))
                        {
                            DHL.ImplantPlanningHelper.FocusedImplant = pit;
                            break;
                        }
                    }
                }

                #endregion

                // remove protocol libraries: sleeve kit protocol libraries are created for the tooth under consideration. 
                // therefore this needs to be executed BEFORE the config is removed (in the section where the config is removed)
                DeleteReconstructionsForImplantPlanningProcessor.RemoveSleeveKitProtocolLibrariesFromTeeth(implantToBeDeleted.Teeth);

                // remove scan preview tooth part
                // this is removed from the tooth, but not from the analysis objects
                ToothPart implantScanPreviewToothPart = implantToBeDeleted.Tooth[ToothPartType.IMPLANT_SCAN_PREVIEW_PART]; // this part is not only a scan preview part!
                // The part is detached from the implant before it is removed from the tooth,
                // because tooth removal alone leaves the attachment in place.
                if (implantScanPreviewToothPart != null)
                {
                    // the scan preview part is not removed automatically when the tooth is removed from the implant
                    if (implantToBeDeleted.IsAttachedViewerObject(implantScanPreviewToothPart))
                    {
                        implantToBeDeleted.DeattachViewerObjectFromPlanningImplant(implantScanPreviewToothPart);
                    }
                    implantToBeDeleted.Tooth.RemovePart(implantScanPreviewToothPart);
                }

                // remove all objects attached to the implant, which are not removed automatically when the tooth is removed from the implant
                foreach (DB.ViewerObject viewerObj in implantToBeDeleted.ChildObjectsRecursive)
                {
                    // remove the object from all views created by implant planning (2D only for primary views!)
                    DHL.ImplantPlanningHelper.RemoveObjectFromViews(viewerObj, DHL.ImplantPlanningViewTypeCollection.CurrentlyOpen);

                    // Tooth parts go through the tooth (and, for config-backed types, the library
                    // manager so their config leaves tooth and scene too); other objects are only
                    // taken out of their viewer.
                    ToothPart part = viewerObj as ToothPart;
                    if (part != null)
                    {
                        // Config-backed part types are removed together with their config so no
                        // orphaned config entry stays in the tooth or scene.
                        if (ImplantLibraryUtility.ImplantConfigs.ImplantConfigsSavedInTooth.Contains(part.PartType))
                        {
                            //config is removed when the tooth is removed from the implant
                            DHL.ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(part, implantToBeDeleted.Tooth, _scene);
                        }
                        else
                        {
                            // remove part from implant (tooth would do this for you, because the  parts are attached to the tooth (teeth (sleeve!) are not attached to the implant!)
                            implantToBeDeleted.Tooth.RemovePart(part);
                            if (part.Viewer != null)
                            {
                                part.Viewer.RemoveObject(part, false);
                            }
                        }
                    }
                    else
                    {
                        // Assumes every non-part child object still sits in a viewer; a null
                        // Viewer here throws.
                        viewerObj.Viewer.RemoveObject(viewerObj, false);
                    }
                }

                #region remove collision hull and safety distance

                // Both hulls are detached first and then the references cleared, so later
                // collision or distance checks no longer see this implant.
                implantToBeDeleted.DeattachViewerObject(implantToBeDeleted.SafetyDistanceObject);
                implantToBeDeleted.DeattachViewerObject(implantToBeDeleted.CollisionHullObject_InternalForCollisionDetection);
                implantToBeDeleted.CollisionHullObject_InternalForCollisionDetection = null;
                implantToBeDeleted.SafetyDistanceObject = null;

                #endregion

                // remove implant from implant direction objects
                // do this before the tooth is removed because the imdo class accesses the files in the dis.cg and may not be able to delete them correctly
                _jaw.ImplantPlanningData.ImplantDirectionObjects.Remove(implantToBeDeleted);

                // remove implant attachments
                foreach (DB.ViewerObject attachedViewerObject in implantToBeDeleted.AttachedObjects)
                {
                    // Detaches every remaining attachment through the planning-implant path before
                    // the config that owns the implant is removed.
                    implantToBeDeleted.DeattachViewerObjectFromPlanningImplant(attachedViewerObject);
                }

                //remove implant config and config references in tooth and scene
                DHL.ImplantLibraryManager.Instance.RemoveImplantConfigAndItsCorrespondingToothPartFromToothAndScene(
                    implantToBeDeleted.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig, implantToBeDeleted.Tooth, _scene);

                // Text labels are rebuilt after removal so numbering no longer includes the
                // deleted implant.
                DHL.ImplantPlanningHelper.UpdateImplantTextObjects();

                DHL.ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
            }
        }
        public void DeleteImplant(PlanningImplant implantToBeDeleted)
        {
            DeleteImplant(implantToBeDeleted, false);
        }
        /// <summary>
        /// Each implant is deleted in turn with view rearrangement allowed, so focus may hop
        /// several times.
        /// </summary>
        public void DeleteImplants(List<PlanningImplant> implantsToBeDeleted)
        {
            foreach (PlanningImplant pit in implantsToBeDeleted)
            {
                DeleteImplant(pit, false);
            }
        }
        public void DeleteAnchorPins(List<AnchorPin> anchorPinsToBeDeleted)
        {
            foreach (AnchorPin pit in anchorPinsToBeDeleted)
            {
                DeleteAnchorPin(pit, false);
            }
        }
        /// <summary>
        /// Does nothing when the jaw reference was cleared by Dispose or the pin is null.
        /// </summary>
        public void DeleteAnchorPin(AnchorPin anchorPinToBeDeleted, bool preventViewArrangementUpdate)
        {
            if (_jaw != null && anchorPinToBeDeleted != null)
            {
                // remove the object from all views created by implant planning (2D only for primary views!)
                foreach (ToothPart part in anchorPinToBeDeleted.ArtificialTooth.Parts)
                {
                    DHL.ImplantPlanningHelper.RemoveObjectFromViews(part, DHL.ImplantPlanningViewTypeCollection.CurrentlyOpen);
                }

                #region somehow update focus to other implant

                if (!preventViewArrangementUpdate)
                {

                    // With another pin left, focus moves to the first other pin on an allowed
                    // tooth; otherwise focus is cleared when the pin held it or was the last pin
                    // and, if any open view depends on an implant, the preset switches to the
                    // no-anchor-focused layout.
                    bool focusMoved = false;
                    if (object.ReferenceEquals(anchorPinToBeDeleted, DHL.ImplantPlanningHelper.FocusedImplant) &&
                        DHL.ImplantPlanningHelper.AnchorPins.Count > 1)
                    {
                        foreach (AnchorPin pit in _jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.ANCHOR_PIN)))
                        {
                            if (!pit.Equals(anchorPinToBeDeleted) &&
                                (DHL.ImplantPlanningHelper.TeethThatMayBeFocused == null || DHL.ImplantPlanningHelper.TeethThatMayBeFocused.Contains(pit.ArtificialTooth)))
                            {
                                DHL.ImplantPlanningHelper.FocusedImplant = pit;
                                focusMoved = true;
                                break;
                            }
                        }
                    }
                    if (!focusMoved && (object.ReferenceEquals(anchorPinToBeDeleted, DHL.ImplantPlanningHelper.FocusedImplant) || DHL.ImplantPlanningHelper.AnchorPins.Count <= 1))
                    {
                        // use anchor pin visualization without anchor pin visualization.
                        // in back compatibility this may not be true (enables the visualization object removal in the first place)
                        foreach (DHL.ImplantPlanningView view in DHL.ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            if (view.IsImplantDependent)
                            {
                                DHL.ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = new DHL.ImplantPlanningVisualizationPreset(DHL.ImplantPlanningViewTypeCollection.AnchorPinProcessorNoAnchorFocused);
                                break;
                            }
                        }
                        DHL.ImplantPlanningHelper.FocusedImplant = null;
                    }
                }
                #endregion

                // remove scan preview tooth part
                // this is removed from the tooth, but not from the analysis objects
                ToothPart scanPreviewToothPart = anchorPinToBeDeleted.GetAssociatedPartOfType(ToothPartType.ANCHOR_PIN_SCAN_PREVIEW_PART);
                if (scanPreviewToothPart != null)
                {
                    // Children of the scan preview are detached, removed from the jaw and from
                    // views one by one before the preview itself, so none is left attached to a
                    // removed parent.
                    foreach (DB.ViewerObject viewerObj in scanPreviewToothPart.ChildObjectsRecursiveInAnyViewer)
                    {
                        scanPreviewToothPart.DeattachViewerObject(viewerObj);
                        _jaw.RemovePart(viewerObj as ToothPart); // this will also happen automatically when removing the anchor pin
                        DHL.ImplantPlanningHelper.RemoveObjectFromViews(viewerObj, DHL.ImplantPlanningViewTypeCollection.CurrentlyOpen);
                    }

                    // The preview is detached from the pin before removal so removing the pin does
                    // not try to remove it a second time.
                    anchorPinToBeDeleted.DeattachViewerObject(scanPreviewToothPart); // this is done, because I had problems when the part is removed when the anchor pin is removed
                    DHL.ImplantPlanningHelper.RemoveObjectFromViews(scanPreviewToothPart, DHL.ImplantPlanningViewTypeCollection.CurrentlyOpen);
                    _jaw.RemovePart(scanPreviewToothPart);
                }

                // Non-part children pass null to RemovePart.
                foreach (DB.ViewerObject viewerObj in anchorPinToBeDeleted.ChildObjectsRecursiveInAnyViewer)
                {
                    _jaw.RemovePart(viewerObj as ToothPart); // remove anchor pin part! (view is done by the tooth part. remove of artificial tooth is done later below)
                }

                // remove the object from all views created by implant planning (2D only for primary views!)
                DHL.ImplantPlanningHelper.RemoveObjectFromViews(anchorPinToBeDeleted, DHL.ImplantPlanningViewTypeCollection.CurrentlyOpen);
                // The pin itself is removed last, after all its children and the scan preview are
                // gone.
                _jaw.RemovePart(anchorPinToBeDeleted);

                DHL.ImplantPlanningHelper.UpdateAnchorPinTextObjects();

                System.GC.KeepAlive(this);
            }
        }
        public void DeleteAnchorPin(AnchorPin anchorPinToBeDeleted)
        {
            DeleteAnchorPin(anchorPinToBeDeleted, false);
        }

        /// <summary>
        /// Blocks on the modal box owned by the application main window and returns the index of
        /// the chosen option.
        /// </summary>
        public int ShowWarningMessageAndReturnResult(string title, string message, List<DentalConfig.MultiMessageBoxItemData> options)
        {
            int result = MultiMessageBoxMoveable.Show(title, message, System.Windows.Application.Current.MainWindow, options);

            System.GC.KeepAlive(this);
            
            return result;
        }
        /// <summary>
        /// Marks implants and their secondaries in every open view, dims everything else, and zooms
        /// to the union of their boxes; an empty or null list changes nothing.
        /// </summary>
        public void ColorImplantsToBeDeletedAndZoomIn(List<PlanningImplant> implants)
        {
            if (implants != null && implants.Count >= 1)
            {
                // The first implant's box is the start; the others extend it, so the first is
                // skipped inside the loop.
                DB.OBox3 boundingBox = implants[0].BoundingBoxO;
                List<DB.ViewerObject> implantsAsViewerObject = implants.Cast<DB.ViewerObject>().ToList();

                foreach (PlanningImplant implant in implants)
                {
                    if (!implant.Equals(implants[0]))
                    {
                        boundingBox.ExtendBy(implant.BoundingBoxO, false);
                    }

                    implant.IsToBeDeleted = true;

                    foreach (DHL.ImplantPlanningView view in DHL.ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        var secondaryImplant = view.GetSecondary(implant) as PlanningImplant;
                        if (secondaryImplant != null)
                        {
                            secondaryImplant.IsToBeDeleted = true;
                        }
                    }
                }

                DHL.ImplantPlanningHelper.ReduceOpacityOfSceneViewerObjects(implantsAsViewerObject, REDUCED_OPACITY, true);

                #region The zooming section
                // The combined box is scaled by 5.5 so the zoom shows the surroundings, not just
                // the implants; views get the same centre.
                _scene.ZoomToBox(boundingBox.GetScaled(5.5));

                foreach (DHL.ImplantPlanningView view in DHL.ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    view.SetFocusToPosition((boundingBox.GetScaled(5.5)).Center);
                }
                #endregion
            }

            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Undoes only the deletion marks; opacity is reset separately by the caller.
        /// </summary>
        public void ResetImplantColors(List<PlanningImplant> implants)
        {
            if (implants != null && implants.Count >= 1)
            {
                foreach (PlanningImplant implant in implants)
                {
                    implant.IsToBeDeleted = false;

                    foreach (DHL.ImplantPlanningView view in DHL.ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        var secondaryImplant = view.GetSecondary(implant) as PlanningImplant;
                        if (secondaryImplant != null)
                        {
                            secondaryImplant.IsToBeDeleted = false;
                        }
                    }
                }
            }
            System.GC.KeepAlive(this);
        }

        public void SaveViewerSetup()
        {
            // Must run before ColorImplantsToBeDeletedAndZoomIn, because that call changes the
            // view definition.
            _savedViewDefinition = _scene.ViewDefinition;
            System.GC.KeepAlive(this);
        }
        public void ResetViewerSetup()
        {
            _scene.ViewDefinition = _savedViewDefinition;
            System.GC.KeepAlive(this);
        }
    }
}
