/*
 * Runs an implant-planning step that lets the user move tooth-model parts by dragging their copies
 * in secondary planning views, and carries each move back to the matching primary-view objects.
 * PrepareAction sets visibilities, view presets and the DICOM display, and hooks mouse-enter on
 * the main scene. TurnOnPlacementInSecondaryViews hooks per-scene mouse-down, freeform-movement
 * and mouse-enter handlers on every open secondary view, and keeps newly opened or closed views in
 * step through the helper's open and close events. A left mouse-down on a secondary part raises a
 * placement event with arguments built from its primary counterpart, and each freeform movement
 * moves that primary object, or all freeform-enabled model parts at once when MoveRotateScaleAll
 * is set. FinalizeAction and UndoAction both end in Reset, which removes every handler again.
 */
using DentalData;
using DentalBaseDotNet;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DentalConfig;
using DentalGUIHelper;
using DentalServices;
using static DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning;
using static DentalData.Config;
using static DentalData.Config.ApplicationSettings;
using Microsoft.Win32;
using static DentalData.ImplantPlanning;
using static DentalHelperLib.ImplantPlanningVisualizationPresetSet;

namespace DentalProcessors
{
    public partial class CorrectPlacementForBackwardPlanningProcessor : CorrectPlacementProcessorNew
    {
        #region Events
        /// <summary>
        /// Signature of the event raised after a primary-view object has been moved through a
        /// secondary view; relativeMatrix is the step just applied, converted for panoramic views.
        /// </summary>
        public delegate void OnSecondaryViewOnFreeformMovementObjectForPlacementEventHandler(ViewerObject vo, Matrix4 relativeMatrix);

        /// <summary>
        /// Signature of the mouse-down placement event; SecondaryView_OnMouseDownObject passes
        /// arguments built from the primary object, not the secondary one.
        /// </summary>
        public delegate void OnSecondaryViewMouseDownObjectForPlacementEventHandler(ViewerMouseEventArgs argsMayBeNullInPrimaryView);

        /// <summary>
        /// Raised by OnFreeformMovement_SecondaryView when a single object is moved, and by the
        /// public relay OnSecondaryViewOnFreeformMovementObjectForPlacement.
        /// </summary>
        public event OnSecondaryViewOnFreeformMovementObjectForPlacementEventHandler OnSecondaryViewOnFreeformMovementObjectForPlacementEvent;

        /// <summary>
        /// Raised by SecondaryView_OnMouseDownObject once a valid model part is grabbed, and by the
        /// public relay OnSecondaryViewMouseDownObjectForPlacement.
        /// </summary>
        public event OnSecondaryViewMouseDownObjectForPlacementEventHandler OnSecondaryViewMouseDownObjectForPlacementEvent;
        #endregion

        /// <summary>
        /// Sets up the scene for this step after the base preparation: part visibility, the stored
        /// or preset view arrangement, the main window's preset buttons, and the DICOM display of
        /// the first head scan.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            ToothPartTypeCollection allowedParts;

            // The visibility flags and allowed part types are the sets defined for this processor
            // and are applied together to the current jaw.
            ViewerObjectVisibilities visibilities = ViewerObjectVisibilities.CorrectPlacementForBackwardPlanningProcessorVisibilities;

            allowedParts = ToothPartTypeCollection.VisibleInCorrectPlacementForBackwardPlanningProcessor;

            ImplantPlanningProcessorBase.ApplyViewerObjectVisibilityForProcessor(GetJaw(), allowedParts, visibilities);

            ImplantPlanningVisualizationPreset setup = ImplantPlanningVisualizationPreset.CorrectPlacementForBackwardPlanningProcessorPreset;

            // Restores the view arrangement saved under this processor's name, with the processor
            // preset as the setup passed along.
            ImplantPlanningProcessorBase.SetImplantPlanningViewUserArrangementsFromFile(ProcessorName, setup);

