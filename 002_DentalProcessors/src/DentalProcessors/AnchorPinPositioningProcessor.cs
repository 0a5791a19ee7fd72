/*
 * Runs the anchor-pin step. GetApplicableTeeth decides whether the step is offered and at what
 * priority. PrepareAction saves the safety distance, an undo record of every pin and the parent of
 * each collision-hull and safety-distance object. SetSafetyDistance applies a new distance and
 * restarts a 50 ms DispatcherTimer whose tick re-runs collision detection. FinalizeAction commits
 * the pins, and UndoAction restores them from those backups, so PrepareAction must run first. The
 * timer is created lazily and is stopped and cleared by FinalizeAction and Cleanup, which is why
 * every use reads it into a local and checks for null.
 */
using System;
using System.Collections.Generic;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalBaseDotNet;

using System.Windows.Threading;

namespace DentalProcessors
{
    public class AnchorPinPositioningProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Replaced with a new record on every PrepareAction call, which then adds each anchor pin
        /// to it.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;
        /// <summary>
        /// Captured in PrepareAction and written back by UndoAction; it stays at the default 0
        /// until PrepareAction has run.
        /// </summary>
        public double m_safetyDistanceBackupAtProcessorStart;
        /// <summary>
        /// Collision-detection debounce timer: null until PrepareAction creates it and null again
        /// after FinalizeAction or Cleanup.
        /// </summary>
        public DispatcherTimer m_volumeMeshesDelayTimer;

        /// <summary>
        /// Maps a child part to the parent it had when PrepareAction ran. UndoAction re-attaches
        /// each child to that parent and then clears and nulls the map.
        /// </summary>
        private Dictionary<ToothPart, ToothPart> FixationParentChildBackup;

        public AnchorPinPositioningProcessor()
            : base()
        {
            this.ControlTypeName = "DentalProcessorControls.AnchorPinPositioningProcessorControl";
            // Same module number that GetApplicableTeeth passes to DongleActivatorCheckSyncT.
            m_DongleModuleID = 11;
            this.m_volumeMeshesDelayTimer = null;
        }

