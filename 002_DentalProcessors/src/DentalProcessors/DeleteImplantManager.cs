/*
 * Removes planning implants and anchor pins from a jaw, its scene and the open planning views, and
 * marks implants before a deletion is confirmed. The manager keeps the jaw and scene it was built
 * with. DeleteImplant and DeleteAnchorPin take the object out of the open views, may move the
 * focus to another object, then remove its children, attached objects and tooth parts.
 * ColorImplantsToBeDeletedAndZoomIn flags implants and their copies in the open views as to be
 * deleted and zooms to them, and ResetImplantColors clears those flags. SaveViewerSetup should run
 * before ResetViewerSetup, and Dispose drops the jaw and scene references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantLibrary;
using DentalHelperLib;
using static DentalData.ImplantPlanning;
using System.Diagnostics;
using System.Windows;

#pragma warning disable IDE0130 // Namensbereich entspricht nicht der Ordnerstruktur
namespace DentalProcessors
{
    public class DeleteImplantManager : IDisposable
    {
        /// <summary>
        /// Opacity passed to ReduceOpacityOfSceneViewerObjects when implants are marked for
        /// deletion.
        /// </summary>
        private double REDUCED_OPACITY = 0.3;

        private Jaw? _jaw = null;
        private Scene? _scene = null;

        /// <summary>
        /// Starts as a new ViewDefinition, so calling ResetViewerSetup before SaveViewerSetup
        /// assigns this default rather than null.
        /// </summary>
        private ViewDefinition _savedViewDefinition = new ViewDefinition();
        private Dictionary<ViewerObject, double> _opacityDictionary = new Dictionary<ViewerObject, double>();

        /// <summary>
        /// Either argument may be null, but DeleteImplant dereferences the jaw without a check, so
        /// callers deleting implants must pass a jaw.
        /// </summary>
        public DeleteImplantManager(Jaw? jaw, Scene? scene)
        {
            _jaw = jaw;
            _scene = scene;
        }

        /// <summary>
        /// Called only from Dispose(true); afterwards DeleteAnchorPin does nothing (or throws under
        /// a debugger), and the methods that use the jaw or scene directly fail.
        /// </summary>
        private void Cleanup()
        {
            _jaw = null;
            _scene = null;
        }




        /// <summary>
        /// A null implant is ignored. The steps run in a fixed order: remove the implant from the
        /// open views, move the focus, clear sleeve kit libraries, remove the navigation object,
        /// remove the children, drop the safety and collision objects, the direction entry and the
        /// attached objects, and finally remove the implant's own config and part.
        /// </summary>
        public void DeleteImplant(PlanningImplant? implantToBeDeleted, bool preventViewArrangementUpdate)
        {
            if (implantToBeDeleted != null)
            {
                ImplantPlanningHelper.RemoveObjectFromViews(implantToBeDeleted, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                // Runs right after the removal so that direction objects in secondary views no
                // longer include the deleted implant.
                ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();


                // The focus moves only when this implant held it and other implants exist; with
                // one implant left, the focus is not changed here.
                if (!preventViewArrangementUpdate && implantToBeDeleted == ImplantPlanningHelper.FocusedImplant)
                {
                    if (ImplantPlanningHelper.PlanningImplants.Count > 1)
                    {
                        // Picks the first other implant in jaw order whose tooth may be focused;
                        // for example, if A is deleted, B's tooth is not focusable and C's is, C
                        // gets the focus, and if none qualify the focus is not changed.
                        foreach (var planningImplant in _jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning)))
                        {
                            var pp = (planningImplant as PlanningImplant);
                            if (!pp.Equals(implantToBeDeleted))
                            {
                                if (ImplantPlanningHelper.TeethThatMayBeFocused != null && ImplantPlanningHelper.TeethThatMayBeFocused.Contains(pp.Tooth))
                                {
                                    ImplantPlanningHelper.FocusedImplant = (pp);
                                    break;
                                }
                            }
                        }
                    }
                }

                DeleteReconstructionsForImplantPlanningProcessor.RemoveSleeveKitProtocolLibrariesFromTeeth(implantToBeDeleted.Teeth);

                // The navigation object is detached from the implant first, if it is attached, and
                // only then removed from the tooth.
                var planningImplantToothPartNavigationObject = implantToBeDeleted.Tooth[ToothPartType.PlanningImplantToothPartNavigationObject];
                if (planningImplantToothPartNavigationObject != null)
                {
                    if (implantToBeDeleted.IsAttachedViewerObject(planningImplantToothPartNavigationObject))
                    {
                        implantToBeDeleted.DeattachViewerObjectFromPlanningImplant(planningImplantToothPartNavigationObject);
                    }

                    implantToBeDeleted.Tooth.RemovePart(planningImplantToothPartNavigationObject);
                }


                // Each recursive child leaves the open views. Parts whose type keeps a config in
                // the tooth go through the library manager, so the part and its config are removed
                // together. Other parts are removed from the tooth and their viewer, and objects
                // that are not tooth parts only from their viewer.
                foreach (var childObject in implantToBeDeleted.ChildObjectsRecursive)
                {
                    ImplantPlanningHelper.RemoveObjectFromViews(childObject, ImplantPlanningViewTypeCollection.CurrentlyOpen);



                    if (childObject is ToothPart)
                    {
                        var toothPart = childObject as ToothPart;
                        if (ImplantLibraryUtility.ImplantConfigs.ImplantConfigsSavedInTooth.Contains(toothPart.PartType))
                        {
                            ImplantLibraryManager.Instance.RemoveToothPartAndItsCorrespondingConfigFromToothAndScene(toothPart, implantToBeDeleted.Tooth, _scene);
                        }
                        else
                        {
                            implantToBeDeleted.Tooth.RemovePart(toothPart);

                            if (toothPart.Viewer != null)
                            {
                                toothPart.Viewer.RemoveObject(toothPart, false);
                            }
                        }

                    }
                    else
                    {
                        childObject.Viewer.RemoveObject(childObject, false);
                    }
                }



                // Both helper volumes are detached before their references are set to null.
                implantToBeDeleted.DeattachViewerObject(implantToBeDeleted.SafetyDistanceObject);


                implantToBeDeleted.DeattachViewerObject(implantToBeDeleted.CollisionHullObject_InternalForCollisionDetection);
                implantToBeDeleted.CollisionHullObject_InternalForCollisionDetection = null;

                implantToBeDeleted.SafetyDistanceObject = null;

                // Drops the direction object entry kept in the jaw's planning data for this
                // implant.
                _jaw.ImplantPlanningData.ImplantDirectionObjects.Remove(implantToBeDeleted);

                foreach (var attacheObject in implantToBeDeleted.AttachedObjects)
                {
                    implantToBeDeleted.DeattachViewerObjectFromPlanningImplant(attacheObject);
                }

                // The implant's own config and part go last, after all the children have been
                // removed.
                ImplantLibraryManager.Instance.RemoveImplantConfigAndItsCorrespondingToothPartFromToothAndScene(implantToBeDeleted.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig, implantToBeDeleted.Tooth, _scene);


                // Skipped together with the focus change when preventViewArrangementUpdate is
                // true.
                if (!preventViewArrangementUpdate)
                {
                    DentalHelperLib.ImplantPlanningHelper.UpdateImplantTextObjects();
                    DentalHelperLib.ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
                }
            }
        }


        public void DeleteImplant(PlanningImplant? implantToBeDeleted)
        {
            DeleteImplant(implantToBeDeleted, false);
        }
        /// <summary>
        /// Each implant is deleted with view updates, so the focus and the text objects are
        /// refreshed after every single deletion.
        /// </summary>
        public void DeleteImplants(List<PlanningImplant> implantsToBeDeleted)
        {
            foreach (PlanningImplant planningImplant in implantsToBeDeleted)
            {
                DeleteImplant(planningImplant, false);
            }
        }

        public void DeleteAnchorPins(List<AnchorPin> anchorPinsToBeDeleted)
        {
            foreach (AnchorPin anchorPin in anchorPinsToBeDeleted)
            {
                DeleteAnchorPin(anchorPin, false);
            }
        }

        /// <summary>
        /// A null jaw or a null pin does nothing unless a debugger is attached, in which case an
        /// exception is thrown.
        /// </summary>
        public void DeleteAnchorPin(AnchorPin? anchorPinToBeDeleted, bool preventViewArrangementUpdate)
        {


            if (_jaw != null)
            {
                if (anchorPinToBeDeleted != null)
                {
                    // Every part of the pin's artificial tooth leaves the open views before the
                    // focus is changed or anything is removed.
                    foreach (var part in anchorPinToBeDeleted.ArtificialTooth.Parts)
                    {
                        ImplantPlanningHelper.RemoveObjectFromViews(part, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                    }

                    if (!preventViewArrangementUpdate)
                    {
                        // If the pin held focus and other pins exist, focus moves to the first
                        // other pin whose artificial tooth may be focused. Otherwise focus is
                        // cleared when the pin held it or was the last pin; deleting another pin
                        // keeps the focus. If any open view depends on the focused implant, the
                        // preset also switches to the one with no anchor focused.
                        bool focusMoved = false;
                        if (anchorPinToBeDeleted == ImplantPlanningHelper.FocusedImplant && ImplantPlanningHelper.AnchorPins.Count > 1)
                        {
                            foreach (var anchorPinToothPart in _jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.AnchorPinLib)))
                            {
                                var anchorPinOther = anchorPinToothPart as AnchorPin;
                                if (!anchorPinOther.Equals(anchorPinToBeDeleted) && ImplantPlanningHelper.TeethThatMayBeFocused != null && ImplantPlanningHelper.TeethThatMayBeFocused.Contains(anchorPinOther.ArtificialTooth))
                                {
                                    ImplantPlanningHelper.FocusedImplant = anchorPinOther;
                                    focusMoved = true;
                                    break;
                                }
                            }
                        }
                        if (!focusMoved && (anchorPinToBeDeleted == ImplantPlanningHelper.FocusedImplant || ImplantPlanningHelper.AnchorPins.Count <= 1))
                        {
                            foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                            {
                                if (view.IsImplantDependent)
                                {
                                    ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = new ImplantPlanningVisualizationPreset(ImplantPlanningViewTypeCollection.AnchorPinProcessorNoAnchorFocused);
                                    break;
                                }
                            }
                            ImplantPlanningHelper.FocusedImplant = null;
                        }
                    }

                    // The model part's children are detached, removed from the jaw and removed
                    // from the views first, and only then is the model part itself detached and
                    // removed.
                    var anchorPinModelToothPart = anchorPinToBeDeleted.GetAssociatedPartOfType(ToothPartType.AnchorPinModelLib);

                    if (anchorPinModelToothPart != null)
                    {
                        foreach (var childObject in anchorPinModelToothPart.ChildObjectsRecursiveInAnyViewer)
                        {
                            anchorPinModelToothPart.DeattachViewerObject(childObject);
                            _jaw.RemovePart(childObject as ToothPart);
                            ImplantPlanningHelper.RemoveObjectFromViews(childObject, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                        }
                        anchorPinToBeDeleted.DeattachViewerObject(anchorPinModelToothPart);
                        ImplantPlanningHelper.RemoveObjectFromViews(anchorPinModelToothPart, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                        _jaw.RemovePart(anchorPinModelToothPart);
                    }

                    // The pin's own children are removed from the jaw only.
                    foreach (var childObject in anchorPinToBeDeleted.ChildObjectsRecursiveInAnyViewer)
                    {
                        _jaw.RemovePart(childObject as ToothPart);
                    }

                    ImplantPlanningHelper.RemoveObjectFromViews(anchorPinToBeDeleted, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                    _jaw.RemovePart(anchorPinToBeDeleted);

                    // Unlike the implant path, the text objects are refreshed even when
                    // preventViewArrangementUpdate is true.
                    ImplantPlanningHelper.UpdateAnchorPinTextObjects();
                }
                else
                {
                    if (Debugger.IsAttached)
                    {
                        throw new Exception("Tried to delete anchor pin but no anchor pin was specified.");
                    }
                }
            }
            else
            {
                if (Debugger.IsAttached)
                {
                    throw new Exception("Tried to delete anchor pin but its jaw or its stl root were null.");
                }
            }

        }

        public void DeleteAnchorPin(AnchorPin anchorPinToBeDeleted)
        {
            DeleteAnchorPin(anchorPinToBeDeleted, false);
        }

        /// <summary>
        /// A null or empty list does nothing. The combined box starts from the first implant's box
        /// and grows by each other implant's box. Each implant and its secondary copy in every open
        /// view is flagged, the list is passed on with REDUCED_OPACITY, and the scene zooms to the
        /// box scaled by 5.5.
        /// </summary>
        public void ColorImplantsToBeDeletedAndZoomIn(List<PlanningImplant> implants)
        {
            if (implants != null)
            {
                if (implants.Count >= 1)
                {
                    OBox3 boundingBoxAllImplants = implants[0].BoundingBoxO;
                    var colorImplsList = implants.Cast<ViewerObject>().ToList();

                    foreach (PlanningImplant implant in implants)
                    {
                        // The first implant is skipped because the box already starts from it.
                        if (!implant.Equals(implants[0]))
                        {
                            boundingBoxAllImplants.ExtendBy(implant.BoundingBoxO, false);
                        }
                        implant.IsToBeDeleted = true;

                        foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            var secondaryImplant = view.GetSecondary(implant) as PlanningImplant;
                            if (secondaryImplant != null)
                            {
                                secondaryImplant.IsToBeDeleted = true;
                            }
                        }
                    }

                    ImplantPlanningHelper.ReduceOpacityOfSceneViewerObjects(colorImplsList, REDUCED_OPACITY, true);

                    _scene.ZoomToBox(boundingBoxAllImplants.GetScaled(5.5));



                    foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {


                        // Every open view is focused on the center of the same scaled box that the
                        // scene zooms to.
                        var vec = boundingBoxAllImplants.GetScaled(5.5).Center;
                        view.SetFocusToPosition(vec);



                    }

                }
            }
        }

        /// <summary>
        /// Clears the IsToBeDeleted flags on the implants and their secondary copies; this method
        /// does not change the opacity.
        /// </summary>
        public void ResetImplantColors(List<PlanningImplant> implants)
        {
            if (implants != null)
            {
                if (implants.Count >= 1)
                {
                    foreach (PlanningImplant implant in implants)
                    {
                        implant.IsToBeDeleted = false;
                        foreach (var view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                        {
                            var secondaryImplant = view.GetSecondary(implant) as PlanningImplant;
                            if (secondaryImplant != null)
                            {
                                secondaryImplant.IsToBeDeleted = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a movable message box owned by the main window and returns the int that
        /// MultiMessageBoxMoveable.Show reports.
        /// </summary>
        public int ShowWarningMessageAndReturnResult(string title, string message, List<MultiMessageBoxItemData> options)
        {
            int result = MultiMessageBoxMoveable.Show(title, message, Application.Current.MainWindow, options, MessageBoxImage.Information);

            return result;
        }

        /// <summary>
        /// Both methods need a non-null scene. This one stores the scene's current ViewDefinition,
        /// and ResetViewerSetup assigns it back.
        /// </summary>
        public void SaveViewerSetup()
        {
            _savedViewDefinition = _scene.ViewDefinition;
        }
        public void ResetViewerSetup()
        {
            _scene.ViewDefinition = _savedViewDefinition;
        }



        #region Dispose

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Only managed references are released; there is no finalizer, so disposing is true on
            // every call that reaches this method.
            if (disposing)
            {
                // Free any other managed objects here.
                Cleanup();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }



        #endregion
    }
}