            // Preset buttons change only when the main window implements IDentalCADWindow;
            // FinalizeAction puts back the default button set the same way.
            if (System.Windows.Application.Current.MainWindow is IDentalCADWindow)
            {
                (System.Windows.Application.Current.MainWindow as IDentalCADWindow).ChangeImplantPlanningPresetButtonsContentAndBehaviour(ImplantPlanningVisualizationPresetSet.MainWindowsPresetButtonsSetForCorrectPlacementForBackwardPlanningProcessor4);
            }

            // Only the first head scan is configured, and only when the jaw exists, has at least
            // one scan and that entry is not null.
            if (GetJaw() != null)
            {
                if (GetJaw().DicomHeadScans.Count > 0)
                {
                    if (GetJaw().DicomHeadScans[0] != null)
                    {
                        DicomScan ds = GetJaw().DicomHeadScans[0];
                        // When the scan has a bone reference density, it becomes the iso inner
                        // threshold; without one the threshold is left unchanged.
                        if (ds.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Bone).HasValue)
                        {
                            ds.IsoInnerThreshold = ds.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.Bone).Value;
                        }
                        // Limits the scan to this processor's allowed visualization modes with
                        // shading as the target mode; the prior mode goes through by ref in the
                        // field _priorDicomVisualizationMode.
                        ImplantPlanningProcessorBase.RestrictDicomVisualizationMode(ds, DicomVisualizationRestrictions.CorrectPlacementForBackwardPlanningProcessorRestrictions, DentalBaseDotNet.VoxelationObject.VisualizationMode.vmShade, ref this._priorDicomVisualizationMode);
                        // The scan is shown only when the helper reports that the applicable teeth
                        // do not already have the parts required for backward planning apart from
                        // the DICOM object.
                        ds.Visible = !ImplantPlanningHelper.HasRequiredToothPartsForBackwardPlanningExceptDicomObject(ApplicableTeeth);
                    }
                }
            }

            if (GetScene() != null)
            {
                // Removing before adding keeps a single subscription when PrepareAction runs more
                // than once, because removing a handler that is not subscribed does nothing.
                GetScene().MouseEnter -= OnSceneMouseEntered;
                GetScene().MouseEnter += OnSceneMouseEntered;
            }

            // GC.KeepAlive keeps this processor reachable up to this point; it has no other
            // effect, and the same call recurs throughout the class.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Ends the step: saves the current main-window arrangement when allowed, restores the
        /// default preset buttons and then removes all handlers through Reset.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            // The arrangement is stored only when the setting to save user arrangements is on and
            // secondary views may be opened.
            if (ApplicationSettingsProviderImplantPlanning.Instance.SaveImplantPlanningViewUserArrangement && !ImplantPlanningHelper.DisallowOpeningOfSecondaryViews)
            {
                 //Save the main window's arrangements
                 ImplantPlanningVisualizationPreset mainWindowPreset = ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset;

                 //Save the visualization settings for next time we open an ip, as the preset for this processor
                 ImplantPlanningHelper.ImplantPlanningViewUserArrangements.AddArrangementForProcessor(this.ProcessorName, mainWindowPreset);
            }

            if (System.Windows.Application.Current.MainWindow is IDentalCADWindow)
            {
                (System.Windows.Application.Current.MainWindow as IDentalCADWindow).ChangeImplantPlanningPresetButtonsContentAndBehaviour(ImplantPlanningVisualizationPresetSet.DefaultMainWindowPresetButtonsSet4);
            }

            // Reset comes after the base finalization and the button change, so handlers stay
            // attached until the step is fully finished.
            Reset();
        }

        /// <summary>
        /// Only the axis update runs here; the base per-tooth preparation is not called.
        /// </summary>
        public override void PrepareActionForTooth(Tooth t)
        {
            //Axis for pulling must be identical to the one for tooth insertion!!
            UpdateAxisForTooth(t);
        }

        /// <summary>
        /// Narrows the base result. Teeth are returned only when the first tooth has a jaw and that
        /// jaw has imported planning data with precise registration, or when any DICOM object is
        /// loaded, and the dongle check passes.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (applicableTeeth.Count != 0)
            {
                //Check if implant planning information with precise registration exists. In this case, we can use normal case - otherwise, only do this processor based on dicom if dicom exists. 
                if (applicableTeeth[0].Jaw != null)
                {
                    // Only the first applicable tooth's jaw is inspected; the rest of the list is
                    // assumed to share it.
                    if (applicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration == true  || DentalHelperLib.ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
                    {
                        // Dongle state trace: on 0 the state becomes 1 and the synchronous check
                        // runs with the same module id 11 set in the constructor. Success moves it
                        // to 2 and the teeth are returned. Failure calls OnCheckFailed, returns an
                        // empty list and leaves the state at 1, so every later call also returns
                        // empty. On 2 the check is skipped.
                        if (DongleLicense.CheckState == 0)
                        {
                            DongleLicense.CheckState = 1;
                            if (!DongleLicense.DongleActivatorCheckSyncT(11, 0))
                            {
                                DongleLicense.OnCheckFailed();
                                GC.KeepAlive(this);
                                return new List<Tooth>();
                            }
                            else
                            {
                                DongleLicense.CheckState = 2;
                            }
                        }
                        else if (DongleLicense.CheckState == 1)
                        {
                            // State 1 means a check has started or failed, so no teeth are
                            // offered.
                            return new List<Tooth>();
                        }

                        return applicableTeeth;
                    }
                }
            }
            GC.KeepAlive(this);
            // Reached when the base found no teeth, the jaw is null or neither planning data nor
            // DICOM is available; an empty list marks the processor as not applicable.
            return new List<Tooth>();
        }

        /// <summary>
        /// Outside implant planning mode every part type is forbidden. Otherwise the base forbidden
        /// set is used with ldi and Dicom removed, so those two part types stay allowed for this
        /// step.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (!ApplicationSettings.ImplantPlanningMode)
            {
                GC.KeepAlive(this);
                return ToothPartTypeCollection.All;
            }

            
            ToothPartTypeCollection returnv = base.GetForbiddenParts().Minus(ToothPartType.ldi).Minus(ToothPartType.Dicom);
            GC.KeepAlive(this);
            return returnv;
        }

        /// <summary>
        /// Only the tooth-model part types are reported as changed by this step, matching the parts
        /// that freeform movement moves.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection returnv = ToothPartTypeCollection.ToothModelToothPartTypes;
            GC.KeepAlive(this);
            return returnv;
        }

        /// <summary>
        /// Undo also calls Reset, so secondary-view handlers and visibility changes do not outlive
        /// an undone step.
        /// </summary>
        public override void UndoAction()
        {
            base.UndoAction();

            Reset();
        }

        /// <summary>
        /// Sets the DICOM mode default that PrepareAction hands on by ref, and the dongle module
        /// id, to 11.
        /// </summary>
        public CorrectPlacementForBackwardPlanningProcessor()
        {
            this._priorDicomVisualizationMode = DentalBaseDotNet.VoxelationObject.VisualizationMode.vmSurface;
            bool initializeComponentSucceeded = false;
            try
            {
                this.m_DongleModuleID = 11;
                initializeComponentSucceeded = true;
            }
            finally
            {
                // If the body does not reach the success flag, the base object is disposed at
                // once.
                if (initializeComponentSucceeded == false)
                {
                    base.Dispose(true);
                }
            }
        }

        #region Properties
        /// <summary>
        /// The step is offered in implant planning but not in standalone surgical guide mode.
        /// </summary>
        public override bool IsAvailableInImplantPlanning { get { return true; } }

        public override bool IsAvailableInSurgicalGuideStandaloneMode { get { return false; } }
        #endregion

        #region Methods

        #region Event Handlers for On On-Click Buttons by Processor for tooth (for mouse implant placement)

        /// <summary>
        /// Enables dragging in secondary views. TurnOffPlacementInSecondaryViews runs first, so
        /// calling this twice leaves one set of subscriptions.
        /// </summary>
        public void TurnOnPlacementInSecondaryViews()
        {
            TurnOffPlacementInSecondaryViews();
            ImplantPlanningHelper.OpenImplantPlanningViewEvent += new ImplantPlanningHelper.OnOpenImplantPlanningViewEventHandler(OnOpenImplantPlanningView);
            ImplantPlanningHelper.CloseImplantPlanningViewEvent += new ImplantPlanningHelper.OnCloseImplantPlanningViewEventHandler(OnCloseImplantPlanningView);

            AddRemoveProcessorEventsForAllOpenSecondaryScenes(true); //Turn on General settings for this processor for all open scenes - viewerFreefrorming settings, and mouse event handler for secondary views
            EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(true);

            // The primary scene's mouse-up handler is the Ctrl+right-click toggle that enables or
            // disables freeforming per secondary copy.
            ImplantPlanningHelper.ScenePrimary.OnMouseUpObject += PrimaryViewer_OnMouseUpObject;

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Undoes TurnOnPlacementInSecondaryViews step by step; safe to call when nothing is
        /// subscribed, because removing an absent handler does nothing.
        /// </summary>
        public void TurnOffPlacementInSecondaryViews()
        {
            ImplantPlanningHelper.OpenImplantPlanningViewEvent -= new ImplantPlanningHelper.OnOpenImplantPlanningViewEventHandler(OnOpenImplantPlanningView);
            ImplantPlanningHelper.CloseImplantPlanningViewEvent -= new ImplantPlanningHelper.OnCloseImplantPlanningViewEventHandler(OnCloseImplantPlanningView);
            AddRemoveProcessorEventsForAllOpenSecondaryScenes(false); //Turn off General settings for this processor for all open scenes - viewerFreefrorming settings, and mouse event handler for secondary views
            EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(false);
            // A new delegate on the same method and target matches the one added, so this removes
            // the subscription.
            ImplantPlanningHelper.ScenePrimary.OnMouseUpObject -= new OnMouseUpObjectEvent(PrimaryViewer_OnMouseUpObject);


            GC.KeepAlive(this);
        }
        #endregion

        #region Event handler for tooth placement in secondary views
        /// <summary>
        /// Public relay that raises the movement event only when it has subscribers.
        /// </summary>
        public void OnSecondaryViewOnFreeformMovementObjectForPlacement(ViewerObject vo, Matrix4 relativeMatrix)
        {
            OnSecondaryViewOnFreeformMovementObjectForPlacementEvent?.Invoke(vo, relativeMatrix);
        }

        /// <summary>
        /// Public relay for the mouse-down placement event; it passes the arguments on unchanged,
        /// null included.
        /// </summary>
        public void OnSecondaryViewMouseDownObjectForPlacement(ViewerMouseEventArgs argsMayBeNullInPrimaryView)
        {
            OnSecondaryViewMouseDownObjectForPlacementEvent?.Invoke(argsMayBeNullInPrimaryView);
        }

        /// <summary>
        /// Gives OnTheFlyFreeformingHelper the scene the mouse has entered, but only when it is
        /// this processor's scene or the secondary scene of an opened planning view; other senders
        /// and a null helper are ignored.
        /// </summary>
        public void OnSceneMouseEntered(object obj, EventArgs args)
        {
            if (obj is Scene && OnTheFlyFreeformingHelper != null)
            {
                if (object.ReferenceEquals(this.GetScene(), obj as Scene))
                {
                    OnTheFlyFreeformingHelper.SetScene(obj as Scene);
                }
                else
                {
                    // Scenes are matched by reference; the first opened view whose secondary scene
                    // is the sender wins.
                    foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        if (object.ReferenceEquals(obj as Scene, ipv.SceneSecondary))
                        {
                            OnTheFlyFreeformingHelper.SetScene(obj as Scene);
                            break;
                        }
                    }
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Applies the freeforming property switch to every opened planning view; with no views
        /// open it does nothing.
        /// </summary>
        private void EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(bool enableTrueDisableFalse)
        {
            foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                EnableDisableToothModelPropertiesForFreeformingInSecondaryView(ipv, enableTrueDisableFalse);
            }
        }

        /// <summary>
        /// A part counts only if it is one of the tooth-model part types and its tooth number
        /// matches one of ApplicableTeeth, e.g. a model part of a tooth absent from ApplicableTeeth
        /// returns false. The object is cast directly to ToothPart.
        /// </summary>
        private bool IsValidModelTooth(ViewerObject vo)
        {
            if (vo == null)
            {
                return false;
            }

            ToothPartTypeCollection returnTypes = ToothPartTypeCollection.ToothModelToothPartTypes;

            if (!returnTypes.Contains(((ToothPart)vo).PartType))
            {
                GC.KeepAlive(this);
                return false;
            }
            else
            {
                foreach (Tooth t in this.ApplicableTeeth)
                {
                    if (t.ToothNumber == ((ToothPart)vo).Tooth.ToothNumber)
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                
              return false;
            }
        }

        /// <summary>
        /// Restores the visualization mode and scene visibilities, then removes every handler this
        /// class adds. Some removals repeat inside TurnOffPlacementInSecondaryViews, which is
        /// harmless.
        /// </summary>
        private void Reset()
        {
            ResetAndRestoreVisualizationModeAndSceneObjectVisibilities();
            AddRemoveProcessorEventsForAllOpenSecondaryScenes(false);
            EnableDisableToothModelPropertiesForFreeformingInSecondaryViewInAllOpenSecondaryViews(false);
            TurnOffPlacementInSecondaryViews();
            if (GetScene() != null)
            {
                GetScene().MouseEnter -= OnSceneMouseEntered;
            }
            GC.KeepAlive(this);
        }

        #endregion

 #region General Events
        /// <summary>
        /// Hooks a planning view opened while placement is on: its secondary scene gets the three
        /// handlers and its model parts are enabled for freeforming.
        /// </summary>
        private void OnOpenImplantPlanningView(object sender, ImplantPlanningEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                if (eventArgs.ipv != null)
                {
                    AddRemoveProcessorEventsForSecondaryScene(true, eventArgs.ipv.SceneSecondary); //Turn on this processor for this secondary scene as it was newly opened
                    EnableDisableToothModelPropertiesForFreeformingInSecondaryView(eventArgs.ipv, true);
                }
            }
        }

        /// <summary>
        /// Reverses the open handler for a view being closed, turning freeforming properties off
        /// before the scene handlers are removed.
        /// </summary>
        private void OnCloseImplantPlanningView(object sender, ImplantPlanningEventArgs eventArgs)
        {
            if (eventArgs.ipv != null)
            {
                EnableDisableToothModelPropertiesForFreeformingInSecondaryView(eventArgs.ipv, false);

                AddRemoveProcessorEventsForSecondaryScene(false, eventArgs.ipv.SceneSecondary); //Turn off this processor for this secondary scene as it was closed.     
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Adds or removes the per-scene handlers on the secondary scene of every opened planning
        /// view.
        /// </summary>
        private void AddRemoveProcessorEventsForAllOpenSecondaryScenes(bool addEvent)
        {
            foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
            {
                AddRemoveProcessorEventsForSecondaryScene(addEvent, ipv.SceneSecondary);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The three handlers are always removed first and re-added only when addEvents is true, so
        /// each is attached at most once per scene however often this runs; a null scene is
        /// skipped.
        /// </summary>
        private void AddRemoveProcessorEventsForSecondaryScene(bool addEvents, Scene scene)
        {
            if (scene != null)
            {
                scene.OnMouseDownObject -= SecondaryView_OnMouseDownObject; //Mouse Down Object Event Handler
                scene.OnViewerFreeformMovement -= OnFreeformMovement_SecondaryView; //Freeform Movement
                scene.MouseEnter -= OnSceneMouseEntered;
                if (addEvents)
                {
                    scene.OnMouseDownObject += SecondaryView_OnMouseDownObject; //Mouse Down Object Event Handler
                    scene.OnViewerFreeformMovement += OnFreeformMovement_SecondaryView;
                    scene.MouseEnter += OnSceneMouseEntered;
                }
                GC.KeepAlive(this);
            }
        }
        #endregion

        #region Handle events

        /// <summary>
        /// Starts a placement drag from a secondary view. It acts only on an exclusive left button
        /// press over an object that belongs to an opened planning view.
        /// </summary>
        private void SecondaryView_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull != null)
            {
                if (argsMayBeNull.ViewerObject != null)
                {
                    if (MouseHelper.IsMouseButtonPressedExclusively(MouseButtons.Left))
                    {
                        ImplantPlanningView ipv = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(argsMayBeNull.ViewerObject);

                        if (ipv == null)
                        {
                            GC.KeepAlive(this);
                            return;
                        }

                        // The set given to the picker is every part type minus the tooth-model
                        // types; the part it returns is still checked by IsValidModelTooth below.
                        ToothPartTypeCollection returnv = ToothPartTypeCollection.All; //Only allow selection of models - no gums! Due to updating of larger DICOM VOLUMES, and FORWARD PLANNING MODES
                        returnv = returnv.Minus(ToothPartTypeCollection.ToothModelToothPartTypes);
                        ToothPart tp;
                        // In lateral and panoramic views the pick ray starts at the clicked global
                        // point and runs along the view's right direction. Other view types use
                        // the scene's mouse ray.
                        if (ipv.ImplantPlanningViewType == ImplantPlanningViewType.Lateral || ipv.ImplantPlanningViewType == ImplantPlanningViewType.Panoramic)
                        {
                            Vec3 right = ipv.SecondaryDirectionRight;

                            Vec3 pickLocation = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                            Ray pickRay = new Ray(pickLocation, right);
                            tp = ipv.GetFirstVisibleAndIntersectedToothPartUnderMouseRay(returnv, pickRay);
                        }
                        else
                        {
                            Ray pickRay = ipv.SceneSecondary.MouseRay;
                            tp = ipv.GetFirstVisibleAndIntersectedToothPartUnderMouseRay(returnv, pickRay);
                        }

                        if (ipv != null && tp != null)
                        {
                            if (IsValidModelTooth(tp))
                            {
                                // Dragging is enabled only when the primary counterpart already
                                // allows freeforming; the secondary copy is then marked to allow
                                // it too.
                                if (ipv.GetPrimary(tp).FreeformingAllowed == true)
                                {
                                    tp.FreeformingAllowed = true;
                                    Vec3 pickLocation = argsMayBeNull.ObjectPartInfo.LocationGlobal;
                                    // Subscribers get arguments built from the primary object, so
                                    // they work in primary-view terms.
                                    ViewerMouseEventArgs newArgsPrimaryView = new ViewerMouseEventArgs(new ObjectPartInfo(ipv.GetPrimary(tp)));
                                    OnSecondaryViewMouseDownObjectForPlacementEvent?.Invoke(newArgsPrimaryView);
                                    // The secondary scene takes the primary scene's freeform
                                    // settings, read into a local with MoveRotateScaleAll turned
                                    // off, and assigned back through the property, so this drag
                                    // moves one object.
                                    ipv.SceneSecondary.FreeformSettings = ipv.ScenePrimary.FreeformSettings;
                                    FreeformSettings f = ipv.SceneSecondary.FreeformSettings;
                                    f.MoveRotateScaleAll = false;
                                    ipv.SceneSecondary.FreeformSettings = f;
                                    // Only the left button drives freeform movement in the
                                    // secondary scene.
                                    ipv.SceneSecondary.FreeformButtons = ViewerMouseButtons.Left;
                                }
                            }
                        }
                    }
                }

                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Ctrl plus a right-button release on a valid model part in the primary view toggles
        /// freeforming on that part's copy in every opened view, but only while the primary
        /// freeform settings have MoveRotateScaleAll set.
        /// </summary>
        private void PrimaryViewer_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (argsMayBeNull != null)
            {
                if ((Control.ModifierKeys & Keys.Control) != 0 && argsMayBeNull.MouseEventArgs.Button == MouseButtons.Right)
                {
                    FreeformSettings f = ImplantPlanningHelper.ScenePrimary.FreeformSettings;
                    // Without MoveRotateScaleAll the click does nothing; the toggled flags matter
                    // for the group move in OnFreeformMovement_SecondaryView.
                    if (f.MoveRotateScaleAll)
                    {
                        ToothPart tp = argsMayBeNull.ObjectPartInfo.obj as ToothPart;
                        if (tp != null)
                        {
                            if (IsValidModelTooth(tp))
                            {
                                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                                {
                                    ToothPart t = ipv.GetSecondary(tp);
                                    if (t != null)
                                    {
                                        // Each secondary copy toggles its own FreeformingAllowed.
                                        // A disallowed copy gets the
                                        // special outline colour and thickness 1; an allowed copy
                                        // gets the freeform material colour and thickness 2.
                                        if (t.FreeformingAllowed == true)
                                        {
                                            System.Drawing.Color c = DentalData.Config.ColorParams.GetColor("ImplantPlanningSpecialOutliningColorSecondaryViews");
                                            t.ColorDiffuse = c;
                                            t.LineThickness = 1;
                                            t.FreeformingAllowed = false;
                                        }
                                        else
                                        {
                                            RenderMaterial r = DentalData.Config.ColorParams.GetFreeformRenderMaterial(t.PartType);
                                            t.ColorDiffuse = r.ColorDiffuse;
                                            t.LineThickness = 2;
                                            t.FreeformingAllowed = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Carries a secondary-view drag step to the primary view. Null objects and NaN, infinite
        /// or zero matrices are ignored, as are objects without an opened view or a primary
        /// counterpart.
        /// </summary>
        private void OnFreeformMovement_SecondaryView(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (vobj != null && !relativeMatrix.isNaN_Or_Infinity && !relativeMatrix.isZero)
            {
                ImplantPlanningView ipv = ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(vobj);

                if (ipv != null)
                {
                    ViewerObject viewerObjectToMove = ipv.GetPrimary(vobj);

                    if (viewerObjectToMove == null)
                    {
                        GC.KeepAlive(this);
                        return;
                    }

                    // A panoramic view lives in a mapped space, so the step is first converted
                    // through the view's DICOM object into a primary-space transform.
                    if (ipv.IsPanoramic)
                    {
                        relativeMatrix = PanoramaMapMesh.GetPanoramaTransformationMatrix(ipv.DicomObject, viewerObjectToMove, relativeMatrix);
                    }

                    // Group mode: if the grabbed primary object allows freeforming, the same step
                    // is applied to every tooth-model part of the jaw whose FreeformingAllowed is
                    // true; no event is raised in this branch.
                    if (ipv.ScenePrimary.FreeformSettings.MoveRotateScaleAll)
                    {
                        if (viewerObjectToMove.FreeformingAllowed == true)
                        {
                            foreach (ToothPart t in GetJaw().AllPartsOfTypes(ToothPartTypeCollection.ToothModelToothPartTypes))
                            {
                                if (t != null && t.FreeformingAllowed == true)
                                {
                                    // The step is composed on the right of each part's current
                                    // matrix, the same order used for the single-object move.
                                    t.MatrixToWorld = t.MatrixToWorld * relativeMatrix;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Single-object mode: the primary counterpart is moved first, so
                        // subscribers see its new matrix.
                        viewerObjectToMove.MatrixToWorld = viewerObjectToMove.MatrixToWorld * relativeMatrix;

                        OnSecondaryViewOnFreeformMovementObjectForPlacementEvent?.Invoke(viewerObjectToMove, relativeMatrix);

                        // After the subscribers run, the primary object takes the secondary
                        // object's matrix, except in a panoramic view, whose space is mapped.
                        if (!ipv.IsPanoramic)
                        {
                            viewerObjectToMove.MatrixToWorld = vobj.MatrixToWorld;
                        }
                    }

                    GC.KeepAlive(this);
                }
                else
                {
                    GC.KeepAlive(this);
                    return;
                }
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        #endregion 




        /// <summary>
        /// Holds the DICOM visualization mode handed by ref to RestrictDicomVisualizationMode in
        /// PrepareAction; the constructor starts it at surface mode.
        /// </summary>
        private DentalBaseDotNet.VoxelationObject.VisualizationMode _priorDicomVisualizationMode;

        #endregion
    }
}