        /// <summary>
        /// Both paths stop the timer through Cleanup, and the finally blocks dispose the base class
        /// even if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
               try
               {
                   this.DisposeImplementation();
               }
               finally
               {
                   base.Dispose(true);
               }
            }
            else
            {
               try
               {
                   this.Cleanup();
               }
               finally
               {
                   base.Dispose(false);
               }
            }
        }

        private void DisposeImplementation()
        {
            this.Cleanup();            
        }

        /// <summary>
        /// Stops the timer so that no tick runs collision detection after disposal. The field is
        /// read once so that the null check and Stop act on the same instance.
        /// </summary>
        private void Cleanup()
        {
            DispatcherTimer l_dispatcherTimer = this.m_volumeMeshesDelayTimer;
            if (l_dispatcherTimer != null)
            {
                l_dispatcherTimer.Stop();
                this.m_volumeMeshesDelayTimer = null;
            }
        }

        #region ================================ Configure ProcessorBase

        /// <summary>
        /// Returns an empty list whenever the step must not be offered: licence gate failed or
        /// pending, planning mode off, no teeth, no jaw, no planning data, invalid jaw plane or no
        /// ridge spline, or a tooth needing a nerve definition while this processor is not active.
        /// Otherwise it returns the base result with priority set to HighPriority, which later
        /// checks may lower to 0.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> l_TeethToProcess = base.GetApplicableTeeth(tryTeeth, ref priority);

            #region dongle control

            // Module1.nrf is a static three-state gate: 0 means not checked, 1 means a check
            // started and did not pass, 2 means passed. It is set to 1 before the check, so a
            // failed check leaves it at 1, and every later call returns an empty list without
            // checking again.
            if (Module1.nrf == 0)
            {
                    Module1.nrf = 1;
                    if (!Module1.DongleActivatorCheckSyncT(11, 0))
                    {
                        Module1.auog();
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    Module1.nrf = 2;
            }
            else if (Module1.nrf == 1)
            {
                return new List<Tooth>();
            }

            #endregion

            if (Config.ApplicationSettings.ImplantPlanningMode == false)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (l_TeethToProcess.Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // Priority is raised only after the teeth exist; the registration and scan-use checks
            // below may drop it back to 0.
            priority = HighPriority;

            Jaw l_Jaw = l_TeethToProcess[0].Jaw;
            if (l_Jaw == null)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (l_TeethToProcess.Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (l_Jaw.ImplantPlanningData == null)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            else
            {
                CPlane l_JawPlane = l_Jaw.ImplantPlanningData.JawPlane;
                if (!(l_JawPlane.IsValid && l_Jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable))
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }

            // Any tooth needing a nerve definition hides the step unless it is already the active
            // processor, so an open step stays available.
            foreach (Tooth l_CurrentTooth in l_TeethToProcess)
            {
                if (ImplantPlanningHelper.NerveDefinitionRequired(l_CurrentTooth))
                {
                    if (this.IsActiveProcessor == false)
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                }
            }

            // Priority drops to 0 when registration information exists, the chosen workflow is not
            // fine optimisation, and registration was not done on an external prosthesis mesh.
            // With no registration information, priority stays high.
            if (l_Jaw.ImplantPlanningData.RegistrationInformation != null &&
                l_Jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser
                    != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.Tomography_Fine_Optimization_Processing_Active &&
                 !l_Jaw.ImplantPlanningData.RegistrationInformation.DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase)
            {
                priority = 0;
            }

            // Once FinalizeAction has marked any head scan as used by this processor type, the
            // step is still offered but no longer prioritised.
            foreach (DicomScan l_CurrentScan in l_Jaw.DicomHeadScans)
                if (l_CurrentScan.GetProcessorUseCount(this.GetType()) > 0)
                    priority = 0;
            
            GC.KeepAlive(this);
            return l_TeethToProcess;
        }

        /// <summary>
        /// Marks every head scan and every loaded anchor pin as used by this processor type. It
        /// then bakes each pin's pending transform into its mesh and axes and queues mesh-modified
        /// events for the pin and its children. Finally it drops the timer so a pending tick cannot
        /// recolour collisions after the step ends. It does nothing when there is no jaw.
        /// </summary>
        public override void FinalizeAction() // virtual
        {
            Jaw l_Jaw = this.GetJaw();
            if (l_Jaw != null)
            { 
                foreach (DicomScan l_CurrentScan in l_Jaw.DicomHeadScans)
                {
                    l_CurrentScan.SetProcessorUsed(this.GetType());
                }

                foreach (ToothPart l_part in l_Jaw.AllPartsOfType(ToothPartType.LoadedAnchorPin))
                {
                    AnchorPin l_CurrentParentAnchorPin = (AnchorPin)l_part;
                    if (l_CurrentParentAnchorPin != null)
                    {
                        l_CurrentParentAnchorPin.SetProcessorsUsed(this.GetType());
   
                        // apply transforms to the mesh
                        l_CurrentParentAnchorPin.ApplyTransformationToMeshAndToothPartAxes();
                        
                        EnqueueToothPartMeshModifiedEvent(l_CurrentParentAnchorPin, new OnToothPartChangedEventArgs());

                        foreach (ViewerObject l_vO in l_CurrentParentAnchorPin.ChildObjects)
                        {
                            // Only PlanningImplant children get an event; the as cast yields null
                            // for any other child type.
                            ToothPart l_CurrentChildToothPart = l_vO as PlanningImplant;
                            if (l_CurrentChildToothPart != null)
                            {
                                this.EnqueueToothPartMeshModifiedEvent(l_CurrentChildToothPart, new OnToothPartChangedEventArgs());
                            }
                        }

                    }
                }

                // Same stop-and-clear as Cleanup, so the next PrepareAction creates a fresh timer.
                DispatcherTimer l_dispatcherTimer = this.m_volumeMeshesDelayTimer;
                if (l_dispatcherTimer != null)
                {
                    l_dispatcherTimer.Stop();
                    this.m_volumeMeshesDelayTimer = null;
                }
            }
        }

        /// <summary>
        /// Restores the saved safety distance, then for each pin removes it and its descendants
        /// from open views and rebuilds its collision hull and safety-distance object. It then
        /// re-focuses an implant, re-attaches backed-up children to their recorded parents, and
        /// runs collision detection last, after every restore step.
        /// </summary>
        public override void UndoAction() // virtual
        {
            base.UndoAction();

            this.GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins = m_safetyDistanceBackupAtProcessorStart;

            foreach (ToothPart l_part in this.GetJaw().AllPartsOfType(ToothPartType.LoadedAnchorPin))
            {
                AnchorPin l_currentParentAnchorPin = l_part as AnchorPin;
                foreach (ViewerObject l_CurrViewElement in l_currentParentAnchorPin.ChildObjectsRecursive)
                {
                    ImplantPlanningHelper.RemoveObjectFromViews(l_CurrViewElement, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                }
                ImplantPlanningHelper.RemoveObjectFromViews(l_currentParentAnchorPin, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                
                AnchorPinSafetyDistanceObject l_SafetyDistanceObject = l_currentParentAnchorPin.SafetyDistanceObject;
                ViewerObject l_CollisionHullObjectOriginalState = l_currentParentAnchorPin.CollisionHullObject_InternalForCollisionDetection; 
                // Rebuilds the hull and safety-distance object from the pin's current ones, after
                // base.UndoAction and the safety distance have been restored.
                ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(l_currentParentAnchorPin, l_CollisionHullObjectOriginalState, l_SafetyDistanceObject);
            }
            ImplantPlanningHelper.ResynchronizeToothPartsInOpenedSecondaryViews();

            // synchronize FocusedImplant with undone stuff 
            foreach (Tooth currTooth in this.ApplicableTeeth)
            {
                // Focus goes to the first applicable tooth whose loaded anchor pin still exists
                // and is not disposed. Views holding a secondary copy of that pin are refreshed,
                // and the loop stops after that first match.
                if (currTooth[ToothPartType.LoadedAnchorPin] != null && currTooth[ToothPartType.LoadedAnchorPin].IsDisposedViewerObject == false)
                {
                    ImplantPlanningHelper.FocusedImplant = ((AnchorPin)currTooth.GetPartByType(ToothPartType.LoadedAnchorPin)) as ImplantPlanningToothPart;

                    foreach (ImplantPlanningView currIPview in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        ToothPart l_secondaryObjectControlledByView = currIPview.GetSecondary(ImplantPlanningHelper.FocusedImplant) as ToothPart;
                        if (l_secondaryObjectControlledByView != null)
                        {
                            l_secondaryObjectControlledByView.Refresh(true, false, true, true);
                        }
                    }
                    break;
                }
            }



            // Fixation parts found as keys are re-attached to their recorded parent, and parts not
            // in the map keep their current parent. Clearing and nulling the map makes a second
            // undo skip this block.
            if (this.FixationParentChildBackup != null)
            {
                foreach (Tooth currTooth in this.ApplicableTeeth)
                {
                    foreach (ToothPart currFixationPartByBackup in currTooth.GetPartsOfTypes(ToothPartTypeCollection.FixationParts))
                    {
                        if (this.FixationParentChildBackup.ContainsKey(currFixationPartByBackup))
                        {
                            this.FixationParentChildBackup[currFixationPartByBackup].AttachViewerObject(currFixationPartByBackup);
                        }
                    }
                }

                this.FixationParentChildBackup.Clear();
                this.FixationParentChildBackup = null;
            }

            // A focused implant that is disposed or no longer belongs to a tooth is replaced by
            // any implant-planning part that can take focus.
            if (ImplantPlanningHelper.FocusedImplant != null)
            {
                // if old object disposed or not used anymore
                if (ImplantPlanningHelper.FocusedImplant.IsDisposedViewerObject || ImplantPlanningHelper.FocusedImplant.Tooth == null)
                {
                    ImplantPlanningHelper.FocusedImplant = ImplantPlanningHelper.GetArbitraryImplantPlanningPartToFocus();
                }
            }

            Scene l_Scene = this.GetScene();
            Jaw l_processorJaw = this.GetJaw();
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, l_processorJaw, l_Scene);
            
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Creates the timer once, with its tick bound to SafetyDistanceChangedDelayTimerElapsed,
        /// then takes the backups UndoAction needs. Each pin is recorded as the parent of its
        /// collision hull and safety-distance object. The hull is recorded as the parent of the
        /// preview hull and of the processor-bound safety-distance object, but only when all three
        /// exist.
        /// </summary>
        public override void PrepareAction() // virtual 
        {
            base.PrepareAction();

            if (this.m_volumeMeshesDelayTimer == null)
            {
                this.m_volumeMeshesDelayTimer = new DispatcherTimer();
                // TimeSpan(days, hours, minutes, seconds, milliseconds), so this is 50 ms.
                this.m_volumeMeshesDelayTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                this.m_volumeMeshesDelayTimer.Tick += new EventHandler(SafetyDistanceChangedDelayTimerElapsed);
            }

            m_safetyDistanceBackupAtProcessorStart = this.GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins;
            m_UndoRedoControlInformation = new UndoRedoControlInformation();
            FixationParentChildBackup = new Dictionary<ToothPart, ToothPart>();

            foreach (AnchorPin l_anchorPin in ImplantPlanningHelper.AnchorPins)
            {
                // work on current physical state of object ... otherwise UpdateCollisionHullAndSafetyDistanceObject does not work

                ToothPart l_CollisionHullObject = l_anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessor);
                ToothPart l_CollisionHullObjectWithManipulations = l_anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessorPreviewAndProcessedData);

                ToothPart l_SafetyDistanceObject = l_anchorPin.GetAssociatedPartOfType(ToothPartType.SafetyDistanceOfAnchorPins);
                ToothPart l_SafetyDistanceObjectWithManipulations = l_anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinSafetyDistanceObjectBoundToAnchorPinPositioningProcessor);
 
                if (l_CollisionHullObject != null && l_anchorPin != null)
                    FixationParentChildBackup.Add(l_CollisionHullObject, l_anchorPin); 
                if (l_SafetyDistanceObject != null && l_anchorPin != null)
                    FixationParentChildBackup.Add(l_SafetyDistanceObject, l_anchorPin); 

                if (l_CollisionHullObjectWithManipulations != null && l_SafetyDistanceObjectWithManipulations != null && l_CollisionHullObject != null)
                { 
                    FixationParentChildBackup.Add(l_CollisionHullObjectWithManipulations, l_CollisionHullObject);
                    FixationParentChildBackup.Add(l_SafetyDistanceObjectWithManipulations, l_CollisionHullObject); 
                }
                
                m_UndoRedoControlInformation.AddPart(l_anchorPin, true);
            }
            
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Covers every type the step can change: the pin, its mesh, both collision hulls and both
        /// safety-distance objects.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts() // virtual
        {
            return new ToothPartTypeCollection(ToothPartType.LoadedAnchorPin, ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessor, ToothPartType.AnchorPinMesh, ToothPartType.SafetyDistanceOfAnchorPins, ToothPartType.AnchorPinSafetyDistanceObjectBoundToAnchorPinPositioningProcessor, ToothPartType.AnchorPinMeshForCollisionDetection_InOneProcessorPreviewAndProcessedData);
        }

        #endregion



        /// <summary>
        /// Stops the timer, applies the distance to every safety-distance object, then restarts the
        /// timer, so each call resets the 50 ms wait. Calls at 0, 20 and 40 ms give a single
        /// collision run at 90 ms. Before PrepareAction has created the timer, the distance is
        /// applied but no run is scheduled.
        /// </summary>
        public void SetSafetyDistance(double newSafetyDistance)
        {
            DispatcherTimer l_dispatcherTimerObj;
            l_dispatcherTimerObj = this.m_volumeMeshesDelayTimer;
            if (l_dispatcherTimerObj != null)
            {
                l_dispatcherTimerObj.Stop();
            }
            
            Jaw l_Jaw;
            DicomScan l_DicomScan;
            ToothPartTypeCollection l_MovedPartTypes; 
            
            l_DicomScan = this.DicomObject;
            l_Jaw = this.GetJaw();
            l_MovedPartTypes = new ToothPartTypeCollection(ToothPartType.LoadedAnchorPin);
            ImplantPlanningUtilities.SetSafetyDistanceForAllSafetyDistanceObjects(newSafetyDistance, l_Jaw, l_DicomScan, l_MovedPartTypes);

            l_dispatcherTimerObj = m_volumeMeshesDelayTimer;
            if (l_dispatcherTimerObj != null)
            {
                l_dispatcherTimerObj.Start();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Timer tick that recolours parts by collision. DispatcherTimer repeats until stopped, so
        /// this runs every 50 ms until SetSafetyDistance, FinalizeAction or Cleanup stops it.
        /// </summary>
        public void SafetyDistanceChangedDelayTimerElapsed(object sender, System.EventArgs e)
        {
            Scene l_Scene = this.GetScene();
            Jaw l_processorJaw = this.GetJaw();
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, l_processorJaw, l_Scene);
            GC.KeepAlive(this);
        }

        #region ================================ Configure ProcessorBase Default View Settings

        /// <summary>
        /// The step always takes DICOM data as input.
        /// </summary>
        public override bool? DicomDataIsInputPart
        {
            get 
            {
                return true;
            }
        }

        /// <summary>
        /// Fixed default presets for this step, returned without depending on processor state.
        /// </summary>
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get 
            {
                ImplantPlanningVisualizationPreset l_preset = ImplantPlanningVisualizationPreset.AnchorPinProcessorDefault;
                GC.KeepAlive(this);
                return l_preset;
            }
        }
        protected override ToothPartTypeCollection DefaultToothPartVisibilities 
        {
            get 
            {
                ToothPartTypeCollection l_types = ToothPartTypeCollection.VisibleInAnchorPinPositioningProcessor;
                GC.KeepAlive(this);
                return l_types;
            }
        }
        #endregion
    } // class
} // namespace
