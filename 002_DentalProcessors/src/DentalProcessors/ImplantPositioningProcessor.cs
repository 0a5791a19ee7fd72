/*
 * Runs the implant positioning step of implant planning. It decides which teeth the step is
 * offered for and with what priority. On start it backs up teeth, implant configurations, surgical
 * guide settings and safety distances, and it lets the user create, replace, align and delete
 * planning implants, their superstructure parts and anchor pins. PrepareAction must run before any
 * editing: it fills the per-tooth and per-pin UndoRedoControlInformation dictionaries, the config
 * backups and the fixation parent map, and it subscribes the mesh-change handlers. An undo/redo
 * success sets m_UndoRedoWasDone, and the next matching OnMeshChanged handler uses that flag once
 * to resync views, panorama maps and collision colouring. UndoAction rebuilds the start state from
 * the backups, and ShutDownImplantProcessor unsubscribes handlers and drops the caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Linq;
using System.Windows.Threading;

using DentalHelperLib;

using DentalBaseDotNet;
using DentalData;
using static DentalData.ImplantLibraryUtility;
using DentalData.SurgicalGuide;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
     public partial class ImplantPositioningProcessor : ImplantPlanningProcessorBase
    {
        #region Static properties

        /// <summary>
        /// Holds the slice thickness which is used for the visualization in all implant planning views
        /// while this processor is active.
        /// </summary>
        public static double ImplantPositioningProcessorSliceThickness = 25.0d;

        /// <summary>
        /// Gets a value indicating whether objects without signed distance fields shall be checked
        /// against eachother for collision in some cases. This is recommended and is the standard setting.
        /// </summary>
        public static bool CheckForCollisionsBetweenObjectsWithoutSignedDistanceFields = true;

        /// <summary>
        /// Gets whether the arrow which shows the drilling direction should be visible by default
        /// while the implant positioning processor is active.
        /// </summary>
        public static bool ShowImplantDirectionByDefault = true;

        /// <summary>
        /// Gets whether the drilling channel should be visible by default while the implant positioning 
        /// processor is active.
        /// </summary>
        public static bool ShowDrillingChannelsByDefault = false;

        #region caches whether implants are colliding with a signed distance field, etc ...

        /// <summary>
        /// Last state of collision flag in <see cref="CollisionDetectionService"/>.
        /// </summary>
        private static bool _lastSinusCollisionsAccepted = false;
        private static bool _lastNerveCollisionsAccepted = false;
        private static bool _lastInvasivePartFromDifferentJawsCollisionsAccepted = false;

        private static Dictionary<ImplantPlanningToothPart, Tuple<bool, bool>> _acceptedCollisionsBackup = null;

        #endregion

        #endregion

        #region Static methods

        /// <summary>
        /// Determines the bigger safety distance required for the collision detection for both ToothParts
        /// </summary>
        /// <param name="tp1"></param>
        /// <param name="tp2"></param>
        /// <param name="jaw"></param>
        /// <returns></returns>
        private static double GetAllowedSafetyDistance(ToothPart tp1, ToothPart tp2, Jaw jaw)
        {
            // Any missing part, jaw or planning data gives a margin of 0 instead of an exception,
            // so callers may pass parts from a jaw that has no implant planning data yet.
            if (tp1 == null || tp2 == null || jaw == null || jaw.ImplantPlanningData == null)
                return 0d;

            // GetType().Equals is an exact type test, so a subclass of ImplantPlanningNerveObject
            // does not take this branch and falls through to the part type checks below.
            if (tp1.GetType().Equals(typeof(ImplantPlanningNerveObject)) &&
                tp2.GetType().Equals(typeof(ImplantPlanningNerveObject)))
            {
                // The exception is thrown only under an attached debugger; a normal run goes on
                // and uses a fixed margin of 1 for a nerve/nerve pair.
                if (Debugger.IsAttached)
                    throw new Exception("Usually only invasive parts should be checked for collisions. Nerves should not be invasive parts.");

                // The fixed value 1 does not depend on the jaw's configured distances.
                return 1d;
            }
            else if (tp1.PartType == ToothPartType.AnchorPin && tp2.PartType == ToothPartType.AnchorPin)
            {
                // Each pin keeps its own margin, so two pins must be apart by twice the anchor pin
                // distance; for example, a pin distance of 1.5 gives 3.0.
                return 2 * jaw.ImplantPlanningData.SafetyDistanceAnchorPins;
            }
            else if ((tp1.PartType == ToothPartType.AnchorPin && tp2.PartType == ToothPartType.ImplantForImplantPlanning) ||
                (tp2.PartType == ToothPartType.AnchorPin && tp1.PartType == ToothPartType.ImplantForImplantPlanning))
            {
                // A pin next to a planning implant adds both margins once each; for example, a pin
                // distance of 1.5 and an invasive distance of 2.0 give 3.5.
                return jaw.ImplantPlanningData.SafetyDistanceAnchorPins + jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;
            }

            else if (tp1.PartType != ToothPartType.AnchorPin && tp2.PartType != ToothPartType.AnchorPin)
            {
                // When neither part is an anchor pin, the margin depends on how many of the two
                // part types are in InvasiveImplantPlanningParts: both gives twice the invasive
                // distance (2.0 becomes 4.0).
                if (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) &&
                    ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType))
                    return 2 * jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;

                // Exactly one invasive part gives a single invasive distance; the non-invasive
                // side adds nothing.
                if (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) ||
                    ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType))
                    return jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;

                // Two non-invasive parts need no gap at all.
                return 0;
            }

            // Only reached when exactly one part is an anchor pin and the other is not an
            // ImplantForImplantPlanning part. The other part's invasive margin is not added here,
            // even when its type is invasive.
            return jaw.ImplantPlanningData.SafetyDistanceAnchorPins;
        }


        #endregion

        #region Standard Constructor

        /// <summary>
        /// Sets up the caches and settings that PrepareAction and UndoAction rely on. The backups
        /// made here are only empty containers; the real start state is captured in PrepareAction.
        /// </summary>
        public ImplantPositioningProcessor()
        {
            // The success flag lets the finally block tell a normal exit from an exception. If any
            // step throws, the base is disposed before the exception leaves the constructor.
            bool success = false;

            try
            {
                // The control is named by a fully qualified type name string, not by a type
                // reference, so renaming that control class needs this string changed too.
                ControlTypeName = "DentalProcessorControls.ImplantPositioningProcessorControl";
                MultithreadAction = false;
                // The same value 11 is passed to DongleActivatorCheckSyncT in GetApplicableTeeth
                // and GetForbiddenParts.
                m_DongleModuleID = 11;
                m_CurrentTooth = null;

                // The config backups are keyed by ToothNumber and the teeth setup backup by the
                // Tooth object; both are filled in PrepareAction and replaced in
                // BackupCurrentImplantConfigurations.
                m_ConfigBackups = new Dictionary<int, List<ImplantConfigSet>>();
                m_JawTeethSetupBackup = new Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>>();

                // The colour comes from the configuration key
                // ImplantPositioningProcessorControlObject3DColor and is used for every helper
                // arrow made by Add3DArrowToViewer.
                m_Object3DColor = Config.ColorParams.GetColor("ImplantPositioningProcessorControlObject3DColor");
                m_helping3DObjects = new List<ViewerObject>();
                m_UndoRedoWasDone = false;

                m_UndoRedoControlInformationsImplants = new Dictionary<Tooth, UndoRedoControlInformation>();
                m_UndoRedoControlInformationAnchorPins = new Dictionary<string, UndoRedoControlInformation>();

                // -1 means not recorded yet. PrepareAction overwrites both values with the jaw's
                // current distances, and UndoAction writes them back to the jaw.
                m_safetyDistanceImplantBackupAtProcessorStart = -1;
                m_safetyDistanceAnchorPinBackupAtProcessorStart = -1;

                SaveUserViewArrangementForWholeStep = false;
                // Off is a placeholder; PrepareAction stores the real inspection mode state, and
                // UndoAction restores it.
                m_currentInspectionModeStateAtProcessorStart = InspectionModeState.Off;

                // Modified parts are not rendered as copies during async work, and the async run
                // can be cancelled and shows a context menu.
                AsyncSettings.RenderCopiesForModifiedParts = false;
    			AsyncSettings.EnableCancel = true;
				AsyncSettings.EnableContextMenu = true;

                // The service is built once, with the jaw and scene that GetJaw and GetScene
                // return at construction, and is exposed through CollisionDetection.
                // PrepareAction, ShutDownImplantProcessor and UndoAction use it for the backup and
                // restore of accepted collisions.
                _collisionDetectionService = new CollisionDetectionService(GetJaw(), GetScene(), true, false, false, false);
    
                success = true;
            }
            finally
            {
                // Only the failure path disposes here; on success the object lives on and is
                // disposed later through the Dispose override.
                if (!success)
                    base.Dispose(true);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The delay timer is stopped before base disposal. The try/finally makes sure the base is
        /// disposed even if stopping the timer throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Without this, a pending tick could run collision detection against a processor
                // that is already disposed.
                StopVolumeMeshesDelayTimer();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Stopping the timer and dropping the reference means PrepareAction builds a new timer on
        /// the next start. The null check makes repeated calls harmless.
        /// </summary>
        private void StopVolumeMeshesDelayTimer()
        {
            if (m_volumeMeshesDelayTimer != null)
            {
                m_volumeMeshesDelayTimer.Stop();
                m_volumeMeshesDelayTimer = null;
            }
        }

        #endregion

        #region Member variables

        /// <summary>
        /// When true, UndoAction leaves teeth, implants and implant configurations as they are and
        /// only restores anchor pins, fixations, surgical guide setup, safety distances and
        /// inspection state. UserMayKeepOutputData returns this value directly.
        /// </summary>
        public bool LockInvasivePartsModificationMode = false;

        #region Cache variables for Undo/Redo

        /// <summary>
        /// Maps each planned tooth to the ImplantType and ReconstructionType it had when the backup
        /// was taken. UndoAction removes planned teeth that are missing from this map and re-adds
        /// teeth that the map holds but the jaw lost; RestoreTeethSetup writes the pair back.
        /// </summary>
        public Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>> m_JawTeethSetupBackup;

        public List<Tooth> m_AddedTeeth = new List<Tooth>();

        public List<Tooth> m_RemovedTeeth = new List<Tooth>();

        /// <summary>
        /// One entry per tooth. Each entry's OnUndoRedoActionSuccessEvent is wired to
        /// UndoRedoControlInformation_OnUndoRedoActionSuccessEvent when created and unwired on
        /// shutdown or reinitialization.
        /// </summary>
        public Dictionary<Tooth, UndoRedoControlInformation> m_UndoRedoControlInformationsImplants;

        /// <summary>
        /// Keyed by the pin's PinIndex string instead of the pin object, so all lookups, removals
        /// and reinitializations go through PinIndex.
        /// </summary>
        public Dictionary<string, UndoRedoControlInformation> m_UndoRedoControlInformationAnchorPins;

        #endregion

        #region MeasurementVisibility

        /// <summary>
        /// Backing variable for the visibility of the 3D measurements
        /// </summary>
        public bool _measurementsVisible = false;

        #endregion

        /// <summary>
        /// Member variable for the MissingOrBroken property
        /// This is a list of BrokenLibraryInformationItems for this processor
        /// that contain a list of all teeth that might not get manufactured correctly
        /// when using this processor because the tooth is missing from the library
        /// (MissingInformation flag) or because the tooth is corrupt in the library
        /// (Corrupted flag).
        /// </summary>
        private List<BrokenLibraryInformationItem> m_MissingOrBroken;


        #region Caches for templates with correct configuration

        /// <summary>
        /// Keyed by ToothNumber. A tooth that had no configurations gets an empty list, which
        /// ToothHasBackup treats as no backup, so UndoAction deletes any implant created on that
        /// tooth later.
        /// </summary>
        private Dictionary<int, List<ImplantConfigSet>> m_ConfigBackups; 

        /// <summary>
        /// Holds CloneShallow copies of each tooth's surgical guide configuration;
        /// RestoreSurgicalGuideConfigSetup assigns these objects back to the teeth.
        /// </summary>
        private readonly Dictionary<Tooth, SurgicalGuideConfiguration> m_SurgicalGuideConfigurationBackup = new Dictionary<Tooth, SurgicalGuideConfiguration>();

        /// <summary>
        /// Because the configuration backup is shallow, the sleeve position is kept here on its own
        /// and set back on the backed-up sleeve during restore. Only teeth whose sleeve had a
        /// position get an entry.
        /// </summary>
        private readonly Dictionary<Tooth, PositionProperty> m_SurgicalGuidePositionBackup = new Dictionary<Tooth, PositionProperty>();

        #endregion

        #region delay when dealing with downsampling in dicom view

        /// <summary>
        /// Timer that calls a collision detection after downsampling is finished while changing safety
        /// distance in processor control.
        /// </summary>
        private DispatcherTimer m_volumeMeshesDelayTimer = null;


        #endregion

        #region parameter for adding and deleting cylinders for drilling channels
        private static int _cylinderStepsAlongHeight = 4;
        private static int _cylinderStepsAlongCircumference = 16;
        /// <summary>
        /// Created lazily on the first delete, using the jaw and scene of that moment, and reused
        /// afterwards.
        /// </summary>
        private DeleteImplantManager _deleteImplantManager = null;

        #endregion

        #region Toothparts which are created specifically for this processor

        /// <summary>
        /// Only written through CurrentTooth, which rejects teeth that are not applicable, or reset
        /// to null in the constructor and PrepareAction.
        /// </summary>
        private Tooth m_CurrentTooth;

        private Tooth m_LastToothWorkedOn;

        /// <summary>
        /// Read once in the constructor; Object3DColor exposes it read-only.
        /// </summary>
        private System.Drawing.Color m_Object3DColor;

        /// <summary>
        /// Additional 3D objects that will be displayed in Viewer to help when setting up implants.
        /// </summary>
        private List<ViewerObject> m_helping3DObjects;
        #endregion

        #region List of states of implants before processor changes them

        /// <summary>
        /// Implants that were selected when PrepareAction ran. They are deselected for the whole
        /// session and reselected in ShutDownImplantProcessor.
        /// </summary>
        private List<PlanningImplant> m_CurrentlySelectedImplants;
        #endregion

        #region caches to speed up updating secondary views

        /// <summary>
        /// Jaw safety distances captured in PrepareAction; UndoAction writes both back to the jaw.
        /// </summary>
        private double m_safetyDistanceImplantBackupAtProcessorStart;
        private double m_safetyDistanceAnchorPinBackupAtProcessorStart;
        /// <summary>
        /// Maps each fixation child part to the parent it was attached to at start. UndoAction
        /// reattaches those pairs, then clears and nulls the map, so a second undo in the same
        /// session skips that step.
        /// </summary>
        private Dictionary<ToothPart, ToothPart> FixationParentChildBackup;
        #endregion

        #region Cache so a Undo does not launch collision detection twice (if one was already launched by UndoRedoControlInformation_OnUndoRedoActionSuccessEvent)
        
        /// <summary>
        /// Set by the undo/redo success handler and cleared by the first implant or anchor pin
        /// mesh-change handler that acts on it. This keeps one undo from causing a second full
        /// collision run.
        /// </summary>
        private bool m_UndoRedoWasDone;

        #endregion

        private SurgicalGuideSleeveEditInterface _FocusedEditInterface;

        private InspectionModeState m_currentInspectionModeStateAtProcessorStart;

        private CollisionDetectionService _collisionDetectionService;

        #region Cache for verifying there are no issues with the surgical guide configuration

        /// <summary>
        /// A debugger-only consistency check that only writes trace lines and changes nothing. A
        /// tooth is reported when it has a drill protocol without a surgical kit or sleeve, or when
        /// exactly one of kit and sleeve is set.
        /// </summary>
        private void CheckSurgicalGuideConfiguration()
        {
            if (Debugger.IsAttached)
            {
                foreach (Tooth t in ApplicableTeeth)
                {
                    bool setInconsistent = false;
                    SurgicalGuideConfiguration surgicalGuideConfiguration = t.SurgicalGuideConfiguration;
                    // For example, a drill protocol with a kit but no sleeve marks the tooth as
                    // inconsistent here, even though the kit/sleeve test below would also catch
                    // it.
                    if (surgicalGuideConfiguration.DrillProtocol != null)
                    {
                        if (surgicalGuideConfiguration.SurgicalKitData == null || surgicalGuideConfiguration.Sleeve == null)
                            setInconsistent = true;
                    }

                    // The != between the two null tests is an exclusive or: kit without sleeve or
                    // sleeve without kit is reported, while both missing with no drill protocol
                    // counts as consistent.
                    if ((surgicalGuideConfiguration.SurgicalKitData == null) != (surgicalGuideConfiguration.Sleeve == null) || setInconsistent)
                    {
                        object toothNumberObject = t.ToothNumber;
                        System.Diagnostics.Trace.WriteLine("There was an inconsistency for tooth: " + toothNumberObject);
                    }
                }
            }
        }

        #endregion
        #endregion

        #region public / protected override methods

        /// <summary>
        /// Overridden default method which is called before the processor is started.
        /// Backs up the current implant planning so it can be restored on undo.
        /// </summary>
        public override void PrepareAction()
        {
            // The base preparation runs first; the steps below rely on ApplicableTeeth and the jaw
            // that the base has set up.
            base.PrepareAction();

            // Load the view user arrangements for implant planning processors immediately
            ImplantPlanningHelper.ImplantPlanningViewUserArrangements.ReadFromFile();
            
            // No tooth is current at start, so UndoRedoControlInformationOfCurrentTooth returns
            // null until the user picks a tooth.
            m_CurrentTooth = null;

            #region Initialization for Undo/Redo

            // Every applicable tooth gets an undo entry. The ContainsKey guard in
            // InitializeUndoRedoControlInformation keeps existing entries and their subscriptions.
            foreach (Tooth tooth in ApplicableTeeth)
                InitializeUndoRedoControlInformation(tooth);

            // save in dictionary to restore for undo when snapping FixationParts
            FixationParentChildBackup = new Dictionary<ToothPart, ToothPart>();

            // Parts no longer used are registered with the undo backup instead of being disposed
            // at once, so an undo can bring them back.
            base.UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;

            // Records which parent each anchor pin part hangs on: the line and main part hang on
            // the pin, and the left and right fixations hang on the line. The fixations are
            // recorded only when both exist and the line exists.
            foreach (AnchorPin pin in ImplantPlanningHelper.AnchorPins)
            {
                ToothPart pinLine = pin.GetAssociatedPartOfType(ToothPartType.AnchorPinLine);
                ToothPart mainPart = pin.GetAssociatedPartOfType(ToothPartType.AnchorPinMainPart);

                ToothPart fixationLeft = pin.GetAssociatedPartOfType(ToothPartType.AnchorPinFixationLeft);
                ToothPart fixationRight = pin.GetAssociatedPartOfType(ToothPartType.AnchorPinFixationRight);
                
                if (pinLine != null && pin != null)
                {
                    // Dictionary.Add throws on a duplicate key, so a line or fixation part shared
                    // by two pins would stop PrepareAction here.
                    FixationParentChildBackup.Add(pinLine, pin);
                }
                if (mainPart != null && pin != null)
                {
                    FixationParentChildBackup.Add(mainPart, pin);
                }

                if (fixationLeft != null && fixationRight != null && pinLine != null)
                {
                    FixationParentChildBackup.Add(fixationLeft, pinLine);
                    FixationParentChildBackup.Add(fixationRight, pinLine);
                }
            }

            // A second pass gives each anchor pin its undo entry after the fixation map is built.
            foreach (var pin in ImplantPlanningHelper.AnchorPins)
                InitializeUndoRedoControlInformation(pin);

            // The order matters: the config, teeth and surgical guide backups must be taken before
            // any editing, and each skips teeth already backed up.
            BackupImplantConfigSetup();
            BackupTeethSetup();
            BackupSurgicalGuideConfigSetup();

            // These snapshots are written back in UndoAction, because the safety distance setters
            // do not register undo steps.
            m_safetyDistanceImplantBackupAtProcessorStart = GetJaw().ImplantPlanningData.SafetyDistanceInvasiveParts;
            m_safetyDistanceAnchorPinBackupAtProcessorStart = GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins;
            // Restored in UndoAction and compared by FinalizeAction, which moves
            // ImplantPositioning to Underconstruction.
            m_currentInspectionModeStateAtProcessorStart = CurrentInspectionModeState;

            #endregion

            // Each start gives the jaw a new empty list, dropping entries left from an earlier
            // session.
            List<string> datCheckInfos = new List<string>();
            GetJaw().ImplantPlanningData.SleeveHasCollisionWithPossibleBaseMeshButUserProceeds = datCheckInfos;

            // Initialize delay timer that refreshes satety distance informations on volume models
            // we do not want to refresh them on very slight scaling transformations
            if (m_volumeMeshesDelayTimer == null)
            {
                // The timer is created only once per session and is not started here; the first
                // safety distance change starts it.
                m_volumeMeshesDelayTimer = new DispatcherTimer();
                // 50 ms is the debounce interval for collision runs after safety distance changes.
                m_volumeMeshesDelayTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                m_volumeMeshesDelayTimer.Tick += new EventHandler(SafetyDistanceChangedDelayTimerElapsed);
            }

            // When the applicable teeth for the whole jaw differ in number from the cached
            // ApplicableTeeth, every planned tooth is stored for undo and given an undo entry, so
            // teeth removed later can be brought back.
            if (GetApplicableTeeth(GetJaw().Teeth).Count != ApplicableTeeth.Count)
            {
                foreach (Tooth teethThatWillBeRemovedLater in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
                {
                    // Register so changes are undoable
                    UndoActionStoreBackup(teethThatWillBeRemovedLater, false);
                    InitializeUndoRedoControlInformation(teethThatWillBeRemovedLater);
                }
            }

            // deselect all selected implants
            m_CurrentlySelectedImplants = new List<PlanningImplant>();

            // Free-forming is turned off for every applicable implant. Selected ones are
            // deselected, redrawn and remembered in m_CurrentlySelectedImplants for
            // ShutDownImplantProcessor.
            foreach (PlanningImplant implant in ApplicableImplants)
            {
                implant.FreeformingAllowed = false;

                if (implant.IsSelected)
                {
                    implant.IsSelected = false;
                    m_CurrentlySelectedImplants.Add(implant);
                    implant.UpdateVisualization();
                }
            }
            
            // The accepted collisions are backed up before the updates below change them;
            // UndoAction restores this backup as its very last step.
            CollisionDetection.StoreAcceptedCollisionsBackup(GetJaw());

            // The three updates pass false as the last argument, while ShutDownImplantProcessor
            // calls the same updates without it.
            CollisionDetectionService.UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw(), GetScene(), false);

            CollisionDetectionService.UpdateNerveAndInvasivePartsCollisions(GetJaw(), GetScene(), false);

            CollisionDetection.UpdateInvasivePartsFromDifferentJawsCollisions(GetJaw(), GetScene(), false);

            // Turned on for the session; ShutDownImplantProcessor turns it off again.
            SetViewerFreeformButtons(true);

            // Slice thickness for visualization in all views.
            double newSize = ImplantPositioningProcessorSliceThickness;
            // Every implant planning view uses the static slice thickness, 25.0 by default, while
            // this processor is active.
            ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, newSize);

            // Add OnMeshChanged events to update implant direction objects and safety distance object in secondary views
            UpdateOnMeshChangedEventsOnImplants(true);
        }

        public override void FinalizeAction()
        {
            // Without a jaw nothing is finalized, and base.FinalizeAction is not called either.
            if (GetJaw() != null)
            {
                // Each DICOM head scan records that this processor type was used on it.
                foreach (DicomScan dcm in GetJaw().DicomHeadScans)
                    dcm.SetProcessorUsed(GetType());

                // write transformed anchor pin position into toothparts
                foreach (AnchorPin anchorPin in GetJaw().AllPartsOfType(ToothPartType.AnchorPin))
                {
                    if (anchorPin != null)
                    {
                        // call processor special action once for each tooth part
                        anchorPin.SetProcessorsUsed(GetType());

                        // update the mesh of the part
                        anchorPin.ApplyTransformationToMeshAndToothPartAxes();

                        // start an update event for the rendered mesh
                        EnqueueToothPartMeshModifiedEvent(anchorPin, new OnToothPartChangedEventArgs());

                        //Update MeshData of Children
                        foreach (ViewerObject childRendererObject in anchorPin.ChildObjects)
                        {
                            // Child planning implants only get a mesh-modified event; their
                            // transformation is applied in FinalizeActionForTooth.
                            PlanningImplant childPlanningImplant = childRendererObject as PlanningImplant;
                            if (childPlanningImplant != null)
                            {
                                // also trigger OnMeshChangedEvent for implants so secondary views get updated
                                EnqueueToothPartMeshModifiedEvent(childPlanningImplant, new OnToothPartChangedEventArgs());
                            }
                        }
                    }
                }

                // The base runs after the anchor pins are baked and before the direction objects
                // and inspection state are updated.
                base.FinalizeAction();

                // Update the implant directions in all opened views
                foreach (ImplantPlanningView implantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    implantPlanningView.UpdateImplantDirections();

                // Leaving this processor while in ImplantPositioning moves the inspection mode on
                // to Underconstruction; other states are kept.
                if (CurrentInspectionModeState == InspectionModeState.ImplantPositioning)
                    CurrentInspectionModeState = InspectionModeState.Underconstruction;

                // Sleeve render effects are refreshed last, after the parts have been baked and
                // events queued.
                ImplantPlanningHelper.UpdateSleeveRenderEffects();
            }
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
            // A null tooth is ignored.
            if (t != null)
            {
                // just initialized or loaded scene without any tooth parts?
                if (t[ToothPartType.ImplantForImplantPlanning] != null && t[ToothPartType.ImplantForImplantPlanning].GetType() != typeof(PlanningImplant))
                {
                    if (Debugger.IsAttached)
                        throw new Exception("Tried to finalize action for tooth without PlanningImplant.");
                    else
                        return;
                }
                // The cast allows null, so a tooth without an implant passes through and the block
                // below is skipped.
                PlanningImplant currentImplant = (PlanningImplant)t[ToothPartType.ImplantForImplantPlanning];

                if (currentImplant != null)
                {
                    // call processor special action once for each tooth part
                    currentImplant.SetProcessorsUsed(GetType());

                    // update the mesh of the part
                    currentImplant.ApplyTransformationToMeshAndToothPartAxes();
                    
                    EnqueueToothPartMeshModifiedEvent(currentImplant, new OnToothPartChangedEventArgs());

                    // also handle other toothparts
                    foreach (ToothPartType type in ToothPartTypeCollection.ImplantPositioningProcessorPartsMovedWithImplants)
                    {
                        // Debugger-only guard: the implant itself must not be in the
                        // moved-with-implants list, because it was already handled above.
                        if (Debugger.IsAttached && type == ToothPartType.ImplantForImplantPlanning) // should never happen becuase it is not in our list -- programming error --> implants get special treatment in class PlanningImplant
                            throw new Exception("Do NOT add ImplantForImplantPlanning ToothPartType to ImplantPositioningProcessorPartsMovedWithImplants.");

                        // Parts moved with the implant only get the processor mark and an event;
                        // their meshes are not baked here.
                        ToothPart otherPart = t[type];
                        if (otherPart != null)
                        {
                            // call processor special action once for each tooth part
                            otherPart.SetProcessorsUsed(GetType());

                            EnqueueToothPartMeshModifiedEvent(otherPart, new OnToothPartChangedEventArgs());
                        }
                    }

                    // Update the implant direction objects
                    ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(currentImplant);
                    ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
                }
            }
        }
        
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Module1.nuf is checked on every call. At 0 it is set to 1 and
            // DongleActivatorCheckSyncT(11, 0) runs; on failure Module1.auog is called and nuf
            // stays 1, so every later call returns an empty list through the branch below. On
            // success nuf becomes 2 and this block is skipped from then on.
            if (Module1.nuf == 0)
            {
                Module1.nuf = 1;

                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();

                    return new List<Tooth>();
                }

                Module1.nuf = 2;
            }
            else if (Module1.nuf == 1)
            {
                return new List<Tooth>();
            }

            // With output writing disabled, or with the application not in implant planning mode,
            // no teeth are offered.
            if (Viewer.CustomerDisableOutputWriting)
                return new List<Tooth>();

            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode == false)
                return new List<Tooth>();

            // The base decides the first set of candidates and may set priority; the checks below
            // only narrow that set or change the priority.
            List<Tooth> baseApplicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            List<Tooth> applicableTeeth = new List<Tooth>();

            #region handle usability of the processor based on whether it was part of a treatment plan

            // The jaw of the first base tooth stands for all of them; an empty base list, or a jaw
            // without planning data, skips everything and returns the empty list at the end.
            if (baseApplicableTeeth.Count != 0 && baseApplicableTeeth[0].Jaw != null
                && baseApplicableTeeth[0].Jaw.ImplantPlanningData != null)
            {
                Jaw jaw = baseApplicableTeeth[0].Jaw;

                // whether the scene is placed based on a multi series DICOM import
                bool scenePlacementIsPrecise = baseApplicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false);

                // Without a valid jaw plane and a jaw ridge spline, the processor is not offered
                // at all.
                if (!jaw.ImplantPlanningData.JawPlane.IsValid || jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable == false)
                {
                    // processor has not yet been used or something went wrong -- stop here
                    return applicableTeeth;
                }

                // Without precise registration, a loaded DICOM object is required. With precise
                // registration, any merged surgical guide parts block the processor.
                if (scenePlacementIsPrecise == false)
                {
                    // Don't allow using it when no dicom scan is loaded or output writing is disabled
                    if (!ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded()
                        || (jaw.AllParts.Count > 0 && Viewer.CustomerDisableOutputWriting))
                    {
                        return applicableTeeth;
                    }
                }
                else
                {
                    // Don't allow when user has planned on surgical guide config
                    if (jaw.AllPartsOfTypes(ToothPartTypeCollection.SurgicalGuideMergedParts).Count > 0)
                        return applicableTeeth;
                }

                #region handle tooth types

                // Only teeth whose ImplantType is in ImplantTypesToBeSet stay; null entries are
                // skipped.
                foreach (Tooth t in baseApplicableTeeth)
                {
                    if (t != null && ImplantPlanningHelper.ImplantTypesToBeSet.Contains(t.ImplantType))
                        applicableTeeth.Add(t);
                }

                if (applicableTeeth.Count == 0)
                    return applicableTeeth;

                // don't start processor when at least one tooth with an unset nerve signed distance field was found
                if (!scenePlacementIsPrecise && GetCurrentInspectionModeState(baseApplicableTeeth[0].Jaw) == InspectionModeState.Off)
                {
                    foreach (Tooth t in applicableTeeth)
                    {
                        if (ImplantPlanningHelper.NerveDefinitionRequired(t))
                        {
                            if (IsActiveProcessor)
                            {
                                // continue when processor is already active
                                continue;
                            }
                            else
                            {
                                return new List<Tooth>();
                            }
                        }
                    }
                }

                // Teeth that have no implant yet come first in the returned list.
                List<Tooth> highPriorityTeeth = new List<Tooth>();

                // find out which teeth have no implant yet 
                foreach (Tooth potentialImplantMissingTooth in applicableTeeth)
                {
                    if (ImplantPlanningHelper.HasImplant(potentialImplantMissingTooth) == false)
                        highPriorityTeeth.Add(potentialImplantMissingTooth);
                }

                // Don't pop up the processor automatically in inspection mode
                // unless the inspection mode starts with implant placement
                if (GetCurrentInspectionModeState(baseApplicableTeeth[0].Jaw) == InspectionModeState.Inspection
                    && DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.InspectionModeStartsWithImplantPlacementByDefault == false)
                {
                    priority = 0;
                }

                // Every applicable tooth already has an implant and the state is not
                // ImplantPositioning. If one implant exists with precise placement or output data
                // generated for it, and its tooth has no sleeve, the priority becomes 14800000;
                // otherwise 0. All applicable teeth are returned in both cases.
                if (highPriorityTeeth.Count <= 0 && GetCurrentInspectionModeState(baseApplicableTeeth[0].Jaw) != InspectionModeState.ImplantPositioning)
                {
                    foreach (Tooth noUnderconstructionImplant in applicableTeeth)
                    {
                        // The cast assumes the implant slot holds a PlanningImplant or null.
                        PlanningImplant existingImplant = (PlanningImplant)noUnderconstructionImplant[ToothPartType.ImplantForImplantPlanning];
                        if (existingImplant != null && (scenePlacementIsPrecise || existingImplant.IsOutputDataGeneratedForMe) && !ImplantPlanningHelper.HasSleeve(noUnderconstructionImplant))
                        {
                            priority = 14800000;
                            return applicableTeeth;
                        }
                    }
                    priority = 0;
                    return applicableTeeth;
                }
                else
                {
                    // Otherwise the teeth that already have implants are appended after the ones
                    // without, so the list keeps the full applicable set with missing implants
                    // first.
                    foreach (Tooth implantMissingTooth in applicableTeeth)
                    {
                        if (!highPriorityTeeth.Contains(implantMissingTooth))
                            highPriorityTeeth.Add(implantMissingTooth);
                    }
                }

                // In ImplantPositioning state the priority is HighPriority even when all implants
                // are planned; this also overrides the 0 set for inspection mode above.
                if (GetCurrentInspectionModeState(baseApplicableTeeth[0].Jaw) == InspectionModeState.ImplantPositioning)
                {
                    // high priority while positioning implants even if all implants are already planned on
                    priority = HighPriority;
                }


                return highPriorityTeeth;
                #endregion
            }

            // Reached only when the base list was empty or its jaw had no implant planning data;
            // this list is still empty then.
            return applicableTeeth;
            #endregion
        }

        /// <summary>
        /// Shuts down the (modal) implant processor.
        /// <br />Unsubscribes the undo handlers and restores the selection and collision state.
        /// </summary>
        public override void ShutDownImplantProcessor()
        {
            // The debugger-only consistency trace runs before the base shuts down, while the
            // surgical guide data is still as the user left it.
            CheckSurgicalGuideConfiguration();
            base.ShutDownImplantProcessor();
         
            #region unsubscribe undo methods

            // Every handler subscribed in InitializeUndoRedoControlInformation is removed, so
            // undo/redo events after shutdown no longer reach this processor.
            foreach (UndoRedoControlInformation information in m_UndoRedoControlInformationsImplants.Values)
            {
                information.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            }

            foreach (UndoRedoControlInformation information in m_UndoRedoControlInformationAnchorPins.Values)
            {
                information.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
            }

            #endregion

           
            // Implants that were selected at start are selected again, and every applicable
            // implant is redrawn either way.
            foreach (PlanningImplant implant in ApplicableImplants)
            {
                // restore selection state
                if  (m_CurrentlySelectedImplants.Contains(implant))
                    implant.IsSelected = true;

                implant.UpdateVisualization();
            }

            // The backup of "keeps original colour even on collision" is restored on the service
            // before the full collision updates below.
            CollisionDetection.RestoreKeepsOriginalColorEvenOnCollisionBackup();

            // These three updates run without the false argument used in PrepareAction.
            CollisionDetection.UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw(), GetScene());
            CollisionDetection.UpdateNerveAndInvasivePartsCollisions(GetJaw(), GetScene());
            CollisionDetection.UpdateInvasivePartsFromDifferentJawsCollisions(GetJaw(), GetScene());

	        // OnMeshChanged events are used to update Secondary Views
            UpdateOnMeshChangedEventsOnImplants(false);
           
            #region delete cache variables for Undo/Redo

            // The dictionaries are emptied only after their handlers were removed above;
            // PrepareAction fills them again on the next start.
            m_UndoRedoControlInformationsImplants.Clear();
            
            m_UndoRedoControlInformationAnchorPins.Clear();
            #endregion

            // Dispose timer for handling safety distance changes and free memory
            if (m_volumeMeshesDelayTimer != null)
            {
                // Same steps as StopVolumeMeshesDelayTimer: stop, then drop the reference so the
                // next PrepareAction builds a new timer.
                m_volumeMeshesDelayTimer.Stop();
                m_volumeMeshesDelayTimer = null;
            }

            // Undoes the SetViewerFreeformButtons(true) from PrepareAction.
            SetViewerFreeformButtons(false);
        }

        /// <summary>
        /// Sets ColliderState for all parts in the current scene. 
        /// </summary>
        /// <param name="mcs">A <see cref="MouseColliderState"/> that defines clickability behaviour.</param>
        /// <param name="tptc">A <see cref="ToothPartTypeCollection"/> for which parts the MouseColliderState shall be set.</param>
        public void UpdateMouseColliderStates(MouseColliderState mcs, ToothPartTypeCollection tptc)
        {
            // Every part of the jaw whose type is in tptc gets the new state; the other parts keep
            // theirs.
            foreach (ToothPart tp in GetJaw().AllParts)
            {
                if (tptc.Contains(tp.PartType))
                {
                    tp.IsMouseCollider = mcs;
                }
            }
        }

        /// <summary>
        /// Sets opacity for all clickable parts and tooth models in the current scene.
        /// </summary>
        /// <param name="opacity">A <see cref="Double"/> between 0 and 1 for the new opacity.</param>
        public void UpdateClickableObjectOpacities(double opacity)
        {
            // Only parts that can take clicks for placing implants, or that belong to tooth
            // models, get the opacity; the rest are skipped.
            foreach (var tp in GetJaw().AllParts)
            {
                if (!ToothPartTypeCollection.MayReceiveClicksForPlacingImplants.Contains(tp.PartType)
                    && !ToothPartTypeCollection.ToothModelToothPartTypes.Contains(tp.PartType))
                    continue;
                  tp.Opacity = opacity;
            }
        }



        /// <summary>
        /// Add an additional 3D arrow object to the visualization which can be used to visualize additional dynamic information on the screen (e.g. distance measurement).
        /// </summary>
        /// <remarks>
        /// Note that the additional objects are unserializable and will not be added to the template file or the datax file.
        /// </remarks>
        
        public void Add3DArrowToViewer(Vec3 vStart, Vec3 vEnd, Viewer viewer)
        {
            // The arrow runs along the segment from vStart to vEnd; its body radius is a fixed
            // share of its length, taken from the implant planning settings.
            LineSegment line = new LineSegment(vStart, vEnd);

            ArrowObject arrow = new ArrowObject(viewer, line);
            arrow.BodyRadiusToLengthRatio = DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.ImplantPositioningArrowRadiusToLengthRatio;
            // The head takes 0.15 of the arrow's length.
            arrow.BodyHeadLengthRatio = 0.15d;
            arrow.DrawStyle3D = DrawStyle3D.Solid;
            System.Drawing.Color renderColor = Object3DColor;
            arrow.SetColorDiffuseAndSpecular(renderColor);
            renderColor = Object3DColor;
            arrow.ColorAmbient = renderColor;
            arrow.ColorShininess = 1;
            // Serialization is off, so these helper arrows never reach saved files; they are kept
            // only in Helping3DObjects.
            arrow.SerializationDisabled = true;

            viewer.AddObject(arrow);
            // Tracking the arrow lets RemoveHelping3DObjects take it out of its viewer later.
            Helping3DObjects.Add(arrow);
        }

        /// <summary>
        /// Removes all additional 3D objects from their viewers.
        /// </summary>
        public void RemoveHelping3DObjects()
        {
            // Each object is removed from the viewer it was added to, so arrows spread over
            // several viewers are all removed.
            foreach (ViewerObject helpingObject in Helping3DObjects)
            {
                helpingObject.Viewer.RemoveObject(helpingObject, true);
            }
            // The list is emptied afterwards, so no removed object is removed a second time.
            Helping3DObjects.Clear();
        }

        /// <summary>
        /// Changes the Safety Distance for the Implants
        /// 
        /// IMPORTANT NOTE: CURRENTLY UNDO/REDO IS NOT SUPPORTED AT THIS POINT
        /// </summary>
        /// <param name="newMinimumDistance">New Safety distance for Implants</param>
        public void SetSafetyDistanceForImplants(double newMinimumDistance)
        {
            // Just in case of a delay, disable the delay timer (it we have one set up)
            if (m_volumeMeshesDelayTimer != null)
                m_volumeMeshesDelayTimer.Stop();

            // Only ImplantForImplantPlanning objects get the new distance; anchor pin objects keep
            // theirs.
            ToothPartTypeCollection allowedPartTypes = new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning);

            // The timer stopped above and started below turns several quick changes into one
            // collision run 50 ms after the last change.
            ImplantPlanningUtilities.SetSafetyDistanceForAllSafetyDistanceObjects(newMinimumDistance, GetJaw(), DicomObject, allowedPartTypes);

            // Enable the delay timer again (only if we have one set up)
            if (m_volumeMeshesDelayTimer != null)
                m_volumeMeshesDelayTimer.Start();
        }

        /// <summary>
        /// Changes the safety distance for the anchor pins
        /// 
        /// IMPORTANT NOTE: CURRENTLY UNDO/REDO IS NOT SUPPORTED AT THIS POINT
        /// </summary>
        /// <param name="newMinimumDistance">New Safety distance for Anchor pins</param>
        public void SetSafetyDistanceForAnchorPins(double newMinimumDistance)
        {
            // Just in case of a delay, disable the delay timer (it we have one set up)
            if (m_volumeMeshesDelayTimer != null)
                m_volumeMeshesDelayTimer.Stop();
            
            // The anchor pin version differs from SetSafetyDistanceForImplants only in this type
            // filter.
            ToothPartTypeCollection allowedPartTypes = new ToothPartTypeCollection(ToothPartType.AnchorPin);

            ImplantPlanningUtilities.SetSafetyDistanceForAllSafetyDistanceObjects(newMinimumDistance, GetJaw(), DicomObject, allowedPartTypes);

            // Enable the delay timer again (only if we have one set up)
            if (m_volumeMeshesDelayTimer != null)
                m_volumeMeshesDelayTimer.Start();
        }



        /// <summary>
        /// Deletes planning implants with the help of <see cref="DeleteImplantManager"/>.
        /// </summary>
        /// <param name="implantsToBeDeleted">the implants to be deleted</param>
        public void DeleteImplantsWithDeleteImplantManager(List<PlanningImplant> implantsToBeDeleted)
        {
            // The manager is created lazily with the jaw and scene of the first call.
            if (_deleteImplantManager == null)
                _deleteImplantManager = new DeleteImplantManager(GetJaw(),GetScene());

            foreach (PlanningImplant pimp in implantsToBeDeleted)
            {
                // The tooth gets a new undo entry, and the implant's mesh-change handler is
                // removed, so mesh changes raised during deletion never reach
                // UndoImplant_OnMeshChanged.
                ReinitializeUndoRedoControlInformationOfTooth(pimp.Tooth);
                pimp.OnMeshChanged -= new OnMeshChangedEvent(UndoImplant_OnMeshChanged);
            }

            // All implants are deleted in one manager call after every tooth has been prepared.
            _deleteImplantManager.DeleteImplants(implantsToBeDeleted);
        }

        public void UpdatePanoramaMappedImplantAndSuperstructureMeshes(ToothPart implant, bool useFastImpreciseMapping, bool copySourceMeshToPanoramaObjectBeforeUpdating)
        {
            // Only panoramic views hold mapped copies; other views are skipped.
            if (implant != null)
            {
                foreach (var openedView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (!openedView.IsPanoramic)
                        continue;

                    // update panorama map of the implant
                    ViewerObject panImplant = openedView.GetSecondary(implant);
                    // The primary implant's mesh is mapped onto its secondary copy in this view's
                    // panorama space.
                    PanoramaMapMesh.UpdateTransformedMesh(openedView.DicomObject, panImplant, implant, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);

                    // The abutment and titanium base are looked up on the implant's tooth and
                    // mapped the same way; either may be missing and is passed on as it is.
                    Tooth tooth = implant.Tooth;
                    ToothPart upperAbutment = tooth[ToothPartType.Abutment];
                    ToothPart titanBase = tooth[ToothPartType.AbutmentInterface];

                    // update panorama map of the abutment
                    ViewerObject panUpperAbutment = openedView.GetSecondary(upperAbutment);
                    PanoramaMapMesh.UpdateTransformedMesh(openedView.DicomObject, panUpperAbutment, upperAbutment, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);

                    // update panorama map of the titan base
                    ViewerObject panTitanBase = openedView.GetSecondary(titanBase);
                    PanoramaMapMesh.UpdateTransformedMesh(openedView.DicomObject, panTitanBase, titanBase, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);
                }

            }
        }
        /// <summary>
        /// The anchor pin version maps only the pin itself, not its line or fixations.
        /// </summary>
        public void UpdatePanoramaMappedAnchorPinMeshes(ToothPart ap, bool useFastImpreciseMapping, bool copySourceMeshToPanoramaObjectBeforeUpdating)
        {
            if (ap != null)
            {
                foreach (var openedView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    if (!openedView.IsPanoramic)
                        continue;

                    // update panorama map of the anchor pin
                    ViewerObject panImplant = openedView.GetSecondary(ap);
                    PanoramaMapMesh.UpdateTransformedMesh(openedView.DicomObject, panImplant, ap, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);
                }
            }
        }

        #endregion

        #region methods for changing implants, teeth, etc ...

        #region helper methods which reinitialize and update cached key-value pair or lists

       
        public void InitializeUndoRedoControlInformation(AnchorPin pin)
        {
            // Entries are keyed by PinIndex; an existing entry is kept as it is, so calling this
            // twice never double-subscribes.
            string key = pin.PinIndex;

            if (m_UndoRedoControlInformationAnchorPins.ContainsKey(key))
                return;

            UndoRedoControlInformation undoRedoControlInformation = new UndoRedoControlInformation();

            undoRedoControlInformation.OnUndoRedoActionSuccessEvent += new UndoRedoActionEventHandler(UndoRedoControlInformation_OnUndoRedoActionSuccessEvent);

            m_UndoRedoControlInformationAnchorPins.Add(pin.PinIndex, undoRedoControlInformation);
        }

        /// <summary>
        /// An existing entry for the tooth is kept, so this is safe to call for teeth that already
        /// have one.
        /// </summary>
        public void InitializeUndoRedoControlInformation(Tooth tooth)
        {
            if (m_UndoRedoControlInformationsImplants.ContainsKey(tooth))
                return;

            UndoRedoControlInformation undoRedoControlInformation = new UndoRedoControlInformation();
            undoRedoControlInformation.OnUndoRedoActionSuccessEvent += new UndoRedoActionEventHandler(UndoRedoControlInformation_OnUndoRedoActionSuccessEvent);
            m_UndoRedoControlInformationsImplants.Add(tooth, undoRedoControlInformation);
        }

        /// <summary>
        /// Swaps the tooth's entry for a new one. Removing the handler with a new delegate instance
        /// works because delegates compare equal by target and method. Teeth without an entry are
        /// left without one.
        /// </summary>
        public void ReinitializeUndoRedoControlInformationOfTooth(Tooth tooth)
        {
            if (tooth != null && m_UndoRedoControlInformationsImplants.ContainsKey(tooth))
            {
                m_UndoRedoControlInformationsImplants[tooth].OnUndoRedoActionSuccessEvent -= new UndoRedoActionEventHandler(UndoRedoControlInformation_OnUndoRedoActionSuccessEvent);
                m_UndoRedoControlInformationsImplants.Remove(tooth);

                InitializeUndoRedoControlInformation(tooth);
            }
        }

        /// <summary>
        /// The anchor pin version keys on PinIndex and does nothing for a null pin or an unknown
        /// index.
        /// </summary>
        public void ReinitializeUndoRedoControlInformationOfAnchorPin(AnchorPin pin)
        {
            if (pin != null && m_UndoRedoControlInformationAnchorPins.ContainsKey(pin.PinIndex))
            {
                m_UndoRedoControlInformationAnchorPins[pin.PinIndex].OnUndoRedoActionSuccessEvent -= new UndoRedoActionEventHandler(UndoRedoControlInformation_OnUndoRedoActionSuccessEvent);
                m_UndoRedoControlInformationAnchorPins.Remove(pin.PinIndex);

                InitializeUndoRedoControlInformation(pin);
            }
        }
        #endregion

        #region AlignImplants: Apply optimzed alignment calculation and apply it for ImplantPositioning only, etc ...

        /// <summary>
        /// Builds the matrix that turns the implant so its top axis (implant, prosthetic or
        /// angulated) lines up with desiredTargetAxis, then rolls it by offset degrees. It returns
        /// Identity when the inputs are unusable and Matrix4.Zero for an unsupported pivot option.
        /// </summary>
        public Matrix4 GetOptimizedAlignmentTransformationForImplantConstruction(PlanningImplant implant,
            Vec3 desiredTargetAxis, bool alignProstheticAxis, ImplantAlignmentTypeParameter pivotPointParameter, bool angulatedImplant, double offset)
        {
            // Identity is returned when the implant, its tooth or the target axis is unusable, so
            // callers can apply the result without changing anything.
            Matrix4 mOffset = Matrix4.Identity;

            if(implant != null && implant.Tooth != null && !desiredTargetAxis.isNaN_Or_Infinity)
            {
                // coordinate system of the axis which shall be aligned
                Vec3? axisOnTop = null;
                Vec3? secondAxisOnTop = null;
                Vec3? referenceOnTop = null;
                // The axis being aligned comes from the implant's current position for a plain
                // implant axis, and from the top library part for a prosthetic or angulated axis.
                if(!alignProstheticAxis && !angulatedImplant)
                    ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implant.Tooth, false, ToothPartType.ImplantForImplantPlanning, out axisOnTop, out secondAxisOnTop, out referenceOnTop);
                else
                    ImplantPlanningHelper.GetReferenceCoordinateSystemOfTopLibraryPart(implant.Tooth, ref axisOnTop, ref secondAxisOnTop, ref referenceOnTop, angulatedImplant);

                // coordinate system of the implant itself
                Vec3? axisOnBottom;
                Vec3? secondAxisOnBottom;
                Vec3? referenceOnBottom;

                // The bottom coordinate system is always the implant's current position; it
                // supplies the plane and pivot for the pitch/yaw path.
                ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implant.Tooth, false, ToothPartType.ImplantForImplantPlanning, out axisOnBottom, out secondAxisOnBottom, out referenceOnBottom);


                // Only the top axis and the two reference points are required; a missing second
                // axis is only used as a fallback below.
                if (axisOnTop != null && referenceOnTop != null && referenceOnBottom != null)
                {
                    Vec3 pivotPoint;

                    #region GetPivotPoint

                    // The pivot is the implant centre, or a reference point chosen by a setting.
                    switch (pivotPointParameter)
                    {
                        case ImplantAlignmentTypeParameter.PivotPointImplantCenter:
                            if (alignProstheticAxis)
                            {
                                if (Debugger.IsAttached) throw new Exception("Alignment using implant center as pivot point is not supported for aligning prosthetic axes.");
                                // Matrix4.Zero is returned here instead of Identity.
                                return Matrix4.Zero;
                            }
                            pivotPoint = implant.GetCenter();
                            break;

                        case ImplantAlignmentTypeParameter.PivotPointIsReferencePoint:
                            // The setting picks the top reference point; otherwise the implant's
                            // own reference point is used.
                            if (DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.UseTopReferencePointAsPivotPointForParallelizationAroundPivotPoint)
                                pivotPoint = referenceOnTop.Value;
                            else
                                pivotPoint = referenceOnBottom.Value;
                            break;

                        default:
                            if (Debugger.IsAttached)
                            {
                                throw new Exception("Unsupported alignment parameter when parallelizing implant axis to axis of other implant: " + pivotPointParameter.ToString());
                            }
                            return Matrix4.Zero;
                    }
                    #endregion

                    // The pitch/yaw path is used only when the prosthetic axis is being aligned,
                    // the implant's insertion direction differs from its top part's prosthetic
                    // axis, and the setting does not turn it off.
                    if (!DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.SuppressOptimizedParallelizationCalculationForParallelizingProstheticDirection && alignProstheticAxis && ImplantPlanningHelper.ImplantInsertionDirectionDiffersFromTopPartProstheticAxis(implant))
                    {
                        // When the implant axis already points along the target, or exactly
                        // against it, the projection below would fail, so a plain roll-then-align
                        // is used instead.
                        if (axisOnBottom.Value.isAlmostEqual(desiredTargetAxis.GetNormalized()) || axisOnBottom.Value.isAlmostEqual(-desiredTargetAxis.GetNormalized()))
                        {
                            // The offset is in degrees and is turned into radians; for example, 90
                            // gives π/2 around the axis axisOnTop − desiredTargetAxis.
                            Matrix4 rollTransformation = Matrix4.Rotation(axisOnTop.Value - desiredTargetAxis, offset / 180 * Math.PI, pivotPoint);
                            Matrix4 alignAxisTransformation = Matrix4.Rotation(axisOnTop.Value, desiredTargetAxis, pivotPoint);
                            mOffset = alignAxisTransformation * rollTransformation;
                        }
                        else
                        {
                            // Both axes are projected onto the plane through the implant's
                            // reference point that is normal to the implant axis. The pitch turns
                            // the projected prosthetic axis onto the projected target, and the yaw
                            // then turns the pitched prosthetic axis onto the full target about
                            // the pivot.
                            CPlane plane = new CPlane(axisOnBottom.Value, referenceOnBottom.Value);

                            Vec3 projectedProstheticAxischanged = plane.projectVector(axisOnTop.Value);
                            Vec3 projectedProstheticAxischanged2 = projectedProstheticAxischanged.GetNormalized();

                            Vec3 projecteddesiredTargetAxis = plane.projectVector(desiredTargetAxis);
                            Vec3 projecteddesiredTargetAxis2 = projecteddesiredTargetAxis.GetNormalized();

                            Matrix4 pitch = Matrix4.Rotation(projectedProstheticAxischanged2, projecteddesiredTargetAxis2, referenceOnBottom.Value);
                            Matrix4 yaw = Matrix4.Rotation(pitch.MultDirMatrix(axisOnTop.Value), desiredTargetAxis, pivotPoint);
                            mOffset = pitch * yaw;
                            
                        }
                    }
                    else
                    {
                        // The roll axis is the difference between the current top axis and the
                        // target.
                        Vec3 desiredImplantAxis2 = axisOnTop.Value - desiredTargetAxis;
                        // When top and target are equal the difference is zero and cannot be a
                        // rotation axis, so the implant's second axis is used instead.
                        if (desiredImplantAxis2.isZeroVector)
                            desiredImplantAxis2 = axisOnTop.Value - secondAxisOnBottom.GetValueOrDefault();
                        
                        Matrix4 rollTransformation = Matrix4.Rotation(desiredImplantAxis2, offset / 180 * Math.PI, pivotPoint);

                        // The top axis is rotated onto the target about the pivot and combined
                        // with the roll.
                        Matrix4 alignAxisTransformation = Matrix4.Rotation(axisOnTop.Value, desiredTargetAxis, pivotPoint);
                        mOffset = alignAxisTransformation * rollTransformation;
                    }
                }
            }

            return mOffset;
        }

        /// <summary>
        /// Aligns each implant in ImplantsToProcess by the alignment type given for it, then
        /// refreshes views once and runs one collision pass for all of them.
        /// </summary>
        public void AlignImplants(ImplantAlignmentParameterSet parameterSet)
        {
            if (parameterSet != null && parameterSet.ImplantsToProcess != null && parameterSet.ImplantsToProcess.Count != 0 &&
                (parameterSet.ReferenceImplant == null || !parameterSet.ImplantsToProcess.ContainsKey(parameterSet.ReferenceImplant)
                || !parameterSet.AlignmentAxis.isNaN_Or_Infinity || parameterSet.AlignmentPlane.isValid()))
            {
                // Debugger-only check that neither the reference nor any implant being aligned is
                // a copy shown in a secondary view.
                if (Debugger.IsAttached)
                {
                    if (DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(parameterSet.ReferenceImplant) != null)
                        throw new Exception("Do not align implants to planning implants of secondary views. Use primary implant instead.");

                    foreach (PlanningImplant currentImplantToTest in parameterSet.ImplantsToProcess.Keys)
                    {
                        if (DentalHelperLib.ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(currentImplantToTest) != null)
                            throw new Exception("Do not align implants of secondary views. Align primary implant instead.");
                    }
                }

                foreach (PlanningImplant implantToBeAligned in parameterSet.ImplantsToProcess.Keys)
                {
                    // Each implant's data is backed up before it is transformed.
                    implantToBeAligned.Backup_StoreData(true);

                    ImplantAlignmentType type = parameterSet.ImplantsToProcess[implantToBeAligned];

                    switch (type)
                    {
                        // All these types turn an implant's axis parallel to an axis taken from
                        // ReferenceImplant.
                        case ImplantAlignmentType.ParallelizeImplantAxisToImplantAxisIn3D:
                        case ImplantAlignmentType.ParallelizeProstheticAxisToProstheticAxisIn3D:
                        case ImplantAlignmentType.ParallelizeImplantAxisToProstheticAxisIn3D:
                        case ImplantAlignmentType.ParallelizeProstheticAxisToImplantAxisIn3D:

                        case ImplantAlignmentType.ParallelizeImplantAxisToAngulatedAxisIn3D:
                        case ImplantAlignmentType.ParallelizeProstheticAxisToAngulatedAxisIn3D:
                        case ImplantAlignmentType.ParallelizeAngulatedAxisToAngulatedAxisIn3D:
                        case ImplantAlignmentType.ParallelizeAngulatedAxisToProstheticAxisIn3D:
                        case ImplantAlignmentType.ParallelizeAngulatedAxisToImplantAxisIn3D:
                        {
                            PlanningImplant referenceImplant = parameterSet.ReferenceImplant;
                            // A missing reference implant returns at once, so the remaining
                            // implants and the final view and collision updates are skipped.
                            if (referenceImplant == null)
                            {
                                if (Debugger.IsAttached)
                                    throw new Exception("An implant is required to align other implants to it when using alignment type " + type.ToString() + ".");
                                return;
                            }

                            Vec3? currentAxis = null;
                            // The target axis is taken from the reference: its top library part
                            // without angulation for prosthetic targets, with angulation for
                            // angulated targets, and its current implant axis otherwise.
                            switch (type)
                            {
                                case ImplantAlignmentType.ParallelizeProstheticAxisToProstheticAxisIn3D:
                                case ImplantAlignmentType.ParallelizeImplantAxisToProstheticAxisIn3D:
                                case ImplantAlignmentType.ParallelizeAngulatedAxisToProstheticAxisIn3D:
                                    ImplantPlanningHelper.GetReferenceAxisOcclusalOfTopLibraryPart(referenceImplant.Tooth, ref currentAxis, false);
                                    break;

                                case ImplantAlignmentType.ParallelizeAngulatedAxisToAngulatedAxisIn3D:
                                case ImplantAlignmentType.ParallelizeImplantAxisToAngulatedAxisIn3D:
                                case ImplantAlignmentType.ParallelizeProstheticAxisToAngulatedAxisIn3D:
                                    ImplantPlanningHelper.GetReferenceAxisOcclusalOfTopLibraryPart(referenceImplant.Tooth, ref currentAxis, true);
                                    break;

                                default:
                                    ImplantPlanningHelper.GetReferenceAxisOcclusalForCurrentPosition(referenceImplant.Tooth, false, ToothPartType.ImplantForImplantPlanning, out currentAxis);
                                    break;
                            }


                            if (currentAxis != null)
                            {
                                // The first word of the type name tells which axis of the moved
                                // implant is aligned: angulated or prosthetic; a plain implant
                                // axis leaves both flags false.
                                bool angulatedImplant = type == ImplantAlignmentType.ParallelizeAngulatedAxisToAngulatedAxisIn3D || type == ImplantAlignmentType.ParallelizeAngulatedAxisToImplantAxisIn3D || type == ImplantAlignmentType.ParallelizeAngulatedAxisToProstheticAxisIn3D;
                                bool alignProstheticAxis = type == ImplantAlignmentType.ParallelizeProstheticAxisToProstheticAxisIn3D || type == ImplantAlignmentType.ParallelizeProstheticAxisToAngulatedAxisIn3D || type == ImplantAlignmentType.ParallelizeProstheticAxisToImplantAxisIn3D;

                                // With no entry in ImplantOffsets the roll offset is 0 degrees.
                                double offset = 0;
                                if (parameterSet.ImplantOffsets != null && parameterSet.ImplantOffsets.ContainsKey(implantToBeAligned))
                                    offset = parameterSet.ImplantOffsets[implantToBeAligned];

                                ImplantAlignmentTypeParameter pivotPoint = parameterSet.AlignmentParameter;

                                Matrix4 transformation = GetOptimizedAlignmentTransformationForImplantConstruction(implantToBeAligned, currentAxis.Value, alignProstheticAxis, pivotPoint, angulatedImplant, offset);

                                DentalHelperLib.ImplantPlanningHelper.TransformImplantAndSleeveExplicitly(implantToBeAligned, transformation);
                            }
       
                            break;
                        }

                        // These types align to parameterSet.AlignmentAxis, which must be finite
                        // and non-zero; otherwise the whole loop returns.
                        case ImplantAlignmentType.ParallelizeImplantAxisToGivenAxis:
                        case ImplantAlignmentType.ParallelizeProstheticAxisToGivenAxis:
                        case ImplantAlignmentType.ParallelizeAngulatedAxisToGivenAxis:
                        {
                            if (parameterSet.AlignmentAxis.isNaN_Or_Infinity || parameterSet.AlignmentAxis.isZeroVector)
                            {
                                if (Debugger.IsAttached)
                                    throw new Exception("An axis is required to align other implants to it when using alignment type " + type.ToString() + ".");
                                return;
                            }

                            // The pivot starts as NaN; when the reference coordinate system cannot
                            // be read it stays NaN and this implant is left untouched.
                            Vec3 pivotPoint = Vec3.NaN;
                            switch (parameterSet.AlignmentParameter)
                            {
                                case ImplantAlignmentTypeParameter.PivotPointImplantCenter:
                                    pivotPoint = implantToBeAligned.GetCenter();
                                    break;

                                case ImplantAlignmentTypeParameter.PivotPointIsReferencePoint:
                                    Vec3? implantHead;
                                    Vec3? implantAxis;
                                    Vec3? implantBottom;
                                    // The third out value of the reference coordinate system
                                    // serves as the pivot.
                                    if (ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implantToBeAligned.Tooth, false, ToothPartType.ImplantForImplantPlanning, out implantHead, out implantAxis, out implantBottom))
                                        pivotPoint = implantBottom.Value;
                                    break;

                                default:
                                    if (Debugger.IsAttached) throw new Exception("When parallelizing implants, define correct type of pivot point.");
                                    return;
                            }
                            if (!pivotPoint.isNaN_Or_Infinity)
                            {
                                double offset = 0;
                                if (parameterSet.ImplantOffsets != null && parameterSet.ImplantOffsets.ContainsKey(implantToBeAligned))
                                    offset = parameterSet.ImplantOffsets[implantToBeAligned];


                                Vec3 alignmentAxis;
                                         // When aligning to a reference object, lower-jaw implants
                                         // get the axis negated, so upper and lower implants point
                                         // towards each other.
                                         if (parameterSet.alignToReferenceObject && implantToBeAligned.IsLower == true)
		                                   alignmentAxis = -parameterSet.AlignmentAxis;
		                                 else
		                                   alignmentAxis = parameterSet.AlignmentAxis;			
                                bool angulatedImplant = type == ImplantAlignmentType.ParallelizeAngulatedAxisToGivenAxis;
		                        ImplantAlignmentTypeParameter param = parameterSet.AlignmentParameter;
                                bool alignProstheticAxis = type == ImplantAlignmentType.ParallelizeProstheticAxisToGivenAxis;
                                Matrix4 transformation = GetOptimizedAlignmentTransformationForImplantConstruction(implantToBeAligned, alignmentAxis, alignProstheticAxis, param, angulatedImplant, offset);

                                DentalHelperLib.ImplantPlanningHelper.TransformImplantAndSleeveExplicitly(implantToBeAligned, transformation);
                            }
                            break;
                        }

                        // Mirrors the reference implant's axis across the plane whose normal is
                        // JawAxisLeft, using a − 2(a·n)n, and turns this implant's axis onto the
                        // result about its centre. For a=(1,0,1) and n=(1,0,0): dot 1, step
                        // (2,0,0), mirrored (−1,0,1). This is a true reflection only when
                        // JawAxisLeft has unit length.
                        case ImplantAlignmentType.MirrorSync:
                        {
                            Vec3? currentAxis = null;
                            Vec3? currentSecondAxis = null;
                            Vec3? currentReferencePoint = null;
                            ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implantToBeAligned.Tooth, false, ToothPartType.ImplantForImplantPlanning, out currentAxis, out currentSecondAxis, out currentReferencePoint);

                            Vec3? referenceAxis = null;
                            Vec3? referenceSecondAxis = null;
                            Vec3? referenceReferencePoint = null;
                            ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(parameterSet.ReferenceImplant.Tooth, false, ToothPartType.ImplantForImplantPlanning,
                                out referenceAxis, out referenceSecondAxis, out referenceReferencePoint);
                            
                            double dotProduct = referenceAxis.GetValueOrDefault().Dot(this.GetJaw().ImplantPlanningData.JawAxisLeft);

                            Vec3 reverseStep = this.GetJaw().ImplantPlanningData.JawAxisLeft * 2d * dotProduct;

                            Vec3 mirroredAxis = referenceAxis.GetValueOrDefault() - reverseStep;
                            Vec3 pivotPoint = implantToBeAligned.GetCenter();
                            Matrix4 mirror = Matrix4.Rotation(currentAxis.GetValueOrDefault(), mirroredAxis, pivotPoint);
                            DentalHelperLib.ImplantPlanningHelper.TransformImplantAndSleeveExplicitly(implantToBeAligned, mirror);
                            break;
                        }

                        // Moves the implant so that a point at the selected bone height offset
                        // along its occlusal axis lies on AlignmentPlane, then moves it further
                        // along the plane normal by the optional offset.
                        case ImplantAlignmentType.AlignTop:
                        {
                            CPlane plane = parameterSet.AlignmentPlane;

                            Matrix4? implantMatrix = ((ViewerObject)implantToBeAligned).GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
                            Matrix4 implantMatrixOnLoad = implantMatrix.GetValueOrDefault();
                            Matrix4 implantMatrixToWorld = ((ViewerObject)implantToBeAligned).MatrixToWorld;
                            // The offset point is given in file-load coordinates, so the file-load
                            // matrix and the world matrix are combined before it is turned into
                            // world space.
                            Matrix4 combinedImplantMatrix = implantMatrixOnLoad * implantMatrixToWorld;
                            double? selectedBoneHeightOffset = implantToBeAligned.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedBoneHeightOffset;
                            // A missing bone height offset counts as 0, so the implant's local
                            // origin is projected onto the plane.
                            double boneHeightOffset = selectedBoneHeightOffset ?? 0;
                            Vec3 localOffset = (implantToBeAligned.Tooth.ImplantConfigs.ImplantForImplantPlanningConfig.SelectedAxisOcclusal * boneHeightOffset);
                            Vec3 worldOffset = combinedImplantMatrix * localOffset;
                            // The translation is the difference between the projected point and
                            // the point itself, so the point ends up exactly on the plane.
                            Matrix4 transformation = Matrix4.Translation(plane.projectPoint(worldOffset) - worldOffset);
                            DentalHelperLib.ImplantPlanningHelper.TransformImplantAndSleeveExplicitly(implantToBeAligned, transformation);

                            Vec3? axisUp;
                            Vec3? secondAxis;
                            Vec3? referencePoint;
                            ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implantToBeAligned.Tooth, false, ToothPartType.ImplantForImplantPlanning,
                               out axisUp, out secondAxis, out referencePoint);

                            double flipDirection = 1;
                            // When the plane normal points more than 90° away from the implant's
                            // up axis, the offset is negated, so a positive offset always moves
                            // along the implant's up side. For example, at 120° an offset of 0.5
                            // moves −0.5 along the normal.
                            if (plane.Normal.CalculateInnerAngleInDegree(axisUp.GetValueOrDefault()) > 90)
                                flipDirection = -1;

                            if (parameterSet.ImplantOffsets != null && parameterSet.ImplantOffsets.ContainsKey(implantToBeAligned))
                            {
                                double offset = parameterSet.ImplantOffsets[implantToBeAligned];
                         
                                Matrix4 alignAxisTransformation =
                                    Matrix4.Translation(plane.Normal.GetNormalized() * flipDirection * offset); 
                                    
                                DentalHelperLib.ImplantPlanningHelper.TransformImplantAndSleeveExplicitly(implantToBeAligned, alignAxisTransformation);
                                
                            }
                            break;
                        }


                        // Unlike the other checks in this method, an unknown type throws even
                        // without a debugger.
                        default:
                            String io = type.ToString();
                            throw new Exception("Unsupported AlignmentType when aligning implants: " + io);
                    }

                    // Per implant: panorama copies, text label and primary direction object follow
                    // the new position.
                    UpdatePanoramaMappedImplantAndSuperstructureMeshes(implantToBeAligned, false, false);
                    DentalHelperLib.ImplantPlanningHelper.UpdateImplantTextObject(implantToBeAligned, true);
                    ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(implantToBeAligned);
                }
                // Secondary direction objects and collision colouring are updated once after all
                // implants have moved, not once per implant.
                ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
                var scene = GetScene();
                var jaw = GetJaw();
                CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
                var jaw2 = GetJaw();
                CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision, jaw2);

                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    view.UpdateImplantFocus(true, true);
            }
        }
        #endregion
        #region BackupCurrentImplantConfigurations: Optimize Undo/Redo performance to backup configurations

        public void BackupCurrentImplantConfigurations()
        {
            // New dictionaries are made so that the ContainsKey guards in the Backup methods do
            // not skip any tooth and the current state is captured fresh.
            m_ConfigBackups = new Dictionary<int, List<ImplantConfigSet>>();
            m_JawTeethSetupBackup = new Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>>();

            m_SurgicalGuideConfigurationBackup.Clear();

            BackupImplantConfigSetup();
            BackupTeethSetup();
            BackupSurgicalGuideConfigSetup();
        }
        #endregion        
        #region UndoAction, CreateImplant, CreateAbutment, CreateTitanBase, etc ...
        /// <summary>
        /// Reverts all changes of this processor to the state before it was started:
        /// teeth, implants, configurations, surgical guide setup, safety distances and inspection mode state.
        /// </summary>
        public override void UndoAction()
        {
           
            #region handle teeth/implants/templates

            // In locked mode the teeth, implants and attachments below are left alone.
            if(!LockInvasivePartsModificationMode)
            {       

                #region remove templates that are not available through backup

                // Planned teeth missing from the teeth backup were added during this session and
                // are removed from the jaw. Teeth whose backed-up implant type is not a planning
                // type lose their nerve parts.
                foreach (Tooth currentTooth in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
                {
                    // ignore teeth that do not exist in this jaw
                    if (currentTooth == null)
                        continue;

                    if (m_JawTeethSetupBackup == null)
                        continue;

                    if (!m_JawTeethSetupBackup.ContainsKey(currentTooth))
                    {
                        GetJaw().RemoveTooth(currentTooth);
                        continue;
                    }

                    // Remove nerve parts
                    if (!ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(m_JawTeethSetupBackup[currentTooth].Key.Value))
                    {
                        currentTooth.RemoveParts(ToothPartTypeCollection.ImplantPlanningNerveToothParts);
                        continue;
                    }
                }

                #endregion

               
                #region restore teeth and remove implants that were added in this processor

                // Teeth in the backup that the jaw has lost are added back, both to the jaw and to
                // this processor's Teeth list.
                foreach (Tooth toothKey in m_JawTeethSetupBackup.Keys)
                {
                    if (toothKey != null && m_JawTeethSetupBackup != null && !GetJaw().Teeth.Contains(toothKey))
                        GetJaw().AddTooth(toothKey);

                    if (!Teeth.Contains(toothKey))
                    {
                        // The list is read, extended and assigned back, so the Teeth setter runs.
                        List<Tooth> newTeeth = Teeth;
                        newTeeth.Add(toothKey);
                        Teeth = newTeeth;
                    }
                }

                // An implant on a tooth without a non-empty config backup was created in this
                // session and is deleted.
                foreach (Tooth t in ApplicableTeeth)
                {
                    if (ImplantPlanningHelper.HasImplant(t) && !ToothHasBackup(t))
                    {
                        #region remove implant

                        // A one-element list, because the delete manager takes a list.
                        List<PlanningImplant> implantToDelete = new List<PlanningImplant>(Enumerable.Repeat((PlanningImplant)t[ToothPartType.ImplantForImplantPlanning], 1));

                        DeleteImplantsWithDeleteImplantManager(implantToDelete);

                        #endregion
                    }
                }

                #endregion

                #region recalculate attached parts of planning implants

                // attach/deattach parts that may have been removed/deattached manually
                foreach (PlanningImplant planningImplant in ApplicableImplants)
                {
                    // Parts the user removed or detached by hand are attached or detached again to
                    // match each implant's configuration.
                    planningImplant.AttachOrDeattachPartsPotentiallyRemovedOrRemaining(true);
                }

                #endregion
            }

            #endregion

            #region Anchorpin restoration

            // The line and everything attached to it are detached from each anchor pin; the
            // fixation map further down decides what gets attached again.
            foreach (AnchorPin pin in ImplantPlanningHelper.AnchorPins)
            {

                    ToothPart pinAxis = pin.GetAssociatedPartOfType(ToothPartType.AnchorPinLine);

                    if (pinAxis != null)
                    {
                        // Deattach the parts attached to the pin axis and the pin axis itself
                        foreach (var child in pinAxis.ChildObjectsRecursiveInAnyViewer)
                        {
                            pinAxis.DeattachViewerObject(child);
                        }
                        pin.DeattachViewerObject(pinAxis);
                    }
                
            }
            #endregion



            #region Only necessary when backups exist

            // The base undo runs only when some tooth got an entry in the config backup, even an
            // empty one; that is the case whenever a planned tooth existed when the backup was
            // taken.
            if (m_ConfigBackups.Count > 0)
            {
                base.UndoAction();
            }

            #endregion

            #region reattach/deattach FixationParts
            // Each fixation part found on an applicable tooth goes back to the parent recorded in
            // PrepareAction; fixations not in the map stay detached.
            if (FixationParentChildBackup != null)
            {
                foreach (var tooth in this.ApplicableTeeth)
                {
                    foreach (ToothPart part in tooth.GetPartsOfTypes(ToothPartTypeCollection.FixationParts))
                    {
                        if (FixationParentChildBackup.ContainsKey(part))
                            FixationParentChildBackup[part].AttachViewerObject(part);
                        
                    }
                }
                // The map is emptied and dropped, so a second undo in the same session skips this
                // block.
                FixationParentChildBackup.Clear();
                FixationParentChildBackup = null;
            }
            #endregion

            #region RestoreImplantConfigSetup

            if (!LockInvasivePartsModificationMode)
            {

                // Implant configurations are restored before the teeth types, both only outside
                // locked mode.
                RestoreImplantConfigSetup();

                RestoreTeethSetup();
            }

            #endregion

            // The ApplicableTeeth cache is flushed after teeth were added, removed or retyped, so
            // the later loops see the restored set.
            ApplicableTeethFlushCache();

            // Surgical guide configuration is restored even in locked mode.
            RestoreSurgicalGuideConfigSetup();

            // Restore safety distance because it would be tedious to make it rework with Undo/Redo support
            GetJaw().ImplantPlanningData.SafetyDistanceInvasiveParts = m_safetyDistanceImplantBackupAtProcessorStart;
            // Both distances go back to the values captured in PrepareAction, because changing
            // them registered no undo steps.
            GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins = m_safetyDistanceAnchorPinBackupAtProcessorStart;

            CurrentInspectionModeState = m_currentInspectionModeStateAtProcessorStart;

            // Secondary views are resynchronised before collision hulls, directions and panorama
            // copies are rebuilt from the restored parts.
            ImplantPlanningHelper.ResynchronizeToothPartsInOpenedSecondaryViews();

            // Every tooth of the jaw gets its collision hull and safety distance object rebuilt,
            // not only the applicable ones.
            foreach (Tooth tooth in GetJaw().Teeth)
                UpdateImplantCollisionHullAndSafetyDistanceObject(tooth);

            // Anchor pins get the same rebuild through their own safety distance and hull objects.
            foreach (AnchorPin pin in ImplantPlanningHelper.AnchorPins)
            {  
                AnchorPinSafetyDistanceObject safetyDistanceObject = pin.SafetyDistanceObject;
                ViewerObject collisionHullObject = pin.CollisionHullObject_InternalForCollisionDetection;
                ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(pin, collisionHullObject, safetyDistanceObject);
            }


            // remove dispensable implant directions (the ones not for implants)
            CheckAndUpdateImplantDirectionsAndRemoveDispensableOnes();

            #region Sync focus with first available implant
            // Focus moves to the implant of the first applicable tooth whose implant is not
            // disposed, and that implant's copy in each view is refreshed.
            foreach (Tooth currentTooth in ApplicableTeeth)
            {
                if (ImplantPlanningHelper.HasImplant(currentTooth)
                    && !currentTooth.GetPartByType(ToothPartType.ImplantForImplantPlanning).IsDisposedViewerObject)
                {
                    ImplantPlanningHelper.FocusedImplant = (PlanningImplant) currentTooth.GetPartByType(ToothPartType.ImplantForImplantPlanning);

                    foreach (ImplantPlanningView implantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        ToothPart secondaryImplant = implantPlanningView.GetSecondary(ImplantPlanningHelper.FocusedImplant) as ToothPart;

                        if (secondaryImplant != null)
                            secondaryImplant.Refresh(true, false, true, true);
                    }

                    break;
                }
            }
            #endregion

            #region UpdateImplantFocusView in all open views
            // If nothing valid got focus, because there was no focused implant or it is disposed
            // or has no tooth, an arbitrary planning part is chosen.
            if (ImplantPlanningHelper.FocusedImplant == null 
                || (ImplantPlanningHelper.FocusedImplant != null 
                && (ImplantPlanningHelper.FocusedImplant.IsDisposedViewerObject || ImplantPlanningHelper.FocusedImplant.Tooth == null)))
            {
                ImplantPlanningHelper.FocusedImplant = ImplantPlanningHelper.GetArbitraryImplantPlanningPartToFocus();
            }
            #endregion

            // Listeners are told about the changed conditions before parts are reattached and
            // views refreshed.
            ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);

            ReattachToothPartsToPlanningImplants();

            ReattachToothPartsToSleeve();

            ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();

            ImplantPlanningHelper.UpdateImplantTextObjects();

            ImplantPlanningHelper.UpdateAnchorPinTextObjects();

            // The true argument copies the source mesh before mapping, so panorama copies are
            // rebuilt from the restored meshes.
            foreach (PlanningImplant implant in ApplicableImplants)
            {
                UpdatePanoramaMappedImplantAndSuperstructureMeshes(implant, false, true);
            }

            foreach (AnchorPin pin in ImplantPlanningHelper.AnchorPins)
            {
                UpdatePanoramaMappedAnchorPinMeshes(pin, false, true);
            }

            var scene = GetScene();
            var jaw = GetJaw();
            // Collision colouring runs for invasive and non-invasive parts, and only after it the
            // accepted-collision backup from PrepareAction is put back.
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
            var jaw2 = GetJaw();
            CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision, jaw2);
            CollisionDetection.RestoreAcceptedCollisionsBackup();
        }
        #endregion

        #region CheckAndUpdateImplantDirectionsAndRemoveDispensableOnes
        public void CheckAndUpdateImplantDirectionsAndRemoveDispensableOnes()
        {
            // Brings the direction objects in line with the current implants: updates the ones
            // that still belong to an implant, removes the orphans and creates any missing ones.
            // Without a jaw it does nothing.
            if (GetJaw() != null)
            {
                // update the implant directions of existing implants and collect the ones whose implant no longer exists
                List<PlanningImplant> keysToRemove = new List<PlanningImplant>(new List<PlanningImplant>());
                // Orphans are gathered first and removed in a second loop, because removing keys
                // while enumerating a Dictionary throws InvalidOperationException.
                foreach (var plannedImplant in GetJaw().ImplantPlanningData.ImplantDirectionObjects.Keys)
                {
                    if (ImplantPlanningHelper.PlanningImplants.Contains(plannedImplant))
                    {
                        ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(plannedImplant);
                    }
                    else
                    {
                        keysToRemove.Add(plannedImplant);
                    }
                }
                foreach (PlanningImplant keyToRemove in keysToRemove)
                {
                    // first remove from viewer
                    if(keyToRemove.IsDisposedViewerObjectOrIsDisposalInProgress == false)
                    {
                        if (GetJaw().ImplantPlanningData.ImplantDirectionObjects[keyToRemove] != null && GetJaw().ImplantPlanningData.ImplantDirectionObjects[keyToRemove].Viewer != null)
                            GetJaw().ImplantPlanningData.ImplantDirectionObjects[keyToRemove].Viewer.RemoveObject(GetJaw().ImplantPlanningData.ImplantDirectionObjects[keyToRemove], true);
                    }
            
                    GetJaw().ImplantPlanningData.ImplantDirectionObjects.Remove(keyToRemove);
                }

                // now add new implant directions which do not have an association yet!
                foreach (PlanningImplant planningImplantNoDirection in ImplantPlanningHelper.PlanningImplants)
                {
                    // Implants without a direction object get one; CreateImplantDirectionObject
                    // adds it to the dictionary.
                    if (!GetJaw().ImplantPlanningData.ImplantDirectionObjects.ContainsKey(planningImplantNoDirection))
                        CreateImplantDirectionObject(planningImplantNoDirection);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns null without any change when the config has no library entry or no implant file
        /// name, or when the part could not be created.
        /// </summary>
        public PlanningImplant CreateImplantAndAdditionalParts(Tooth tooth, Vec3 location, Matrix4 orientation, ImplantConfig implantConfig)
        {
            PlanningImplant planningImplant = null;

            //only create a part if the tooth has an implant configuration with a valid implant mesh file
            if (implantConfig.SelectedLibraryEntry != null && !string.IsNullOrWhiteSpace(implantConfig.SelectedImplantForImplantPlanningFilename))
                planningImplant = CreatePlanningImplant(implantConfig, tooth);

            if (planningImplant == null)
                return null;

            // apply orientation and position correctly after updating part
            Matrix4 transformation;
            // The centre is read before the world matrix is set. The new matrix combines a
            // translation from that centre to the clicked location with the requested orientation.
            Vec3 centerOfImplant = planningImplant.GetCenter();
            transformation = Matrix4.Translation(location - centerOfImplant) * orientation;
            planningImplant.MatrixToWorld = transformation;
            // The clicked location is stored on the implant as well.
            planningImplant.ImplantClickPoint = location;

            #region Undo/Redo

            // The implant is registered with the undo entry of CurrentTooth, not of the tooth
            // argument; with no current tooth or no entry it is not registered.
            if (UndoRedoControlInformationOfCurrentTooth != null)
                UndoRedoControlInformationOfCurrentTooth.AddPart(planningImplant, false);

            #endregion

            #region update ImplantDummy

            // The dummy is rebuilt only after the implant exists, because UpdateImplantDummy reads
            // it from the tooth.
            UpdateImplantDummy(tooth);

            #endregion

            #region update safetyDistance & collision object

            UpdateImplantCollisionHullAndSafetyDistanceObject(tooth);

            #endregion

            ImplantPlanningHelper.UpdateImplantTextObject(planningImplant, true);

            UpdatePanoramaMappedImplantAndSuperstructureMeshes(planningImplant, false, false);

            // CreatePlanningImplant leaves the implant hidden; it is shown only after placement,
            // dummy, hull and panorama updates.
            planningImplant.Visible = true;

            return planningImplant;
        }

        /// <summary>
        /// A blank implant file name leaves the tooth as it is and returns null.
        /// </summary>
        public ToothPart ApplyImplantConfiguration(Tooth tooth, ImplantConfig newImplantConfig)
        {
            // only apply new configuration to the teeth if the new implantconfiguration is not empty
            if (!string.IsNullOrWhiteSpace(newImplantConfig.SelectedImplantForImplantPlanningFilename))
            {
                return ReplaceImplantConfig(tooth, newImplantConfig);
            }
            return null;
        }

        /// <summary>
        /// Only replaces an existing stock abutment: it needs a current abutment config, a library
        /// entry in the new config, a config that differs from the current one, and a non-blank
        /// file name. In any other case it returns null.
        /// </summary>
        public ToothPart ApplyAbutmentConfiguration(Tooth tooth, ImplantConfig newAbutmentConfig)
        {
            // only apply new configuration to the teeth if the new implantconfiguration is not empty
            if (tooth.ImplantConfigs.StockAbutmentConfig != null && 
                newAbutmentConfig.SelectedLibraryEntry != null && 
                !newAbutmentConfig.ConfigurationEquals(tooth.ImplantConfigs.StockAbutmentConfig))
                if (!string.IsNullOrWhiteSpace(newAbutmentConfig.SelectedStockAbutmentFileName))
                {
                    return ReplaceAbutmentConfig(tooth, newAbutmentConfig);
                }
            return null;
        }

        /// <summary>
        /// Same rules as ApplyAbutmentConfiguration, checked against AbutmentInterfaceConfig and
        /// SelectedInterfaceFilename.
        /// </summary>
        public ToothPart ApplyTitanBaseConfiguration(Tooth tooth, ImplantConfig newTitanBaseConfig)
        {
            // only apply new configuration to the teeth if the new implantconfiguration is not empty
            if (tooth.ImplantConfigs.AbutmentInterfaceConfig != null &&
                newTitanBaseConfig.SelectedLibraryEntry != null &&
                !newTitanBaseConfig.ConfigurationEquals(tooth.ImplantConfigs.AbutmentInterfaceConfig))
                if (!string.IsNullOrWhiteSpace(newTitanBaseConfig.SelectedInterfaceFilename))
                {
                    return ReplaceTiBaseConfig(tooth, newTitanBaseConfig);
                }

            return null;
        }


        /// <summary>
        /// The library manager first loads a plain implant part into the tooth. That part is then
        /// wrapped in a PlanningImplant, which takes its slot and config link, and the plain part
        /// is taken out of the scene.
        /// </summary>
        public PlanningImplant CreatePlanningImplant(ImplantConfig implantConfig, Tooth tooth)
        {
            PlanningImplant planningImplant = null;

            ImplantLibraryManager engine = ImplantLibraryManager.Instance;

            engine.AddImplantConfigToToothAndSceneAndCheckSetup(implantConfig, ToothPartType.ImplantForImplantPlanning, tooth, GetScene());

            ToothPart implantPart = tooth.GetPartByType(ToothPartType.ImplantForImplantPlanning);
            if (implantPart != null)
            {
                planningImplant = new PlanningImplant(implantPart, GetScene());

                planningImplant.SetTexture(2, false, null);
                // The occlusal and mesial axes start as the Z and X axes.
                planningImplant.AxisOcclusal = Vec3.AxisZ;
                planningImplant.AxisMesial = Vec3.AxisX;

                // Kept hidden; CreateImplantAndAdditionalParts shows it once it is placed.
                planningImplant.Visible = false;

                #region Undo/Redo event

                // Mesh changes of the new implant now reach UndoImplant_OnMeshChanged, which acts
                // only right after an undo or redo.
                planningImplant.OnMeshChanged += new OnMeshChangedEvent(UndoImplant_OnMeshChanged);

                #endregion

                // The plain part is removed and the PlanningImplant added in its place, and the
                // config set is pointed at the wrapper so later restores find it.
                tooth.RemovePart(implantPart);
                tooth.AddPart(planningImplant);
                tooth.ImplantConfigSetup.ImplantSet.ToothPartLoadedFromThisConfig = planningImplant;

                ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(planningImplant,true);

                // Each new implant gets a drilling channel and a visible direction object at once.
                ImplantPlanningUtilities.CreateDrillingChannelForImplant(planningImplant);

                CreateImplantDirectionObject(planningImplant).Visible = true;
            }

            GetScene().RemoveObject(implantPart, true);

            // Every open planning view gets a secondary copy of the new implant.
            foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                view.AddObject(planningImplant);

            // An implant mount loaded by the library manager is attached so it moves with the
            // implant.
            ToothPart implantMount = tooth.GetPartByType(ToothPartType.ImplantMount);
            if (implantMount != null)
            {
                planningImplant.AttachViewerObjectToPlanningImplant(implantMount);
            }                      

            return planningImplant;
        }

        public CanvasObject CreateImplantDirectionObject(PlanningImplant implant)
        {
            if (implant == null)
                return null;

            // The direction object is stored in the jaw's ImplantDirectionObjects and attached to
            // the implant. Dictionary.Add throws when the implant already has one, so only call
            // this for implants missing from that dictionary.
            CanvasObject implantDirection = ImplantPlanningHelper.CreateImplantDirection(GetScene(), GetJaw(), implant);
            
            GetJaw().ImplantPlanningData.ImplantDirectionObjects.Add(implant, implantDirection);
            ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(implant);
            implant.AttachViewerObjectToPlanningImplant(implantDirection);

            return implantDirection;
        }

        /// <summary>
        /// Loads the abutment through the library manager, attaches it and its mount to pimp, and
        /// adds the abutment to every open view. pimp must be set whenever the tooth ends up with
        /// an abutment.
        /// </summary>
        public ToothPart CreateAbutment(ImplantConfig abutmentConfig, Tooth tooth, PlanningImplant pimp)
        {
            ImplantLibraryManager engine = ImplantLibraryManager.Instance;

            engine.AddImplantConfigToToothAndSceneAndCheckSetup(abutmentConfig, ToothPartType.Abutment, tooth, GetScene());

            ToothPart abutmentMeshPart = tooth.GetPartByType(ToothPartType.Abutment);
            if (abutmentMeshPart != null)
            {
                pimp.AttachViewerObjectToPlanningImplant(abutmentMeshPart);

                ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(abutmentMeshPart,true);
                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    view.AddObject(abutmentMeshPart);
            }

            ToothPart abutmentMountPart = tooth.GetPartByType(ToothPartType.AbutmentMount);
            if (abutmentMountPart != null)
            {
                pimp.AttachViewerObjectToPlanningImplant(abutmentMountPart);
            }

            return abutmentMeshPart;
        }

        /// <summary>
        /// Loads the titanium base through the library manager, attaches it and the implant mount
        /// to pimp, and adds the base to every open view.
        /// </summary>
        public ToothPart CreateTitanBase(ImplantConfig tiBaseConfig, Tooth tooth, PlanningImplant pimp)
        {
            ImplantLibraryManager engine = ImplantLibraryManager.Instance;

            engine.AddImplantConfigToToothAndSceneAndCheckSetup(tiBaseConfig, ToothPartType.AbutmentInterface, tooth, GetScene());

            ToothPart interfacePart = tooth.GetPartByType(ToothPartType.AbutmentInterface);
            if (interfacePart != null)
            {
                   // Full opacity, unless the config is marked as not with interface but still
                   // names an interface file; that case is drawn at 0.5.
                   interfacePart.Opacity = 1.0d;
                   if (!tiBaseConfig.SelectedIsWithInterface && !string.IsNullOrEmpty(tiBaseConfig.SelectedInterfaceFilename))
                           interfacePart.Opacity = 0.5d;

                pimp.AttachViewerObjectToPlanningImplant(interfacePart);

                ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(interfacePart,true);
                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    view.AddObject(interfacePart);
                
                ToothPart interfaceMountPart = tooth.GetPartByType(ToothPartType.ImplantMount);
                if (interfaceMountPart != null)
                {
                    pimp.AttachViewerObjectToPlanningImplant(interfaceMountPart);
                }
            }
            return interfacePart;
        }

        /// <summary>
        /// Updates ImplantDummy in response to a new ImplantDummyConfig
        /// </summary>
        /// <param name="tooth"></param>
        public void UpdateImplantDummy(Tooth tooth)
        {
            if (tooth != null)
            {

                // The cast assumes the implant slot holds a PlanningImplant or null.
                PlanningImplant implantFormerPart = (PlanningImplant)tooth[ToothPartType.ImplantForImplantPlanning];

                // delete old implant dummy as it is not consistent to config anymore
                ToothPart implantDummyFormerPart = tooth[ToothPartType.DummyForImplantPlanning];
                // Any existing dummy is removed first, whether or not a new one is made below.
                if (implantDummyFormerPart != null)
                {
                    if(implantFormerPart != null)
                    {
                        // Deattach DummyForImplantPlanning before removing it so it won't be disposed twice
                        if (implantFormerPart.IsAttachedViewerObject(implantDummyFormerPart))
                            implantFormerPart.DeattachViewerObjectFromPlanningImplant(implantDummyFormerPart);
                    }

                    tooth.RemovePart(implantDummyFormerPart);
                }

                // if an implant for implant planning is set and a dummy implant is specified in the config, create the dummy
                if (implantFormerPart != null && implantFormerPart.IsDummySpecifiedInLibrary && tooth.ImplantConfigs != null && tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null)
                {
                    ToothPart implantDummyNewPart = null;
                    // If the cache is invalid, loading is retried with the valid config carried by
                    // the exception; without one no dummy is made. Other exceptions propagate.
                    try
                    {
                        // Try to load normal dummy with default dummy config
                        implantDummyNewPart = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.LoadImplantPartFromCompatibleImplantConfig(GetScene(), ToothPartType.DummyForImplantPlanning, tooth.ImplantConfigs.ImplantForImplantPlanningConfig, implantFormerPart);
                    }
                    catch (DentalConfig.Utils.FileUtils.CacheInvalidException ex)
                    {
                        if (ex.ValidConfig != null)
                        {
                            implantDummyNewPart = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.LoadImplantPartFromCompatibleImplantConfig(GetScene(), ToothPartType.DummyForImplantPlanning, ex.ValidConfig as ImplantConfig, implantFormerPart);
                        }
                    }
                    if (implantDummyNewPart != null)
                    {
                        // save to tooth
                        tooth.AddPart(implantDummyNewPart);

                        // attach to implant
                        implantFormerPart.AttachViewerObjectToPlanningImplant(implantDummyNewPart);

                        // The dummy takes no clicks, is drawn at 0.6 opacity and starts hidden.
                        implantDummyNewPart.IsMouseCollider = MouseColliderState.Off;
                        implantDummyNewPart.Opacity = 0.6;

                        // hide it on all screens
                        implantDummyNewPart.Visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the collision hull and the safety distance object of the planning implant of the tooth.
        /// The safety distance object is a volume object surrounding the collision hull (which is an 
        /// invisible (!) mesh for collision detection).
        /// </summary>
        /// <param name="tooth"></param>
        public void UpdateImplantCollisionHullAndSafetyDistanceObject(Tooth tooth)
        {
            // Rebuilds the implant's invisible collision hull and its safety distance volume,
            // makes sure every open view shows the volume, and sets the volume's iso level to the
            // jaw's invasive safety distance.
            if(tooth != null)
            {
                // Debugger-only check that the implant slot holds exactly a PlanningImplant.
                if (Debugger.IsAttached && tooth[ToothPartType.ImplantForImplantPlanning] != null && tooth[ToothPartType.ImplantForImplantPlanning].GetType().Equals(typeof(PlanningImplant)) == false)
                    throw new Exception("Tried to update implant collision hull and safety distance object for implant which is no PlanningImplant");

                PlanningImplant pimp = (PlanningImplant)tooth[ToothPartType.ImplantForImplantPlanning];

                if (pimp != null)
                {
                    ImplantPlanningSafetyDistanceObject safetyDistanceObject = pimp.SafetyDistanceObject;
                    ViewerObject collisionHullObject = pimp.CollisionHullObject_InternalForCollisionDetection;

                    ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(pimp, collisionHullObject, safetyDistanceObject);

                    // Make sure the safety distance object is shown in all opened views
                    foreach (ImplantPlanningView pjv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        // The volume is added only to views that lack a secondary copy, so
                        // repeated calls never add it twice.
                        if (pjv.GetSecondary(pimp.SafetyDistanceObject) == null)
                            pjv.AddObject(pimp.SafetyDistanceObject);
                    }

                    // The jaw distance is cast to float for the iso level; for example, 2.0
                    // becomes 2.0f.
                    float safetyDistance = (float)GetJaw().ImplantPlanningData.SafetyDistanceInvasiveParts;

                    ImplantPlanningUtilities.SetIsoLevelOfVolumeMesh(pimp.SafetyDistanceObject, safetyDistance);
                }
            }     
        }

        /// <summary>
        /// Replaces existent tibase configuration with a new one
        /// </summary>
        /// <param name="tooth"></param>
        /// <param name="newTiBaseConfig"></param>
        public ToothPart ReplaceTiBaseConfig(Tooth tooth, ImplantConfig newTiBaseConfig)
        {
            // The old part is read before the replacement. Visibility, opacity and view refresh
            // below are applied to that old part object; with no old part only the new part is
            // returned and no views are refreshed.
            ToothPart oldInterfacePart = tooth.GetPartByType(ToothPartType.AbutmentInterface);

            // Replace in Secondary- and also PrimaryView
            ToothPart newInterfacePart = ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(tooth, newTiBaseConfig, oldInterfacePart);
            
            if (oldInterfacePart != null)
            {
                oldInterfacePart.Visible = true;
                oldInterfacePart.Opacity = 1.0d;
                // Same opacity rule as CreateTitanBase: 0.5 when the config is not with interface
                // but names an interface file.
                if (!newTiBaseConfig.SelectedIsWithInterface && !string.IsNullOrEmpty(newTiBaseConfig.SelectedInterfaceFilename))
                    oldInterfacePart.Opacity = 0.5d;

                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ToothPart secondaryPart = view.GetSecondary(oldInterfacePart) as ToothPart;
                    if (secondaryPart != null)
                        secondaryPart.Refresh(true, false, true, true);
                }

                // Listeners are told once the views have been refreshed.
                ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
            }
            return newInterfacePart;
        }

        /// <summary>
        /// Replaces existent abutment configuration with a new one
        /// </summary>
        /// <param name="tooth"></param>
        /// <param name="newAbutmentConfig"></param>
        public ToothPart ReplaceAbutmentConfig(Tooth tooth, ImplantConfig newAbutmentConfig)
        {
            // Same flow as ReplaceTiBaseConfig without the opacity rule: the old part is read
            // first and is the one made visible and refreshed.
            ToothPart oldAbutmentPart = tooth.GetPartByType(ToothPartType.Abutment);

            // Replace in Secondary- and also PrimaryView
            ToothPart newAbutmentPart = ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(tooth, newAbutmentConfig, oldAbutmentPart);
            
            if (oldAbutmentPart != null)
            {
                oldAbutmentPart.Visible = true;

                foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ToothPart secondaryPart = view.GetSecondary(oldAbutmentPart) as ToothPart;
                    if (secondaryPart != null)
                        secondaryPart.Refresh(true, false, true, true);
                }

                ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
            }
            return newAbutmentPart;
        }

        /// <summary>
        /// Turns the implant about its reference point so its rotation marker points across the jaw
        /// ridge. Nothing happens when an input is missing, or when the tooth's sleeve has windows
        /// specified and can rotate.
        /// </summary>
        public void RotateImplantWithMarkerInMesialDirection(PlanningImplant implant, ImplantConfig implantConfig)
        {
            if (implant == null || implantConfig == null || implant.Jaw == null || implant.Jaw.ImplantPlanningData == null)
            {
                // Nothing to do
            }
            else if (implant.Tooth != null && implant.Tooth.SurgicalGuideConfiguration != null  && implant.Tooth.SurgicalGuideConfiguration.Sleeve != null && implant.Tooth.SurgicalGuideConfiguration.Sleeve.SleeveWindowsSpecified && implant.Tooth.SurgicalGuideConfiguration.Sleeve.CanRotate == true)
            {
                // Nothing to do because already correctly rotated
            }
            else
            {
                ImplantConfig implantConfigTop = implantConfig;

                // Calculate marker direction relative to implant center, but correctly transformed
                Vec3 markerDirection = implantConfigTop.SelectedRotationMarkerDirectionInSTLCoordinateSystem;
                // The reference point comes from the config, evaluated for this implant.
                Vec3 implantCenter = implantConfigTop.CalculateReferencePointForImplant(implant);
                Matrix4 implantMatrix = implant.MatrixToWorld;
                Matrix4 implantMatrixOnFileLoad = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad") ?? Matrix4.Zero;
                // The marker direction is stored in STL coordinates, so the file-load matrix and
                // the world matrix are combined to bring it into world space.
                Matrix4 completeImplantTransformation = implantMatrixOnFileLoad * implantMatrix;

                // A NaN or infinite marker or transform skips the rotation.
                if (!markerDirection.isNaN_Or_Infinity && !completeImplantTransformation.isNaN_Or_Infinity)
                {
                    markerDirection = completeImplantTransformation.MultDirMatrix(markerDirection);

                    if (implant.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null)
                    {
                        // The target direction is calculated by using the spline curve on the jaw ridge
                        int interpolationPoint = 0, renderPoint = 0;

                        // The nearest render point on the jaw ridge spline gives the local ridge
                        // tangent.
                        implant.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(implant.GetCenter(), ref interpolationPoint, ref renderPoint);
                        Vec3 splineTangent = implant.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(interpolationPoint, renderPoint);

                        // The cross product of the tangent and the implant's up axis is normal to
                        // both, so it points across the ridge.
                        Vec3 splineTangentSkew = splineTangent.Cross(implant.AxisUp);

                        Vec3 targetDirection = splineTangentSkew;


                        // Upper-jaw teeth use the opposite direction.
                        if (implant.Tooth.IsUpper.GetValueOrDefault() == true)
                        {
                            // Adjust orientation for alignment
                            targetDirection = -targetDirection;
                        }

                        // Pay attention to equal directions (and opposite directions) to avoid cross product to be zero vector
                        if (!targetDirection.isZeroVector && !targetDirection.isNaN_Or_Infinity)
                        {
                            // The marker is rotated onto the target about the implant reference
                            // point, and the rotation is applied after the current world matrix.
                            Matrix4 rotationMatrix = Matrix4.Rotation(markerDirection, targetDirection, implantCenter);

                            implant.MatrixToWorld = implant.MatrixToWorld * rotationMatrix;
                        }
                    }
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Removes an anchor pin from scene and views
        /// </summary>
        /// <param name="pin"></param>
        public void RemoveAnchorPinFromScene(AnchorPin pin)
        {
            // The order matters: the undo handler and undo entry go first, then every view copy,
            // then the detachments, and only then are the parts removed from the jaw, so no
            // handler or view reacts to a half-removed pin.
            if (pin != null)
            {
                pin.OnMeshChanged -= new OnMeshChangedEvent(UndoAnchorPin_OnMeshChanged);

                if (m_UndoRedoControlInformationAnchorPins.ContainsKey(pin.PinIndex))
                {
                    // The pin is removed from its undo entry before the entry itself is dropped.
                    m_UndoRedoControlInformationAnchorPins[pin.PinIndex].RemovePart(pin, false);
                    m_UndoRedoControlInformationAnchorPins.Remove(pin.PinIndex);
                }

                // View copies of the pin's artificial tooth parts and of all its child objects are
                // removed from the open views.
                foreach (var item in pin.ArtificialTooth.Parts)
                {
                    ImplantPlanningHelper.RemoveObjectFromViews(item, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                }

                foreach (var item in pin.ChildObjectsRecursive)
                {
                    ImplantPlanningHelper.RemoveObjectFromViews(item, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                }


                // The safety distance and collision hull objects are detached and taken out of the
                // views before they are removed from the jaw.
                pin.DeattachViewerObject(pin.SafetyDistanceObject);
                pin.DeattachViewerObject(pin.CollisionHullObject_InternalForCollisionDetection);
                pin.SafetyDistanceObject.IsAddedToViewer = false;

                ImplantPlanningHelper.RemoveObjectFromViews(pin.SafetyDistanceObject, ImplantPlanningViewTypeCollection.CurrentlyOpen);
                ImplantPlanningHelper.RemoveObjectFromViews(pin.CollisionHullObject_InternalForCollisionDetection, ImplantPlanningViewTypeCollection.CurrentlyOpen);

                

                ToothPart pinAxis = pin.GetAssociatedPartOfType(ToothPartType.AnchorPinLine);
                if(pinAxis != null)
                {
                    // Deattach and remove the parts attached to the pin axis

                    foreach (var child in pinAxis.ChildObjectsRecursiveInAnyViewer)
                    {
                        pinAxis.DeattachViewerObject(child);

                            GetJaw().RemovePart(child as ToothPart);
                        
                    }
                    pin.DeattachViewerObject(pinAxis);

                    GetJaw().RemovePart(pinAxis);
                }
                // Children still attached to the pin are removed from the jaw, then the safety
                // distance object and the pin; the pin is taken out of each open view last.
                foreach (var pinchild in pin.ChildObjectsRecursiveInAnyViewer)
                {
                    GetJaw().RemovePart(pinchild as ToothPart);
                }
                GetJaw().RemovePart(pin.SafetyDistanceObject);
                GetJaw().RemovePart(pin);
              
                foreach (ImplantPlanningView pjv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    pjv.RemoveObject(pin);
                }
            }
        }

        #region Undo / Redo / CollisionDetection(first version)

        /// <summary>
        /// Acts only on the first anchor pin mesh change after an undo or redo. It refreshes
        /// labels, the pin's panorama copy and collision colouring, then clears the flag so later
        /// mesh changes do nothing.
        /// </summary>
        public void UndoAnchorPin_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            if (m_UndoRedoWasDone)
            {
                // Exact type test: only an AnchorPin object itself uses the flag; other senders
                // leave it set.
                if (objThatChanged.GetType().Equals(typeof(AnchorPin)))
                {
                    AnchorPin pin = ((AnchorPin) objThatChanged);

                    ImplantPlanningHelper.UpdateAnchorPinTextObjects();
                    // Sync panorama map
                    UpdatePanoramaMappedAnchorPinMeshes(pin, false, true);

                    var scene = GetScene();
                    var jaw = GetJaw();
                    CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
                    var jaw2 = GetJaw();
                    CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision, jaw2);

                    m_UndoRedoWasDone = false;
                }
            }
        }

        /// <summary>
        /// Implant version of the same handler. Both handlers share m_UndoRedoWasDone, so whichever
        /// first sees a matching object runs the refresh, and the other skips it.
        /// </summary>
        private void UndoImplant_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            if (m_UndoRedoWasDone)
            {
                if (objThatChanged.GetType().Equals(typeof(PlanningImplant)))
                {
                    PlanningImplant implant = (PlanningImplant) objThatChanged;

                    ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();

                    ImplantPlanningHelper.UpdateImplantTextObjects();
                    // Sync panorama map
                    UpdatePanoramaMappedImplantAndSuperstructureMeshes(implant, false, true);

                    var scene = GetScene();
                    var jaw = GetJaw();
                    CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
                    var jaw2 = GetJaw();
                    CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision, jaw2);

                    m_UndoRedoWasDone = false;
                }
            }
        }
        
        /// <summary>
        /// Sets the flag on every undo/redo success event, whichever undo or redo it was; implant
        /// focus is then updated in every open view.
        /// </summary>
        private void UndoRedoControlInformation_OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender, bool undoFailed_otherwise_redo_failed)
        {
            m_UndoRedoWasDone = true;

            foreach (ImplantPlanningView pjv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                pjv.UpdateImplantFocus(false, true);
        }
        #endregion 

        #region MissingOrBroken

        /// <summary>
        /// Gets or sets MissingOrBroken
        /// </summary>
        /// <remarks>
        /// This is a list of BrokenLibraryInformationItems for this processor
        /// that contain a list of all teeth that might not get manufactured correctly
        /// when using this processor because the tooth is missing from the library
        /// (MissingInformation flag) or because the tooth is corrupt in the library
        /// (Corrupted flag).
        /// </remarks>

        public List<BrokenLibraryInformationItem> MissingOrBroken
        {
            get { return m_MissingOrBroken; }
            set { m_MissingOrBroken = value; }
        }

        /// <summary>
        /// Is there a valid library installed for both sleeve and drill protocol?
        /// / Should this tooth be allowed to be used with the implant positioning processor?
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool SelectedInstalledVersionForTooth(Tooth t)
        {
            // Teeth without both sleeve and surgical kit pass at once. Otherwise a tooth listed in
            // MissingOrBroken fails, and a PartLoadingNotAllowedException from either library
            // check fails too; other exceptions propagate.
            if (t.SurgicalGuideConfiguration.Sleeve != null && t.SurgicalGuideConfiguration.SurgicalKitData != null)
            {
                try
                {
                    if (MissingOrBroken != null)
                    {
                        foreach (var missingOrBroken in MissingOrBroken)
                        {
                            if (missingOrBroken.AffectedTooth == t)
                            {
                                return false;
                            }
                        }
                    }
                    t.SurgicalGuideConfiguration.Sleeve.CheckLibraryIsInCurrentLibDir();
                    t.SurgicalGuideConfiguration.SurgicalKitData.CheckLibraryIsInCurrentLibDir();
                }
                catch (PartLoadingNotAllowedException)
                {
                    return false;
                }
                return true;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Gets whether the meassurements shall be visible.
        /// </summary>
        /// <value>
        /// whether the meassurements shall be visible
        /// </value>
        public bool MeasurementsVisible
        {
            get
            {
                return _measurementsVisible;
            }
            set
            {
                _measurementsVisible = value;
            }
        }
        
        #region current tooth, conf. transf. etc. ...


        /// <summary>
        /// Gets or sets the Tooth which is currently edited by the user.
        /// </summary>
        /// <remarks>
        /// Only teeth which are applicable for this processor (or null) can be set.
        /// </remarks>
        public Tooth CurrentTooth
        {
            get { return m_CurrentTooth; }
            set
            {
                // A tooth that is not applicable is ignored and the old value kept; null is always
                // accepted.
                if (value != null && !ApplicableTeeth.Contains(value))
                    return;

                m_CurrentTooth = value;
            }
        }

        /// <summary>
        /// Gets the initial safety distance for implants from the application settings.
        /// </summary>
        public double CollisionDetectionSafetyDistanceWarningThresholdImplants
        {
            // Returns the initial implant safety distance from the settings on every read, not the
            // jaw's current distance.
            get { return DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning.Instance.ImplantPlanningInitialSafetyDistanceImplants; }
        }

        #endregion 
        #region LastToothWorkedOn

        /// <summary>
        /// Gets or sets the, at last, selected tooth of the processor.
        /// </summary>
        public Tooth LastToothWorkedOn
        {
            get
            {
                return m_LastToothWorkedOn;
            }
            set
            {
                m_LastToothWorkedOn = value;
            }
        }
        #endregion

        #region Helping objects

        /// <summary>
        /// Gets the color of the additional 3D objects.
        /// </summary>
        public System.Drawing.Color Object3DColor
        {
            get { return m_Object3DColor; }
        }

        /// <summary>
        /// Gets the additional 3D objects that are displayed in the viewer to help when setting up implants.
        /// </summary>
        public List<ViewerObject> Helping3DObjects
        {
            get { return m_helping3DObjects; }
        }

        /// <summary>
        /// Gets or sets the currently focused sleeve edit interface.
        /// </summary>
        public SurgicalGuideSleeveEditInterface FocusedEditInterface
        {
            get { return _FocusedEditInterface; }
            set { _FocusedEditInterface = value; }
        }

        #endregion
        #region Undo

        public UndoRedoControlInformation UndoRedoControlInformationOfCurrentTooth
        {
            // Null when there is no current tooth or no entry exists for it.
            get { if (CurrentTooth != null && m_UndoRedoControlInformationsImplants.ContainsKey(CurrentTooth)) return m_UndoRedoControlInformationsImplants[CurrentTooth]; else return null; }
        }

     


        #endregion
       
        #region DefaultProperties

        /// <summary>
        /// Gets the DefaultVisualizationPreset for this Processor
        /// </summary>
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get { return ImplantPlanningVisualizationPreset.DefaultPreset; }
        }

        /// <summary>
        /// Gets the DefaultToothPartVisibilities
        /// </summary>
        protected override ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                ToothPartTypeCollection identifiedVisibleParts = ToothPartTypeCollection.VisibleInImplantPositioningProcessor;

                // In inspection mode, parts that can take clicks for placing implants are removed
                // from the visible set.
                if (CurrentInspectionModeState == InspectionModeState.Inspection)
                    identifiedVisibleParts = identifiedVisibleParts.Minus(ToothPartTypeCollection.MayReceiveClicksForPlacingImplants);
                
                return identifiedVisibleParts;
            }
        }

        /// <summary>
        /// Gets the DefaultViewerObjectVisibilites
        /// </summary>
        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get { return ViewerObjectVisibilities.ImplantPositioningProcessorVisibilities; }
        }

        /// <summary>
        /// Gets DefaultToothPartMouseColliders
        /// </summary>
        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get { return ToothPartTypeCollection.MouseColliderInImplantPositioningProcessor; }
        }

        /// <summary>
        /// Gets DefaultViewerObjectMouseColliders
        /// </summary>
        protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get { return ViewerObjectMouseColliders.ImplantPositioningProcessorMouseColliders; }
        }

        protected override int DisabledDicomVisualizationTypes
        {
            get { return DicomVisualizationRestrictions.ImplantPositioningProcessorRestrictions; }
        }

        /// <summary>
        /// Gets a list with surgical guide parts that need to be deleted when using the implant positioning processor
        /// </summary>
        protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
        {
            get
            {
                // A new collection with DrillingChannel and SurgicalGuideAnchorPinTemplate is
                // built on every read.
                ToothPartTypeCollection deleteList = new ToothPartTypeCollection();

                deleteList.Add(ToothPartType.DrillingChannel);

                deleteList.Add(ToothPartType.SurgicalGuideAnchorPinTemplate);

                return deleteList;
            }
        }

        /// <summary>
        /// Gets whether the base class shall load the ImplantPlanningViewUserArrangements.
        /// This processor loads them itself in PrepareAction.
        /// </summary>
        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
        {
            get
            {
                return false;
            }
        }
        #endregion
       
        #region IsCriticallyInfluencingOutputData / UserMayKeepOutputData

        public override bool IsCriticallyInfluencingOutputData
        {
            // With precise registration the processor does not count as critically changing output
            // data; a null value counts as not precise.
            get { return !GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(); }
        }

        /// <summary>
        /// Gets whether the user may keep the output data
        /// </summary>
        public override bool UserMayKeepOutputData
        {
            get { return LockInvasivePartsModificationMode; }
        }

        /// <summary>
        /// Gets whether this Processor needs a DICOM-Image to operate normally
        /// </summary>
        public override bool DicomObjectRequiredForProcessor
        {
            get
            {
                // A DICOM image is needed unless precise registration is present; null counts as
                // not present.
                return !GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false);
            }
        }
        #endregion

        #region Safety distance changes

        /// <summary>
        /// With addEvent true, each applicable implant and each anchor pin is registered with its
        /// undo entry and subscribed to its mesh-change handler. With false they are only
        /// unsubscribed and stay registered.
        /// </summary>
        private void UpdateOnMeshChangedEventsOnImplants(bool addEvent)
        {

            foreach (PlanningImplant pimp in ApplicableImplants)
            {
                // A missing undo entry throws under a debugger and is skipped otherwise.
                if (!m_UndoRedoControlInformationsImplants.ContainsKey(pimp.Tooth))
                {
                    if (Debugger.IsAttached)
                        throw new Exception("No UndoRedoControlInformation for CurrentTooth found.");
                    else
                        continue;
                }
                    

                UndoRedoControlInformation undoControl = m_UndoRedoControlInformationsImplants[pimp.Tooth];

                if (undoControl.Parts.Contains(pimp) == false
                    && addEvent == true)
                    undoControl.AddPart(pimp, false);

                // Unsubscribing before subscribing means calling this twice with true still leaves
                // one subscription.
                pimp.OnMeshChanged -= new OnMeshChangedEvent(UndoImplant_OnMeshChanged);

                if (addEvent)
                    pimp.OnMeshChanged += new OnMeshChangedEvent(UndoImplant_OnMeshChanged);
            }

            // Anchor pins are handled the same way, with entries keyed by PinIndex.
            foreach (AnchorPin pin in  ImplantPlanningHelper.AnchorPins)
            {
                if (!m_UndoRedoControlInformationAnchorPins.ContainsKey(pin.PinIndex))
                {
                    if (Debugger.IsAttached)
                        throw new Exception("No UndoRedoControlInformation for CurrentTooth found.");
                    else
                        continue;
                }


                UndoRedoControlInformation undoControl = m_UndoRedoControlInformationAnchorPins[pin.PinIndex];

                if (undoControl.Parts.Contains(pin) == false
                    && addEvent == true)
                    undoControl.AddPart(pin, false);

                pin.OnMeshChanged -= new OnMeshChangedEvent(UndoAnchorPin_OnMeshChanged);

                if (addEvent)
                    pin.OnMeshChanged += new OnMeshChangedEvent(UndoAnchorPin_OnMeshChanged);
            }
        }
        #endregion

        #region private class methods

        // Reattaches the parts moved with implants to the planning implants of all planned teeth.
        private void ReattachToothPartsToPlanningImplants()
        {
            // The cast assumes the implant slot holds a PlanningImplant; only parts not yet
            // attached are attached again.
            foreach (Tooth tooth in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                ToothPart implant = tooth[ToothPartType.ImplantForImplantPlanning];
                if (implant != null)
                {
                    foreach (ToothPartType type in ToothPartTypeCollection.ImplantPositioningProcessorPartsMovedWithImplants)
                    {
                        ToothPart otherPart = tooth[type];
                        if (otherPart != null)
                        {
                            if (!((PlanningImplant)implant).IsAttachedViewerObject(otherPart))
                            {
                                // This might have been deattached by the user
                                ((PlanningImplant)implant).AttachViewerObjectToPlanningImplant(otherPart);
                            }
                        }
                    }
                }
            }
        }

        // Reattaches the sleeve child objects to the sleeves of all planned teeth.
        private void ReattachToothPartsToSleeve()
        {
            // Unlike the implant version, each sleeve child found is attached without first
            // checking whether it is already attached.
            foreach (Tooth tooth in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                ToothPart sleeve = tooth[ToothPartType.SleeveMesh];
                if (sleeve != null)
                {
                    foreach (ToothPartType type in ToothPartTypeCollection.SurgicalGuideSleeveChildObjects)
                    {
                        ToothPart otherPart = tooth[type];
                        if (otherPart != null)
                        {
                            // This might have been deattached by the user
                            sleeve.AttachViewerObject(otherPart);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper for replacing implant part and cleaning up incompatible parts.
        /// </summary>
        private ToothPart ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(Tooth tooth, ImplantConfig newImplantConfig, ToothPart implantPartThatWillBeReplaced)
        {
            // Incompatible configs are found before the replacement, by comparing the new config
            // paired with the old part against the tooth's current setup.
            ImplantConfigSetup configSetup = tooth.ImplantConfigSetup;
            ImplantConfigSet toRemove = new ImplantConfigSet(newImplantConfig, implantPartThatWillBeReplaced);
            List<ImplantConfigSet> incompatibleConfigs = configSetup.GetIncompatibleConfigs(toRemove);

            ImplantLibraryManager engine = ImplantLibraryManager.Instance;

            // The library manager swaps the config and updates the part; its result is what the
            // callers return.
            ToothPart newPart = engine.ReplaceConfigAndUpdateToothPart(newImplantConfig, implantPartThatWillBeReplaced, tooth, GetScene());

            foreach (ImplantConfigSet incompatible in incompatibleConfigs)
            {
                // Parts of incompatible configs leave every open view, except the planning implant
                // itself.
                if (incompatible.ToothPartLoadedFromThisConfig.PartType != ToothPartType.ImplantForImplantPlanning)
                {
                    foreach (ImplantPlanningView view in ImplantPlanningHelper.OpenedImplantPlanningViews)
                    {
                        view.RemoveObject(incompatible.ToothPartLoadedFromThisConfig);
                    }
                }
            }
            return newPart;
        }

        #endregion

        #region UpdateImplantConfigBackups
        /// <summary>
        /// Only teeth without an entry are backed up, so repeated calls keep the earliest state.
        /// </summary>
        private void BackupImplantConfigSetup()
        {
            foreach (Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                // check whether a backup already exists
                if (!m_ConfigBackups.ContainsKey(t.ToothNumber) || m_ConfigBackups.Count == 0)
                {
                    if(t.ImplantConfigSetup != null && t.ImplantConfigSetup.CurrentImplantConfigSetup.Count > 0)
                    {
                        List<ImplantConfigSet> cachedSet = new List<ImplantConfigSet>();

                        foreach (ImplantConfigSet set in t.ImplantConfigSetup.CurrentImplantConfigSetup)
                        {
                            // If not cloned, then the user can change the backups...
                            ImplantConfigSet clonedConfigSet = new ImplantConfigSet(set.ImplantConfig.Clone(), set.ToothPartLoadedFromThisConfig);
                            cachedSet.Add(clonedConfigSet);
                        }

                        m_ConfigBackups.Add(t.ToothNumber, cachedSet);
                    }
                    else
                    {
                        // An empty list marks a tooth that had no configs, which ToothHasBackup
                        // reads as having no backup.
                        m_ConfigBackups.Add(t.ToothNumber, new List<ImplantConfigSet>());
                    }
                }
            }
        }

        private void BackupTeethSetup()
        {
            foreach (Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                // check whether a backup already exists
                if (!m_JawTeethSetupBackup.ContainsKey(t))
                {
                    // Both values are kept as nullable; RestoreTeethSetup casts them back.
                    ReconstructionType? type = t.ReconstructionType;
                    ImplantType? implantType = t.ImplantType;
                    KeyValuePair<ImplantType?, ReconstructionType?> pair = new KeyValuePair<ImplantType?, ReconstructionType?>(implantType, type);

                    m_JawTeethSetupBackup.Add(t, pair);
                }
            }
        }

        private void BackupSurgicalGuideConfigSetup()
        {
            foreach (Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                // Teeth already in the backup are skipped, so repeated calls keep the earliest
                // configuration.
                if (t != null && !m_SurgicalGuideConfigurationBackup.ContainsKey(t))
                {
                    m_SurgicalGuideConfigurationBackup[t] = t.SurgicalGuideConfiguration.CloneShallow();

                    if (t.SurgicalGuideConfiguration.Sleeve != null && t.SurgicalGuideConfiguration.Sleeve.SleevePosition != null)
                        m_SurgicalGuidePositionBackup[t] = t.SurgicalGuideConfiguration.Sleeve.SleevePosition;
                }
            }
        }
        #endregion

        #region RestoreImplantConfigs

        private void RestoreImplantConfigSetup()
        {
            // Each tooth's current setup is emptied and rebuilt from its cloned backup sets; the
            // incompatible configs returned while adding are not used.
            foreach (Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                if(t.ImplantConfigSetup != null)
                    t.ImplantConfigSetup.CurrentImplantConfigSetup.Clear();
                
                List<ImplantConfigSet> cachedSet;
                if (m_ConfigBackups.TryGetValue(t.ToothNumber, out cachedSet))
                {
                    foreach (ImplantConfigSet configSet in cachedSet)
                    {                        
                        string displayAdd = configSet.ImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywordsWithLineBreak;

                        System.Diagnostics.Trace.WriteLine("Add: " + displayAdd);

                        t.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(configSet);
                    }

                    if(t.ImplantConfigSetup != null)
                    {
                           string toothNumberForDisplay = t.ToothNumberForDisplay;

                        System.Diagnostics.Trace.WriteLine("Tooth: " + toothNumberForDisplay);

                        foreach (ImplantConfigSet config in t.ImplantConfigSetup.CurrentImplantConfigSetup)
                        {
                            // The trace lines only log the rebuilt setup and the part types for
                            // diagnosis.
                            System.Diagnostics.Trace.WriteLine(config.ImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywords);
                            System.Diagnostics.Trace.WriteLine(config.ToothPartLoadedFromThisConfig.PartTypeForDisplay);

                            // Attach visible parts again if user has removed them
                            if (config.ToothPartLoadedFromThisConfig.PartType != ToothPartType.ImplantForImplantPlanning)
                            {
                                // Non-implant parts the user detached are attached again to the
                                // tooth's planning implant; the cast assumes the implant set holds
                                // a PlanningImplant.
                                PlanningImplant pimp = (PlanningImplant)t.ImplantConfigSetup.ImplantSet.ToothPartLoadedFromThisConfig;
                                if (!pimp.IsAttachedViewerObject(config.ToothPartLoadedFromThisConfig))
                                {
                                    pimp.AttachViewerObjectToPlanningImplant(config.ToothPartLoadedFromThisConfig);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void RestoreTeethSetup()
        {
            foreach (Tooth t in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
            {
                if (m_JawTeethSetupBackup.ContainsKey(t))
                {
                    // The casts need both stored values to be non-null; a null ImplantType or
                    // ReconstructionType throws InvalidOperationException.
                    t.ImplantType = (ImplantType) m_JawTeethSetupBackup[t].Key;
                    t.ReconstructionType = (ReconstructionType) m_JawTeethSetupBackup[t].Value;
                }
            }
        }

        private void RestoreSurgicalGuideConfigSetup()
        {
            // Two passes: first every backed-up tooth's sleeve and sleeve children leave all
            // views, then configurations are restored and sleeves added back, so the old and new
            // sleeve copies never coexist in a view.
            foreach (var cache in m_SurgicalGuideConfigurationBackup)
            {
                Tooth tooth = cache.Key;

                ImplantPlanningHelper.RemoveObjectFromViews(tooth[ToothPartType.SleeveMesh],
                                                            ImplantPlanningViewTypeCollection.All);

                foreach (ToothPartType type in ToothPartTypeCollection.SurgicalGuideSleeveChildObjects)
                {
                    ImplantPlanningHelper.RemoveObjectFromViews(tooth[type],
                                                           ImplantPlanningViewTypeCollection.All);
                }
            }

            foreach (var cache in m_SurgicalGuideConfigurationBackup)
            {
                // The saved position is set on the backup's sleeve before that configuration is
                // made live again.
                if (m_SurgicalGuidePositionBackup.ContainsKey(cache.Key) && cache.Value.Sleeve != null)
                    cache.Value.Sleeve.SetSleevePositionForBackupOrEditorOnly(m_SurgicalGuidePositionBackup[cache.Key]);

                // The backup object itself becomes the tooth's configuration.
                cache.Key.SurgicalGuideConfiguration = cache.Value;   

                // Only the sleeve mesh is added back to the secondary views.
                ImplantPlanningHelper.AddObjectToSecondaryViews(cache.Key[ToothPartType.SleeveMesh], ImplantPlanningViewTypeCollection.All);
            }
        }
        #endregion

        #region FixSafetyDistanceLag

        /// <summary>
        /// The timer tick runs the invasive collision pass and the non-invasive pass with the
        /// current jaw and scene.
        /// </summary>
        private void SafetyDistanceChangedDelayTimerElapsed(object sender, EventArgs e)
        {
            var scene = GetScene();
            var jaw = GetJaw();
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw, scene);
            var jaw2 = GetJaw();
            CollisionDetectionService.RunCollisionDetectionForNonInvasivePartsAndColorToothPartsAccordingly(ToothPartTypeCollection.ImplantPlanningNonInvasivePartCollision, jaw2);
        }
        #endregion

        #region ApplicableImplants

        public List<PlanningImplant> ApplicableImplants
        {
            get
            {
                // A new list is built on every read, holding the planning implants whose tooth is
                // applicable.
                List<PlanningImplant> implants = new List<PlanningImplant>();

                // Without a jaw the list is empty.
                if (GetJaw() == null)
                    return implants;

                foreach (PlanningImplant pimp in ImplantPlanningHelper.PlanningImplants)
                {
                    if (this.ApplicableTeeth.Contains(pimp.Tooth))
                        implants.Add(pimp);
                }

                return implants;
            }
        }

        #endregion

        public bool ToothHasBackup(Tooth tooth)
        {
            // A tooth counts as backed up only when its config backup list is not empty.
            if (tooth != null && m_ConfigBackups.ContainsKey(tooth.ToothNumber) && m_ConfigBackups[tooth.ToothNumber].Count > 0)
                return true;
            else
                return false;
        }

        public override bool?  GetAutoAcceptOnWizardClose()
        {
            var scene = GetScene();
            // Any collision result other than NoCollision blocks auto-accept.
            if (CollisionDetectionService.GetCollisionDetectionResult(
                GetJaw(), scene, ToothPartTypeCollection.TestForCollisionsInImplantPlanning)
                != CollisionDetectionService.ImplantPlanningCollisionDetectionResult.NoCollision)
            {
                return false;
            }
            // An applicable tooth without an implant also blocks it; the method returns true or
            // false, never null.
            foreach (Tooth t in ApplicableTeeth)
            {
                if (!ImplantPlanningHelper.HasImplant(t))
                    // when a possible tooth has no implant yet, don't accept automatically
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Exposes the service made in the constructor.
        /// </summary>
        public CollisionDetectionService CollisionDetection { get { return _collisionDetectionService; } }
        #region DefaultForbiddenParts
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Same three-state pattern as in GetApplicableTeeth, on Module1.hjy: at 0 the check
            // DongleActivatorCheckSyncT(11, 0) runs once; failure calls Module1.auog, leaves hjy
            // at 1 and returns All from then on; success sets hjy to 2, and an empty collection is
            // returned.
            if (Module1.hjy == 0)
            {
                Module1.hjy = 1;

                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();

                    return ToothPartTypeCollection.All;
                }

                Module1.hjy = 2;
            }
            else if (Module1.hjy == 1)
            {
                return ToothPartTypeCollection.All;
            }

            return  new ToothPartTypeCollection();
        }
        #endregion
        
        #region Modified Parts

        /// <summary>
        /// Gets Modified Parts
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // The modified part types are a fixed collection.
            return ToothPartTypeCollection.ImplantPositioningProcessorModifiedParts;
        }
        #endregion

        #region Modified ConstructionParameters

        /// <summary>
        /// Overridden GetModifiedConstructionParameters-method
        /// Returns all available construction parameters
        /// </summary>
        /// <returns>ConstructionParamCollection with All ConstructionParameters</returns>
        public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
        {
            // Every construction parameter is reported as modified.
            return DentalData.ConstructionParamCollection.All;
        }
        #endregion Modified ConstructionParameters

         /// <summary>
        /// Gets a value indicating whether this Processor may be used in
        /// with the standalone Surgical Guide Creator
        /// </summary>
        public override bool IsAvailableInSurgicalGuideStandaloneMode
        {
            // Always available in standalone surgical guide mode.
            get { return true; }
        }
    }

}
