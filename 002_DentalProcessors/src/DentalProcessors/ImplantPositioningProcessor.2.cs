using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.SurgicalGuide;
using DentalGUIHelper;
using DentalHelperLib;
using DentalServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Color = System.Drawing.Color;

namespace DentalProcessors;

public class ImplantPositioningProcessor : ImplantPlanningProcessorBase
{
  /// <summary>
  /// Slice thickness handed to every implant planning view type in PrepareAction; the static
  /// constructor starts it at 25.0.
  /// </summary>
  public static double ImplantPositioningProcessorSliceThickness;

  public static bool CheckForCollisionsBetweenObjectsWithoutSignedDistanceFields;

  public static bool ShowDrillingChannelsByDefault;

  public static bool ShowImplantDirectionByDefault;

  /// <summary>
  /// When true, UndoAction keeps the invasive-part state: it neither removes or deletes teeth and
  /// implants nor restores configuration sets and tooth types. It is also what
  /// UserMayKeepOutputData reports.
  /// </summary>
  public bool LockInvasivePartsModificationMode;

  public List<Tooth> m_AddedTeeth = new List<Tooth>();

  public List<Tooth> m_RemovedTeeth = new List<Tooth>();

  /// <summary>
  /// One undo/redo record per tooth, created by InitializeUndoRedoControlInformation and subscribed
  /// to its success event; ShutDownImplantProcessor unsubscribes and clears them all.
  /// </summary>
  public Dictionary<Tooth, UndoRedoControlInformation> m_UndoRedoControlInformationsImplants;

  /// <summary>
  /// Undo/redo records for anchor pins, keyed by the pin's PinIndex rather than by a tooth, with
  /// the same subscription and clearing rules as the tooth records.
  /// </summary>
  public Dictionary<string, UndoRedoControlInformation> m_UndoRedoControlInformationAnchorPins;

  public bool _measurementsVisible;

  /// <summary>
  /// Library problems reported per tooth; SelectedInstalledVersionForTooth answers false for any
  /// tooth that appears here as AffectedTooth.
  /// </summary>
  private List<ImplantLibraryUtility.BrokenLibraryInformationItem> _missingOrBroken;

  private static int _cylinderStepsAlongCircumference;

  private static int _cylinderStepsAlongHeight;

  /// <summary>
  /// Created lazily on the first deletion, with the jaw and scene current at that moment, and then
  /// reused for later deletions.
  /// </summary>
  private DeleteImplantManager _deleteImplantManager;

  private Tooth m_CurrentTooth;

  private Tooth m_LastToothWorkedOn;

  /// <summary>
  /// Read from the colour parameters in the constructor and used for both the diffuse/specular and
  /// the ambient colour of helper arrows.
  /// </summary>
  private Color m_Object3DColor;

  /// <summary>
  /// Holds -1.0 until PrepareAction copies the jaw's invasive-part safety distance here; UndoAction
  /// writes the value back.
  /// </summary>
  private double m_safetyDistanceImplantBackupAtProcessorStart;

  /// <summary>
  /// Same scheme as the implant value, for the anchor-pin safety distance.
  /// </summary>
  private double m_safetyDistanceAnchorPinBackupAtProcessorStart;

  /// <summary>
  /// Maps a fixation child part to the part it was attached to when PrepareAction ran. UndoAction
  /// re-attaches from it and then sets the field to null.
  /// </summary>
  private Dictionary<ToothPart, ToothPart> FixationParentChildBackup;

  /// <summary>
  /// Cloned implant configuration sets keyed by tooth number. An empty list records that the tooth
  /// had no configuration when the backup was taken, and ToothHasBackup treats that as no backup.
  /// </summary>
  private Dictionary<int, List<ImplantLibraryUtility.ImplantConfigSet>> m_ConfigBackups;

  /// <summary>
  /// Implant and reconstruction type per tooth at step start. Membership also counts: UndoAction
  /// removes from the jaw any currently planned tooth that has no entry here.
  /// </summary>
  private Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>> m_JawTeethSetupBackup;

  /// <summary>
  /// Shallow clones of each planned tooth's surgical guide configuration, assigned back to the
  /// teeth by RestoreSurgicalGuideConfigSetup.
  /// </summary>
  private readonly Dictionary<Tooth, SurgicalGuideConfiguration> m_SurgicalGuideConfigurationBackup;

  /// <summary>
  /// Delay timer for the collision pass after safety-distance edits; it exists only between
  /// PrepareAction and shutdown or disposal, so every user checks it for null.
  /// </summary>
  private DispatcherTimer m_volumeMeshesDelayTimer;

  /// <summary>
  /// Helper arrows added by Add3DArrowToViewer; RemoveHelping3DObjects takes each one out of its
  /// viewer and empties the list.
  /// </summary>
  private List<ViewerObject> m_helping3DObjects;

  /// <summary>
  /// Implants that were selected when PrepareAction ran. They are deselected for the step and
  /// selected again in ShutDownImplantProcessor.
  /// </summary>
  private List<PlanningImplant> m_CurrentlySelectedImplants;

  /// <summary>
  /// Set by the undo/redo success event and consumed by whichever implant or anchor pin mesh-change
  /// handler fires next, so only the first mesh change after an undo or redo triggers the refresh.
  /// </summary>
  private bool m_UndoRedoWasDone;

  private SurgicalGuideSleeveEditInterface _FocusedEditInterface;

  private InspectionModeState m_currentInspectionModeStateAtProcessorStart;

  /// <summary>
  /// Outcome of the last sinus-collision prompt. The one-argument
  /// UpdateSinusSegmentationAndInvasivePartsCollisions only re-applies the accepted state when this
  /// is true.
  /// </summary>
  private static bool _lastSinusCollisionsAccepted;

  /// <summary>
  /// Value of KeepsOriginalColorEvenOnCollision per part, captured when a sinus update runs with
  /// storeBackup. RestoreSinusCollisionsBackup replays it and then sets the field to null.
  /// </summary>
  private static Dictionary<ToothPart, bool> _sinusCollisionsBackup;

  public override bool IsAvailableInSurgicalGuideStandaloneMode => true;

  /// <summary>
  /// A missing (null) precise-registration flag counts as false, so without imported planning
  /// information the step critically influences output data.
  /// </summary>
  public override bool IsCriticallyInfluencingOutputData => !GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault();

  public override bool UserMayKeepOutputData => LockInvasivePartsModificationMode;

  /// <summary>
  /// A DICOM object is required except when the jaw carries imported planning information with
  /// precise registration.
  /// </summary>
  public override bool DicomObjectRequiredForProcessor => !GetJaw().HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault(false);

  /// <summary>
  /// The setter ignores a non-null tooth that is not in ApplicableTeeth and leaves the previous
  /// value in place; null is always accepted and clears the selection.
  /// </summary>
  public Tooth CurrentTooth
  {
    get
    {
      return m_CurrentTooth;
    }
    set
    {
      if (value != null && !ApplicableTeeth.Contains(value))
      {
        return;
      }
      m_CurrentTooth = value;
    }
  }

  public double CollisionDetectionSafetyDistanceWarningThreshold => ApplicationSettingsProviderImplantPlanning.Instance.ImplantPlanningInitialSafetyDistance;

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

  public Color Object3DColor => m_Object3DColor;

  public List<ViewerObject> Helping3DObjects => m_helping3DObjects;

  public SurgicalGuideSleeveEditInterface FocusedEditInterface
  {
    get
    {
      return _FocusedEditInterface;
    }
    set
    {
      _FocusedEditInterface = value;
    }
  }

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

  public List<ImplantLibraryUtility.BrokenLibraryInformationItem> MissingOrBroken
  {
    get
    {
      return _missingOrBroken;
    }
    set
    {
      _missingOrBroken = value;
    }
  }

  /// <summary>
  /// Null when no tooth is current or the current tooth has no record, which is why callers use the
  /// null-conditional operator.
  /// </summary>
  public UndoRedoControlInformation UndoRedoControlInformationOfCurrentTooth
  {
    get
    {
      if (CurrentTooth != null && m_UndoRedoControlInformationsImplants.ContainsKey(CurrentTooth))
      {
        return m_UndoRedoControlInformationsImplants[CurrentTooth];
      }
      return null;
    }
  }

  /// <summary>
  /// Filters the global list of planning implants down to those whose tooth is applicable; without
  /// a jaw the list is empty.
  /// </summary>
  public List<PlanningImplant> ApplicableImplants
  {
    get
    {
      List<PlanningImplant> list = new List<PlanningImplant>();
      if (GetJaw() == null)
      {
        return list;
      }
      foreach (PlanningImplant planningImplant in ImplantPlanningHelper.PlanningImplants)
      {
        if (ApplicableTeeth.Contains(planningImplant.Tooth))
        {
          list.Add(planningImplant);
        }
      }
      return list;
    }
  }

  protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset => ImplantPlanningVisualizationPreset.DefaultPreset;

  /// <summary>
  /// In placement-only inspection, parts that would accept clicks for placing implants are taken
  /// out of the visible set, so no new implant can be placed.
  /// </summary>
  protected override ToothPartTypeCollection DefaultToothPartVisibilities
  {
    get
    {
      ToothPartTypeCollection visibleParts = ToothPartTypeCollection.VisibleInImplantPositioningProcessor;
      if (CurrentInspectionModeState == InspectionModeState.InspectingImplantPlacementOnly)
      {
        visibleParts = visibleParts.Minus(ToothPartTypeCollection.MayReceiveClicksForPlacingImplants);
      }
      return visibleParts;
    }
  }

  protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities => ViewerObjectVisibilities.ImplantPositioningProcessorVisibilities;

  protected override ToothPartTypeCollection DefaultToothPartMouseColliders => ToothPartTypeCollection.MouseColliderInImplantPositioningProcessor;

  protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders => ViewerObjectMouseColliders.ImplantPositioningProcessorMouseColliders;

  protected override int DisabledDicomVisualizationTypes => DicomVisualizationRestrictions.ImplantPositioningProcessorRestrictions;

  /// <summary>
  /// When output data is deleted, only the drilling channels and sleeve support of the surgical
  /// guide go with it.
  /// </summary>
  protected override ToothPartTypeCollection SurgicalGuideToothPartsToBeDeletedIfOutputDataIsDeleted
  {
    get
    {
      ToothPartTypeCollection partTypes = new ToothPartTypeCollection();
      partTypes.Add(ToothPartType.SurgicalGuideDrillingChannels);
      partTypes.Add(ToothPartType.SurgicalGuideSleeveSupport);
      return partTypes;
    }
  }

  protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass => false;

  /// <summary>
  /// Returns true when the tooth has no sleeve or no surgical kit, since there is no library to
  /// check. Otherwise it returns false if the tooth is listed in MissingOrBroken or if either
  /// library check throws PartLoadingNotAllowedException. Any other exception from the checks
  /// propagates to the caller.
  /// </summary>
  public bool SelectedInstalledVersionForTooth(Tooth t)
  {
    if (t.SurgicalGuideConfiguration.Sleeve == null || t.SurgicalGuideConfiguration.SurgicalKitData == null)
    {
      return true;
    }
    try
    {
      if (MissingOrBroken != null)
      {
        using List<ImplantLibraryUtility.BrokenLibraryInformationItem>.Enumerator enumerator = MissingOrBroken.GetEnumerator();
        while (enumerator.MoveNext())
        {
          if (enumerator.Current.AffectedTooth == t)
          {
            return false;
          }
        }
      }
      t.SurgicalGuideConfiguration.Sleeve.CheckLibraryIsInCurrentLibDir();
      t.SurgicalGuideConfiguration.SurgicalKitData.CheckLibraryIsInCurrentLibDir();
      return true;
    }
    catch (PartLoadingNotAllowedException)
    {
      return false;
    }
  }

  /// <summary>
  /// Nulling the field after stopping lets later code treat the timer as gone, and the next
  /// PrepareAction creates a new one.
  /// </summary>
  private void StopVolumeMeshesDelayTimer()
  {
    DispatcherTimer volumeMeshesDelayTimer = m_volumeMeshesDelayTimer;
    if (volumeMeshesDelayTimer != null)
    {
      volumeMeshesDelayTimer.Stop();
      m_volumeMeshesDelayTimer = null;
    }
  }

  private void DisposeManagedResources()
  {
    StopVolumeMeshesDelayTimer();
  }

  /// <summary>
  /// The flag stays false if any initialisation step throws; the finally block then disposes the
  /// base before the exception leaves the constructor.
  /// </summary>
  public ImplantPositioningProcessor()
  {
    _deleteImplantManager = null;
    m_SurgicalGuideConfigurationBackup = new Dictionary<Tooth, SurgicalGuideConfiguration>();
    m_volumeMeshesDelayTimer = null;
    bool flag = false;
    try
    {
      ControlTypeName = "DentalProcessorControls.ImplantPositioningProcessorControl";
      MultithreadAction = false;
      // The same value 11 is passed to DongleActivatorCheckSyncT in GetApplicableTeeth and
      // GetForbiddenParts.
      m_DongleModuleID = 11;
      m_CurrentTooth = null;
      m_ConfigBackups = new Dictionary<int, List<ImplantLibraryUtility.ImplantConfigSet>>();
      m_JawTeethSetupBackup = new Dictionary<Tooth, KeyValuePair<ImplantType?, ReconstructionType?>>();
      m_Object3DColor = Config.ColorParams.GetColor("ImplantPositioningProcessorControlObject3DColor");
      m_helping3DObjects = new List<ViewerObject>();
      m_UndoRedoWasDone = false;
      m_UndoRedoControlInformationsImplants = new Dictionary<Tooth, UndoRedoControlInformation>();
      m_UndoRedoControlInformationAnchorPins = new Dictionary<string, UndoRedoControlInformation>();
      // -1.0 marks the safety distances as not yet captured; PrepareAction overwrites both.
      m_safetyDistanceImplantBackupAtProcessorStart = -1.0;
      m_safetyDistanceAnchorPinBackupAtProcessorStart = -1.0;
      SaveUserViewArrangementForWholeStep = false;
      m_currentInspectionModeStateAtProcessorStart = InspectionModeState.NotLimited;
      flag = true;
    }
    finally
    {
      if (!flag)
      {
        base.Dispose(disposing: true);
      }
    }
  }

  /// <summary>
  /// Runs at step start, and the order of its steps matters. Undo records must exist before the
  /// mesh-change handlers are hooked at the end, and the snapshots must be taken before any user
  /// change.
  /// </summary>
  public override void PrepareAction()
  {
    base.PrepareAction();
    ImplantPlanningHelper.ImplantPlanningViewUserArrangements.ReadFromFile();
    // The step starts with no current tooth even if one was set before, so
    // UndoRedoControlInformationOfCurrentTooth is null until a tooth is chosen.
    m_CurrentTooth = null;
    // Existing records are kept, because InitializeUndoRedoControlInformation returns early for a
    // tooth it already knows.
    foreach (Tooth applicableTooth in ApplicableTeeth)
    {
      InitializeUndoRedoControlInformation(applicableTooth);
    }
    // Rebuilt on every PrepareAction. The registration pin and the pin sleeve are recorded as
    // children of the anchor pin. Support and bottom plate are recorded as children of the
    // registration pin, but only when all three of those parts exist.
    FixationParentChildBackup = new Dictionary<ToothPart, ToothPart>();
    foreach (AnchorPin anchorPin in ImplantPlanningHelper.AnchorPins)
    {
      ToothPart associatedPartOfType = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinSleeveParentSupport);
      ToothPart associatedPartOfType2 = anchorPin.GetAssociatedPartOfType(ToothPartType.NonInvasiveImplantPlanningRegistrationPins);
      ToothPart associatedPartOfType3 = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinSleeveParentSupportBottomPlate);
      ToothPart associatedPartOfType4 = anchorPin.GetAssociatedPartOfType(ToothPartType.AnchorPinSleeve);
      if (associatedPartOfType2 != null && anchorPin != null)
      {
        FixationParentChildBackup.Add(associatedPartOfType2, anchorPin);
      }
      if (associatedPartOfType4 != null && anchorPin != null)
      {
        FixationParentChildBackup.Add(associatedPartOfType4, anchorPin);
      }
      if (associatedPartOfType != null && associatedPartOfType3 != null && associatedPartOfType2 != null)
      {
        FixationParentChildBackup.Add(associatedPartOfType, associatedPartOfType2);
        FixationParentChildBackup.Add(associatedPartOfType3, associatedPartOfType2);
      }
    }
    foreach (AnchorPin anchorPin2 in ImplantPlanningHelper.AnchorPins)
    {
      InitializeUndoRedoControlInformation(anchorPin2);
    }
    // The three backups skip teeth they already hold, so a tooth keeps the snapshot from the first
    // PrepareAction that saw it.
    BackupImplantConfigSetup();
    BackupTeethSetup();
    BackupSurgicalGuideConfigSetup();
    m_safetyDistanceImplantBackupAtProcessorStart = GetJaw().ImplantPlanningData.SafetyDistanceInvasiveParts;
    m_safetyDistanceAnchorPinBackupAtProcessorStart = GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins;
    m_currentInspectionModeStateAtProcessorStart = CurrentInspectionModeState;
    // Created once, with a 50 ms interval whose Tick runs collision detection. The Set methods
    // stop and start it, so a fast series of edits keeps pushing the tick back.
    if (m_volumeMeshesDelayTimer == null)
    {
      DispatcherTimer dispatcherTimer = new DispatcherTimer();
      m_volumeMeshesDelayTimer = dispatcherTimer;
      dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
      m_volumeMeshesDelayTimer.Tick += new EventHandler(SafetyDistanceChangedDelayTimerElapsed);
    }
    // If a fresh computation over all jaw teeth gives a different count than the cached
    // ApplicableTeeth, each freshly applicable tooth gets an undo backup and a record before
    // editing starts.
    if (GetApplicableTeeth(GetJaw().Teeth).Count != ApplicableTeeth.Count)
    {
      foreach (Tooth item in GetApplicableTeeth(GetJaw().Teeth))
      {
        UndoActionStoreBackup(item, onlyHandleRemovedTeeth: false);
        InitializeUndoRedoControlInformation(item);
      }
    }
    // Every applicable implant loses freeforming. Implants that were selected are deselected and
    // redrawn, and ShutDownImplantProcessor selects them again.
    m_CurrentlySelectedImplants = new List<PlanningImplant>();
    using (List<PlanningImplant>.Enumerator enumerator4 = ApplicableImplants.GetEnumerator())
    {
      while (enumerator4.MoveNext())
      {
        PlanningImplant current4 = enumerator4.Current;
        current4.FreeformingAllowed = false;
        if (current4.IsSelected)
        {
          current4.IsSelected = false;
          m_CurrentlySelectedImplants.Add(current4);
          current4.UpdateVisualization();
        }
      }
    }
    // Captures the current colouring flags into the static sinus backup and marks isolated sinus
    // collisions as not accepted; UndoAction later replays this backup.
    UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw(), accepted: false, storeBackup: true);
    SetViewerFreeformButtons(allowFreeforming: true);
    double imagesSliceThickness = ImplantPositioningProcessorSliceThickness;
    ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, imagesSliceThickness);
    // Hooks OnMeshChanged and registers each implant and pin in its undo record. This needs the
    // records created above; under a debugger a missing record throws.
    UpdateOnMeshChangedEventsOnImplants(addEvent: true);
  }

  /// <summary>
  /// Does nothing without a jaw. Otherwise it marks each DICOM head scan and anchor pin with this
  /// processor and bakes each pin's transformation into its mesh and axes. Mesh-modified events are
  /// queued for the pins and their child implants before base finalisation, and the direction
  /// arrows of opened views are refreshed afterwards.
  /// </summary>
  public override void FinalizeAction()
  {
    if (GetJaw() != null)
    {
      foreach (DicomScan dicomHeadScan in GetJaw().DicomHeadScans)
      {
        dicomHeadScan.SetProcessorUsed(GetType());
      }
      foreach (AnchorPin item in GetJaw().AllPartsOfType(ToothPartType.AnchorPin))
      {
        if (item != null)
        {
          item.SetProcessorsUsed(GetType());
          item.ApplyTransformationToMeshAndToothPartAxes();
          EnqueueToothPartMeshModifiedEvent(item, new OnToothPartChangedEventArgs());
          foreach (ViewerObject childObject in item.ChildObjects)
          {
            if (childObject is PlanningImplant planningImplant)
            {
              EnqueueToothPartMeshModifiedEvent(planningImplant, new OnToothPartChangedEventArgs());
            }
          }
        }
      }
      base.FinalizeAction();
      foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        openedImplantPlanningView.UpdateImplantDirections();
      }
      // Total-output inspection drops to undo-only inspection once the step is finalised.
      if (CurrentInspectionModeState == InspectionModeState.InspectingTotalOutputData)
      {
        CurrentInspectionModeState = InspectionModeState.InspectingWithUndoOnly;
      }
    }
  }

  /// <summary>
  /// Bakes one tooth's planning implant transform into its mesh and axes and marks the parts that
  /// move with the implant as used. An implant part whose exact runtime type is not
  /// PlanningImplant, subclasses included, is rejected: it throws under a debugger and is otherwise
  /// left untouched.
  /// </summary>
  public override void FinalizeActionForTooth(Tooth t)
  {
    if (t == null)
    {
      return;
    }
    if (t[ToothPartType.ImplantForImplantPlanning] != null && t[ToothPartType.ImplantForImplantPlanning].GetType() != typeof(PlanningImplant))
    {
      if (Debugger.IsAttached)
      {
        throw new Exception("Tried to finalize action for tooth without PlanningImplant.");
      }
      GC.KeepAlive(this);
    }
    else
    {
      if (!(t[ToothPartType.ImplantForImplantPlanning] is PlanningImplant planningImplant))
      {
        return;
      }
      planningImplant.SetProcessorsUsed(GetType());
      planningImplant.ApplyTransformationToMeshAndToothPartAxes();
      EnqueueToothPartMeshModifiedEvent(planningImplant, new OnToothPartChangedEventArgs());
      foreach (ToothPartType implantPositioningProcessorPartsMovedWithImplant in ToothPartTypeCollection.ImplantPositioningProcessorPartsMovedWithImplants)
      {
        // The implant itself is already handled above; listing its type in the moved-parts
        // collection would mark it and queue its event a second time.
        if (Debugger.IsAttached && implantPositioningProcessorPartsMovedWithImplant == ToothPartType.ImplantForImplantPlanning)
        {
          throw new Exception("Do NOT add ImplantForImplantPlanning ToothPartType to ImplantPositioningProcessorPartsMovedWithImplants.");
        }
        ToothPart toothPart = t[implantPositioningProcessorPartsMovedWithImplant];
        if (toothPart != null)
        {
          toothPart.SetProcessorsUsed(GetType());
          EnqueueToothPartMeshModifiedEvent(toothPart, new OnToothPartChangedEventArgs());
        }
      }
      ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(planningImplant);
      ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
    }
  }

  /// <summary>
  /// Runs a chain of gates, each of which can return an empty list, then orders the applicable
  /// teeth and sets the priority. For example, if all teeth already have implants, not in
  /// total-output inspection, and one imported implant has no sleeve, the list comes back in
  /// original order with priority 14800000.
  /// </summary>
  public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
  {
    // A three-state gate on Module1.wmy. State 0 runs DongleActivatorCheckSyncT once, then moves
    // to 2 on success or stays at 1 on failure after calling Module1.anit. State 1 always yields
    // no teeth, and state 2 skips the check.
    if (Module1.wmy == 0)
    {
      Module1.wmy = 1;
      if (!Module1.DongleActivatorCheckSyncT(11, 0))
      {
        Module1.anit();
        GC.KeepAlive(this);
        return new List<Tooth>();
      }
      Module1.wmy = 2;
    }
    else if (Module1.wmy == 1)
    {
      return new List<Tooth>();
    }
    if (Viewer.CustomerDisableOutputWriting)
    {
      GC.KeepAlive(this);
      return new List<Tooth>();
    }
    if (!Config.ApplicationSettings.ImplantPlanningMode)
    {
      GC.KeepAlive(this);
      return new List<Tooth>();
    }
    List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
    List<Tooth> list2 = new List<Tooth>();
    // All teeth share the jaw of the first one; without that jaw or its planning data nothing
    // applies.
    if (applicableTeeth.Count == 0 || applicableTeeth[0].Jaw == null || applicableTeeth[0].Jaw.ImplantPlanningData == null)
    {
      GC.KeepAlive(this);
      return list2;
    }
    Jaw jaw = applicableTeeth[0].Jaw;
    bool value = applicableTeeth[0].Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration.GetValueOrDefault();
    CPlane jawPlane = jaw.ImplantPlanningData.JawPlane;
    // Both a valid jaw plane and a jaw ridge spline are required before any implant can be
    // positioned.
    if (!jawPlane.IsValid || !jaw.ImplantPlanningData.JawRidgeSplineCurveAvailable)
    {
      GC.KeepAlive(this);
      return list2;
    }
    // Without imported precise registration the step needs loaded DICOM data. With imported
    // planning, any merged surgical guide parts block the step.
    if (!value)
    {
      bool dicomDataUsable = ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded() && (jaw.AllParts.Count <= 0 || !Viewer.CustomerDisableOutputWriting);
      if (!dicomDataUsable)
      {
        GC.KeepAlive(this);
        return list2;
      }
    }
    else if (jaw.AllPartsOfTypes(ToothPartTypeCollection.SurgicalGuideMergedParts).Count > 0)
    {
      GC.KeepAlive(this);
      return list2;
    }
    // Only teeth whose implant type is one of the types to be set are kept; null entries are
    // dropped.
    foreach (Tooth item in applicableTeeth)
    {
      if (item != null && ImplantPlanningHelper.ImplantTypesToBeSet.Contains(item.ImplantType))
      {
        list2.Add(item);
      }
    }
    if (list2.Count == 0)
    {
      GC.KeepAlive(this);
      return list2;
    }
    // In unlimited inspection without imported planning, one tooth that needs a nerve definition
    // blocks all teeth, unless this processor is already active.
    if (!value && GetCurrentInspectionModeState(applicableTeeth[0].Jaw) == InspectionModeState.NotLimited)
    {
      using List<Tooth>.Enumerator enumerator = list2.GetEnumerator();
      while (enumerator.MoveNext())
      {
        if (ImplantPlanningHelper.NerveDefinitionRequired(enumerator.Current) && !IsActiveProcessor)
        {
          GC.KeepAlive(this);
          return new List<Tooth>();
        }
      }
    }
    // Teeth without an implant are collected first so they lead the returned list; teeth that
    // already have implants are appended after them further down.
    List<Tooth> list3 = new List<Tooth>();
    foreach (Tooth item2 in list2)
    {
      if (!ImplantPlanningHelper.HasImplant(item2))
      {
        list3.Add(item2);
      }
    }
    // Placement-only inspection that is not configured as the default start gives the processor
    // priority 0.
    if (GetCurrentInspectionModeState(applicableTeeth[0].Jaw) == InspectionModeState.InspectingImplantPlacementOnly && !ApplicationSettingsProviderImplantPlanning.Instance.InspectionModeStartsWithImplantPlacementByDefault)
    {
      priority = 0;
    }
    // All teeth already have implants, outside total-output inspection. The priority rises to
    // 14800000 only if some implant is imported or has its own output data and its tooth has no
    // sleeve; otherwise it is 0.
    if (list3.Count <= 0 && GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != InspectionModeState.InspectingTotalOutputData)
    {
      foreach (Tooth item3 in list2)
      {
        PlanningImplant planningImplant = item3[ToothPartType.ImplantForImplantPlanning] as PlanningImplant;
        if (planningImplant != null && (value || planningImplant.IsOutputDataGeneratedForMe) && !ImplantPlanningHelper.HasSleeve(item3))
        {
          priority = 14800000;
          GC.KeepAlive(this);
          return list2;
        }
      }
      priority = 0;
      return list2;
    }
    foreach (Tooth item4 in list2)
    {
      if (!list3.Contains(item4))
      {
        list3.Add(item4);
      }
    }
    // Total-output inspection overrides any priority set above with HighPriority.
    if (GetCurrentInspectionModeState(applicableTeeth[0].Jaw) == InspectionModeState.InspectingTotalOutputData)
    {
      priority = HighPriority;
    }
    return list3;
  }

  /// <summary>
  /// Undoes the hooks PrepareAction installed and hands the selection back. Mesh-change handlers
  /// are removed before the record dictionaries are cleared, because that removal still looks
  /// records up.
  /// </summary>
  public override void ShutDownImplantProcessor()
  {
    CheckSurgicalGuideConfiguration();
    base.ShutDownImplantProcessor();
    foreach (UndoRedoControlInformation value in m_UndoRedoControlInformationsImplants.Values)
    {
      value.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
    }
    foreach (UndoRedoControlInformation value2 in m_UndoRedoControlInformationAnchorPins.Values)
    {
      value2.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
    }
    foreach (PlanningImplant applicableImplant in ApplicableImplants)
    {
      if (m_CurrentlySelectedImplants.Contains(applicableImplant))
      {
        applicableImplant.IsSelected = true;
      }
      applicableImplant.UpdateVisualization();
    }
    // Re-applies accepted sinus colouring only if the last prompt was accepted; otherwise colours
    // stay as they are.
    UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw());
    UpdateOnMeshChangedEventsOnImplants(addEvent: false);
    m_UndoRedoControlInformationsImplants.Clear();
    m_UndoRedoControlInformationAnchorPins.Clear();
    DispatcherTimer volumeMeshesDelayTimer = m_volumeMeshesDelayTimer;
    if (volumeMeshesDelayTimer != null)
    {
      volumeMeshesDelayTimer.Stop();
      m_volumeMeshesDelayTimer = null;
    }
    SetViewerFreeformButtons(allowFreeforming: false);
  }

  /// <summary>
  /// Sets the collider state on every jaw part whose type is in the collection; all other parts
  /// keep their state.
  /// </summary>
  public void UpdateMouseColliderStates(MouseColliderState mcs, ToothPartTypeCollection tptc)
  {
    foreach (ToothPart part in GetJaw().AllParts)
    {
      if (tptc.Contains(part.PartType))
      {
        part.IsMouseCollider = mcs;
      }
    }
  }

  /// <summary>
  /// Applies the opacity to every part that can take placement clicks and to every tooth-model
  /// part.
  /// </summary>
  public void UpdateClickableObjectOpacities(double opacity)
  {
    foreach (ToothPart part in GetJaw().AllParts)
    {
      if (ToothPartTypeCollection.MayReceiveClicksForPlacingImplants.Contains(part.PartType) || ToothPartTypeCollection.ToothModelToothPartTypes.Contains(part.PartType))
      {
        part.Opacity = opacity;
      }
    }
  }

  /// <summary>
  /// Builds a shaded arrow from vStart to vEnd in the processor colour, with its head taking 0.15
  /// of the length. It is excluded from serialisation and tracked in Helping3DObjects so
  /// RemoveHelping3DObjects can take it out again.
  /// </summary>
  public void Add3DArrowToViewer(Vec3 vStart, Vec3 vEnd, Viewer viewer)
  {
    LineSegment segment = new LineSegment(vStart, vEnd);
    ArrowObject arrowObject = new ArrowObject(viewer, segment);
    arrowObject.BodyRadiusToLengthRatio = ApplicationSettingsProviderImplantPlanning.Instance.ImplantPositioningArrowRadiusToLengthRatio;
    arrowObject.BodyHeadLengthRatio = 0.15;
    arrowObject.DrawStyle3D = DrawStyle3D.SmoothlyShaded;
    Color object3DColor = Object3DColor;
    arrowObject.SetColorDiffuseAndSpecular(object3DColor);
    arrowObject.ColorAmbient = Object3DColor;
    arrowObject.ColorShininess = 1.0;
    arrowObject.SerializationDisabled = true;
    viewer.AddObject(arrowObject);
    Helping3DObjects.Add(arrowObject);
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Each helper is removed from the viewer it belongs to, so arrows in several viewers are
  /// handled, and the list is emptied afterwards.
  /// </summary>
  public void RemoveHelping3DObjects()
  {
    foreach (ViewerObject helping3DObject in Helping3DObjects)
    {
      helping3DObject.Viewer.RemoveObject(helping3DObject);
    }
    Helping3DObjects.Clear();
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Applies the new distance only to objects of type ImplantForImplantPlanning. The timer is
  /// stopped and started again so that one collision pass runs 50 ms after the last change.
  /// </summary>
  public void SetSafetyDistanceForImplants(double newMinimumDistance)
  {
    DispatcherTimer volumeMeshesDelayTimer = m_volumeMeshesDelayTimer;
    if (volumeMeshesDelayTimer != null)
    {
      volumeMeshesDelayTimer.Stop();
    }
    ImplantPlanningUtilities.SetSafetyDistanceForAllSafetyDistanceObjects(newMinimumDistance, GetJaw(), base.DicomObject, new ToothPartTypeCollection(ToothPartType.ImplantForImplantPlanning));
    DispatcherTimer volumeMeshesDelayTimer2 = m_volumeMeshesDelayTimer;
    if (volumeMeshesDelayTimer2 != null)
    {
      volumeMeshesDelayTimer2.Start();
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Same as the implant variant, restricted to AnchorPin objects.
  /// </summary>
  public void SetSafetyDistanceForAnchorPins(double newMinimumDistance)
  {
    DispatcherTimer volumeMeshesDelayTimer = m_volumeMeshesDelayTimer;
    if (volumeMeshesDelayTimer != null)
    {
      volumeMeshesDelayTimer.Stop();
    }
    ImplantPlanningUtilities.SetSafetyDistanceForAllSafetyDistanceObjects(newMinimumDistance, GetJaw(), base.DicomObject, new ToothPartTypeCollection(ToothPartType.AnchorPin));
    DispatcherTimer volumeMeshesDelayTimer2 = m_volumeMeshesDelayTimer;
    if (volumeMeshesDelayTimer2 != null)
    {
      volumeMeshesDelayTimer2.Start();
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Each deleted implant's tooth gets a fresh undo record, which drops its history, and its mesh
  /// handler is removed before deletion so the handler cannot fire for it.
  /// </summary>
  public void DeleteImplantsWithDeleteImplantManager(List<PlanningImplant> implantsToBeDeleted)
  {
    if (_deleteImplantManager == null)
    {
      _deleteImplantManager = new DeleteImplantManager(GetJaw(), GetScene());
    }
    foreach (PlanningImplant item in implantsToBeDeleted)
    {
      ReinitializeUndoRedoControlInformationOfTooth(item.Tooth);
      item.OnMeshChanged -= UndoImplant_OnMeshChanged;
    }
    _deleteImplantManager.DeleteImplants(implantsToBeDeleted);
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Only panoramic views are updated: the secondary copies of the implant, abutment support and
  /// implant-abutment interface are remapped from their source parts. Non-panoramic views are
  /// skipped and a null implant does nothing.
  /// </summary>
  public void UpdatePanoramaMappedImplantAndSuperstructureMeshes(ToothPart implant, [MarshalAs(UnmanagedType.U1)] bool useFastImpreciseMapping, [MarshalAs(UnmanagedType.U1)] bool copySourceMeshToPanoramaObjectBeforeUpdating)
  {
    if (implant == null)
    {
      return;
    }
    foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
    {
      if (!openedImplantPlanningView.IsPanoramic)
      {
        continue;
      }
      ViewerObject secondary = openedImplantPlanningView.GetSecondary(implant);
      PanoramaMapMesh.UpdateTransformedMesh(openedImplantPlanningView.DicomObject, secondary, implant, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);
      ToothPart toothPart = implant.Tooth[ToothPartType.AbutmentSupport];
      ToothPart toothPart2 = implant.Tooth[ToothPartType.ImplantAbutmentInterface];
      ViewerObject secondary2 = openedImplantPlanningView.GetSecondary(toothPart);
      PanoramaMapMesh.UpdateTransformedMesh(openedImplantPlanningView.DicomObject, secondary2, toothPart, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);
      ViewerObject secondary3 = openedImplantPlanningView.GetSecondary(toothPart2);
      PanoramaMapMesh.UpdateTransformedMesh(openedImplantPlanningView.DicomObject, secondary3, toothPart2, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Panoramic-only remapping of the secondary copy of a single anchor pin.
  /// </summary>
  public void UpdatePanoramaMappedAnchorPinMeshes(ToothPart ap, [MarshalAs(UnmanagedType.U1)] bool useFastImpreciseMapping, [MarshalAs(UnmanagedType.U1)] bool copySourceMeshToPanoramaObjectBeforeUpdating)
  {
    if (ap == null)
    {
      return;
    }
    foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
    {
      if (openedImplantPlanningView.IsPanoramic)
      {
        ViewerObject secondary = openedImplantPlanningView.GetSecondary(ap);
        PanoramaMapMesh.UpdateTransformedMesh(openedImplantPlanningView.DicomObject, secondary, ap, copySourceMeshToPanoramaObjectBeforeUpdating, useFastImpreciseMapping);
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Idempotent per PinIndex: a second call for the same index keeps the existing record and
  /// subscription.
  /// </summary>
  public void InitializeUndoRedoControlInformation(AnchorPin pin)
  {
    if (m_UndoRedoControlInformationAnchorPins.ContainsKey(pin.PinIndex))
    {
      return;
    }
    UndoRedoControlInformation value = new UndoRedoControlInformation();
    value.OnUndoRedoActionSuccessEvent += UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
    m_UndoRedoControlInformationAnchorPins.Add(pin.PinIndex, value);
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Idempotent per tooth, so the success handler is subscribed at most once per record.
  /// </summary>
  public void InitializeUndoRedoControlInformation(Tooth tooth)
  {
    if (m_UndoRedoControlInformationsImplants.ContainsKey(tooth))
    {
      return;
    }
    UndoRedoControlInformation value = new UndoRedoControlInformation();
    value.OnUndoRedoActionSuccessEvent += UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
    m_UndoRedoControlInformationsImplants.Add(tooth, value);
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Replaces the tooth's record with a new one, which discards its undo history. The old record is
  /// unsubscribed first so it can no longer set the undo flag. A null or unknown tooth changes
  /// nothing.
  /// </summary>
  public void ReinitializeUndoRedoControlInformationOfTooth(Tooth tooth)
  {
    if (tooth != null && m_UndoRedoControlInformationsImplants.ContainsKey(tooth))
    {
      UndoRedoControlInformation obj = m_UndoRedoControlInformationsImplants[tooth];
      UndoRedoActionEventHandler value = UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
      obj.OnUndoRedoActionSuccessEvent -= value;
      m_UndoRedoControlInformationsImplants.Remove(tooth);
      InitializeUndoRedoControlInformation(tooth);
    }
    else
    {
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Same replacement for an anchor pin keyed by PinIndex; a pin without a record is left as it is.
  /// </summary>
  public void ReinitializeUndoRedoControlInformationOfAnchorPin(AnchorPin pin)
  {
    if (pin != null)
    {
      if (m_UndoRedoControlInformationAnchorPins.ContainsKey(pin.PinIndex))
      {
        UndoRedoControlInformation obj = m_UndoRedoControlInformationAnchorPins[pin.PinIndex];
        UndoRedoActionEventHandler value = UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
        obj.OnUndoRedoActionSuccessEvent -= value;
        m_UndoRedoControlInformationAnchorPins.Remove(pin.PinIndex);
        InitializeUndoRedoControlInformation(pin);
      }
    }
    else
    {
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Returns a rotation meant to be multiplied onto the implant's MatrixToWorld. It is the identity
  /// for invalid input or missing reference data and Matrix4.Zero for an unsupported pivot choice.
  /// When the prosthetic axis is aligned and differs from the insertion direction, a two-step
  /// rotation is built; otherwise it is one rotation from the first reference output onto the
  /// target axis.
  /// </summary>
  public Matrix4 GetOptimizedAlignmentTransformationForImplantConstruction(PlanningImplant implant, Vec3 desiredTargetAxis, [MarshalAs(UnmanagedType.U1)] bool alignProstheticAxis, ImplantAlignmentTypeParameter pivotPointParameter)
  {
    Matrix4 result = Matrix4.Identity;
    if (implant != null && implant.Tooth != null && !desiredTargetAxis.isNaN_Or_Infinity)
    {
      Vec3? referenceVector;
      Vec3? referenceVector2;
      Vec3? referenceVector3;
      // With the prosthetic axis, the first reference output comes from the top library part;
      // without it, from the implant's current position. The current-position outputs are always
      // fetched as well for the pivot and the insertion axis.
      if (alignProstheticAxis)
      {
        ImplantPlanningHelper.GetReferenceCoordinateSystemOfTopLibraryPart(implant.Tooth, out referenceVector, out referenceVector2, out referenceVector3);
      }
      else
      {
        ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implant.Tooth, considerProstheticConfig: false, ToothPartType.ImplantForImplantPlanning, out referenceVector, out referenceVector2, out referenceVector3);
      }
      ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(implant.Tooth, considerProstheticConfig: false, ToothPartType.ImplantForImplantPlanning, out var referenceVector5, out var referenceVector6, out var referenceVector7);
      if (referenceVector.HasValue && referenceVector3.HasValue && referenceVector7.HasValue)
      {
        Vec3 vec;
        switch (pivotPointParameter)
        {
          case ImplantAlignmentTypeParameter.PivotPointIsReferencePoint:
            // A setting chooses the pivot: the top part's reference point (third output of the
            // top-part system) or the implant's own reference point.
            vec = (ApplicationSettingsProviderImplantPlanning.Instance.UseTopReferencePointAsPivotPointForParallelizationAroundPivotPoint ? referenceVector3.Value : referenceVector7.Value);
            break;
          case ImplantAlignmentTypeParameter.PivotPointImplantCenter:
            // The implant centre as pivot is rejected for prosthetic alignment: it throws under a
            // debugger and otherwise returns Matrix4.Zero.
            if (alignProstheticAxis)
            {
              if (Debugger.IsAttached)
              {
                throw new Exception("Alignment using implant center as pivot point is not supported for aligning prosthetic axes.");
              }
              Matrix4 zero = Matrix4.Zero;
              GC.KeepAlive(this);
              return zero;
            }
            vec = implant.GetCenter();
            break;
          default:
            if (Debugger.IsAttached)
            {
              string text = pivotPointParameter.ToString();
              throw new Exception($"Unsupported alignment parameter when parallelizing implant axis to axis of other implant: {text}");
            }
            Matrix4 zero2 = Matrix4.Zero;
            GC.KeepAlive(this);
            return zero2;
        }
        if (!ApplicationSettingsProviderImplantPlanning.Instance.SuppressOptimizedParallelizationCalculationForParallelizingProstheticDirection && alignProstheticAxis && ImplantPlanningHelper.ImplantInsertionDirectionDiffersFromTopPartProstheticAxis(implant))
        {
          Vec3 value = referenceVector5.Value;
          Vec3 normalized = desiredTargetAxis.GetNormalized();
          // If the insertion axis already matches the target in either sign, the optimised path is
          // skipped and the simple rotation below is used.
          if (!value.isAlmostEqual(normalized))
          {
            normalized = -desiredTargetAxis.GetNormalized();
            if (!value.isAlmostEqual(normalized))
            {
              Vec3 value3 = referenceVector7.Value;
              Vec3 value4 = referenceVector5.Value;
              // Builds a plane from the implant's insertion axis and reference point and projects
              // both the prosthetic axis and the target onto it. The first rotation turns the
              // projected prosthetic axis onto the projected target around the reference point.
              // The second turns the rotated prosthetic axis onto the target around the pivot, and
              // the product of the two is returned.
              CPlane cPlane = new CPlane(value4, value3);
              Vec3 normalized2 = cPlane.projectVector(referenceVector.Value).GetNormalized();
              Vec3 normalized3 = cPlane.projectVector(desiredTargetAxis).GetNormalized();
              Vec3 value5 = referenceVector7.Value;
              Matrix4 matrix = Matrix4.Rotation(in normalized2, in normalized3, in value5);
              Vec3 value6 = referenceVector.Value;
              Matrix4 matrix2 = Matrix4.Rotation(matrix.MultDirMatrix(in value6), desiredTargetAxis, in vec);
              result = matrix * matrix2;
              GC.KeepAlive(this);
              return result;
            }
          }
        }
        Vec3 rotationStartAxis = referenceVector.Value;
        result = Matrix4.Rotation(in rotationStartAxis, in desiredTargetAxis, in vec);
      }
    }
    GC.KeepAlive(this);
    return result;
  }

  /// <summary>
  /// Aligns several implants at once after storing a position-only backup of each. It returns
  /// quietly for an empty parameter set, an empty implant list, or a reference implant that is
  /// itself in the list. An unknown alignment type throws in every build, not only under a
  /// debugger.
  /// </summary>
  public void AlignImplants(ImplantAlignmentParameterSet parameterSet)
  {
    if (parameterSet == null)
    {
      GC.KeepAlive(this);
      return;
    }
    List<PlanningImplant> implantsToProcess = parameterSet.ImplantsToProcess;
    if (implantsToProcess == null || implantsToProcess.Count == 0)
    {
      GC.KeepAlive(this);
      return;
    }
    PlanningImplant referenceImplant = parameterSet.ReferenceImplant;
    if (referenceImplant != null && parameterSet.ImplantsToProcess.Contains(referenceImplant))
    {
      GC.KeepAlive(this);
      return;
    }
    // Debug-only check that neither the reference nor any processed implant is a secondary copy
    // from a planning view.
    if (Debugger.IsAttached)
    {
      if (ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(parameterSet.ReferenceImplant) != null)
      {
        throw new Exception("Do not align implants to planning implants of secondary views. Use primary implant instead.");
      }
      foreach (PlanningImplant item in parameterSet.ImplantsToProcess)
      {
        if (ImplantPlanningHelper.GetImplantPlanningViewOfSecondaryViewerObject(item) != null)
        {
          throw new Exception("Do not align implants of secondary views. Align primary implant instead.");
        }
      }
    }
    foreach (PlanningImplant item2 in parameterSet.ImplantsToProcess)
    {
      item2.Backup_StoreData(justPositionMatrix: true);
    }
    switch (parameterSet.AlignmentType)
    {
      case ImplantAlignmentType.ParallelizeToAxis:
        // ParallelizeToAxis needs a finite, non-zero axis; otherwise it throws under a debugger or
        // returns without moving anything.
        if (parameterSet.AlignmentAxis.isNaN_Or_Infinity || parameterSet.AlignmentAxis.isZeroVector)
        {
          if (Debugger.IsAttached)
          {
            string text2 = parameterSet.AlignmentType.ToString();
            throw new Exception("An axis is required to align other implants to it when using alignment type " + text2 + ".");
          }
          GC.KeepAlive(this);
          return;
        }
        foreach (PlanningImplant item3 in parameterSet.ImplantsToProcess)
        {
          Vec3 pivotPoint = Vec3.NaN;
          switch (parameterSet.AlignmentParameter)
          {
            case ImplantAlignmentTypeParameter.PivotPointIsReferencePoint:
              if (ImplantPlanningHelper.GetReferenceCoordinateSystemForCurrentPosition(item3.Tooth, considerProstheticConfig: false, ToothPartType.ImplantForImplantPlanning, out var _, out var _, out var referenceVector))
              {
                pivotPoint = referenceVector.Value;
              }
              break;
            case ImplantAlignmentTypeParameter.PivotPointImplantCenter:
              pivotPoint = item3.GetCenter();
              break;
            default:
              if (Debugger.IsAttached)
              {
                throw new Exception("When parallelizing implants, define correct type of pivot point.");
              }
              GC.KeepAlive(this);
              return;
          }
          // An implant whose pivot stays NaN, because no reference system was found, is left where
          // it is. The others have their AxisUp rotated onto the axis around their pivot.
          if (!pivotPoint.isNaN_Or_Infinity)
          {
            Vec3 axisUp = item3.AxisUp;
            Vec3 alignmentAxis = parameterSet.AlignmentAxis;
            Vec3 value = pivotPoint;
            Matrix4 matrix = Matrix4.Rotation(in axisUp, in alignmentAxis, in value);
            Matrix4 matrixToWorld = item3.MatrixToWorld * matrix;
            item3.MatrixToWorld = matrixToWorld;
          }
        }
        break;
      case ImplantAlignmentType.ParallelizeImplantAxisToImplantAxisIn3D:
      case ImplantAlignmentType.ParallelizeProstheticAxisToProstheticAxisIn3D:
      case ImplantAlignmentType.ParallelizeImplantAxisToProstheticAxisIn3D:
      case ImplantAlignmentType.ParallelizeProstheticAxisToImplantAxisIn3D:
        {
          PlanningImplant referenceImplant2 = parameterSet.ReferenceImplant;
          if (referenceImplant2 == null)
          {
            if (Debugger.IsAttached)
            {
              string text = parameterSet.AlignmentType.ToString();
              throw new Exception("An implant is required to align other implants to it when using alignment type " + text + ".");
            }
            GC.KeepAlive(this);
            return;
          }
          Vec3? referenceVector2;
          // The reference axis is the reference implant's prosthetic axis from its top library
          // part when the type ends in ProstheticAxisIn3D; otherwise it is the implant's current
          // occlusal axis. For example, ParallelizeImplantAxisToProstheticAxisIn3D turns each
          // implant's own axis onto the reference prosthetic axis.
          if (parameterSet.AlignmentType == ImplantAlignmentType.ParallelizeProstheticAxisToProstheticAxisIn3D || parameterSet.AlignmentType == ImplantAlignmentType.ParallelizeImplantAxisToProstheticAxisIn3D)
          {
            ImplantPlanningHelper.GetReferenceAxisOcclusalOfTopLibraryPart(referenceImplant2.Tooth, out referenceVector2);
          }
          else
          {
            ImplantPlanningHelper.GetReferenceAxisOcclusalForCurrentPosition(referenceImplant2.Tooth, considerProstheticConfig: false, ToothPartType.ImplantForImplantPlanning, out referenceVector2);
          }
          if (referenceVector2.HasValue)
          {
            foreach (PlanningImplant item4 in parameterSet.ImplantsToProcess)
            {
              ImplantAlignmentTypeParameter alignmentParameter = parameterSet.AlignmentParameter;
              byte alignProstheticAxis;
              // The prosthetic axis of the processed implant is moved only for types that start
              // with ParallelizeProstheticAxis; the others move the implant axis.
              switch (parameterSet.AlignmentType)
              {
                default:
                  alignProstheticAxis = 0;
                  break;
                case ImplantAlignmentType.ParallelizeProstheticAxisToProstheticAxisIn3D:
                case ImplantAlignmentType.ParallelizeProstheticAxisToImplantAxisIn3D:
                  alignProstheticAxis = 1;
                  break;
              }
              Vec3 value2 = referenceVector2.Value;
              Matrix4 optimizedAlignmentTransformationForImplantConstruction = GetOptimizedAlignmentTransformationForImplantConstruction(item4, value2, alignProstheticAxis != 0, alignmentParameter);
              Matrix4 matrixToWorld2 = item4.MatrixToWorld * optimizedAlignmentTransformationForImplantConstruction;
              item4.MatrixToWorld = matrixToWorld2;
            }
          }
          break;
        }
      default:
        {
          string text3 = parameterSet.AlignmentType.ToString();
          throw new Exception("Unsupported AlignmentType when aligning implants: " + text3);
        }
    }
    // After any successful alignment, panorama copies, texts, direction arrows and collision
    // colours are refreshed and each view refocuses with camera realignment.
    foreach (PlanningImplant item5 in parameterSet.ImplantsToProcess)
    {
      UpdatePanoramaMappedImplantAndSuperstructureMeshes(item5, useFastImpreciseMapping: false, copySourceMeshToPanoramaObjectBeforeUpdating: false);
      ImplantPlanningHelper.UpdateImplantTextObject(item5, updateDifferences: true);
    }
    ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
    Jaw jaw = GetJaw();
    RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
    foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
    {
      openedImplantPlanningView.UpdateImplantFocus(realignCamera: true, suppressFocusLostNotification: true);
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Rolls the step back to the PrepareAction snapshots. The order matters: teeth and implants are
  /// restored first, then fixation links, configurations and surgical guide setup, and after that
  /// hulls, directions, focus, panorama copies and collision colours are rebuilt from the restored
  /// state.
  /// </summary>
  public override void UndoAction()
  {
    if (!LockInvasivePartsModificationMode)
    {
      Jaw jaw = GetJaw();
      // Teeth not present in the snapshot are removed from the jaw. Teeth whose original implant
      // type is not a planning type lose their nerve parts.
      foreach (Tooth item in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
      {
        if (item != null)
        {
          if (m_JawTeethSetupBackup == null)
          {
            continue;
          }
          if (!m_JawTeethSetupBackup.ContainsKey(item))
          {
            jaw.RemoveTooth(item);
          }
          else if (!ImplantTypeCollection.ImplantPlanningTypesToBeSet.Contains(m_JawTeethSetupBackup[item].Key.Value))
          {
            item.RemoveParts(ToothPartTypeCollection.ImplantPlanningNerveToothParts);
          }
        }
      }
      // Snapshot teeth missing from the jaw are added back. base.Teeth is reassigned rather than
      // edited in place so that its setter runs.
      foreach (Tooth key in m_JawTeethSetupBackup.Keys)
      {
        if (key != null && m_JawTeethSetupBackup != null && !jaw.Teeth.Contains(key))
        {
          jaw.AddTooth(key);
        }
        if (!base.Teeth.Contains(key))
        {
          List<Tooth> teeth = base.Teeth;
          teeth.Add(key);
          base.Teeth = teeth;
        }
      }
      // An implant on a tooth with no non-empty configuration backup did not exist at step start
      // and is deleted.
      foreach (Tooth applicableTooth in ApplicableTeeth)
      {
        if (ImplantPlanningHelper.HasImplant(applicableTooth) && !ToothHasBackup(applicableTooth))
        {
          List<PlanningImplant> implantsToBeDeleted = new List<PlanningImplant>(Enumerable.Repeat((PlanningImplant)applicableTooth[ToothPartType.ImplantForImplantPlanning], 1));
          DeleteImplantsWithDeleteImplantManager(implantsToBeDeleted);
        }
      }
    }
    // Registration pins and their children are detached from the anchor pins here; the fixation
    // backup below re-attaches them to their recorded parents.
    foreach (AnchorPin anchorPin in ImplantPlanningHelper.AnchorPins)
    {
      ToothPart associatedPartOfType = anchorPin.GetAssociatedPartOfType(ToothPartType.NonInvasiveImplantPlanningRegistrationPins);
      if (associatedPartOfType == null)
      {
        continue;
      }
      foreach (ViewerObject item2 in associatedPartOfType.ChildObjectsRecursiveInAnyViewer)
      {
        associatedPartOfType.DeattachViewerObject(item2);
      }
      anchorPin.DeattachViewerObject(associatedPartOfType);
    }
    // The base undo runs only when at least one configuration backup entry exists, including empty
    // ones.
    if (m_ConfigBackups.Count > 0)
    {
      base.UndoAction();
    }
    if (FixationParentChildBackup != null)
    {
      foreach (Tooth applicableTooth2 in ApplicableTeeth)
      {
        foreach (ToothPart item3 in applicableTooth2.GetPartsOfTypes(ToothPartTypeCollection.FixationParts))
        {
          if (FixationParentChildBackup.ContainsKey(item3))
          {
            FixationParentChildBackup[item3].AttachViewerObject(item3);
          }
        }
      }
      FixationParentChildBackup.Clear();
      FixationParentChildBackup = null;
    }
    if (!LockInvasivePartsModificationMode)
    {
      RestoreImplantConfigSetup();
      RestoreTeethSetup();
    }
    // The applicable-teeth cache is flushed because teeth may have been added or removed above.
    ApplicableTeethFlushCache();
    RestoreSurgicalGuideConfigSetup();
    GetJaw().ImplantPlanningData.SafetyDistanceInvasiveParts = m_safetyDistanceImplantBackupAtProcessorStart;
    GetJaw().ImplantPlanningData.SafetyDistanceAnchorPins = m_safetyDistanceAnchorPinBackupAtProcessorStart;
    CurrentInspectionModeState = m_currentInspectionModeStateAtProcessorStart;
    ImplantPlanningHelper.ResynchronizeToothPartsInOpenedSecondaryViews();
    foreach (Tooth tooth in GetJaw().Teeth)
    {
      UpdateImplantCollisionHullAndSafetyDistanceObject(tooth);
    }
    foreach (AnchorPin anchorPin2 in ImplantPlanningHelper.AnchorPins)
    {
      AnchorPinSafetyDistanceObject safetyDistanceObject = anchorPin2.SafetyDistanceObject;
      ViewerObject collisionHullObject_InternalForCollisionDetection = anchorPin2.CollisionHullObject_InternalForCollisionDetection;
      ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(anchorPin2, collisionHullObject_InternalForCollisionDetection, safetyDistanceObject);
    }
    CheckAndUpdateImplantDirectionsAndRemoveDispensableOnes();
    // Focuses the implant on the first applicable tooth that has a live implant, refreshes its
    // secondary copies, then stops.
    foreach (Tooth applicableTooth3 in ApplicableTeeth)
    {
      if (!ImplantPlanningHelper.HasImplant(applicableTooth3) || applicableTooth3.GetPartByType(ToothPartType.ImplantForImplantPlanning).IsDisposedViewerObject)
      {
        continue;
      }
      ImplantPlanningHelper.FocusedImplant = (PlanningImplant)applicableTooth3.GetPartByType(ToothPartType.ImplantForImplantPlanning);
      foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        if (openedImplantPlanningView.GetSecondary(ImplantPlanningHelper.FocusedImplant) is ToothPart toothPart)
        {
          toothPart.Refresh(includeAxes: true);
        }
      }
      break;
    }
    // If no usable focus remains, for example because the focused implant was disposed or lost its
    // tooth, any plannable part is focused instead.
    if (ImplantPlanningHelper.FocusedImplant == null || (ImplantPlanningHelper.FocusedImplant != null && (ImplantPlanningHelper.FocusedImplant.IsDisposedViewerObject || ImplantPlanningHelper.FocusedImplant.Tooth == null)))
    {
      ImplantPlanningHelper.FocusedImplant = ImplantPlanningHelper.GetArbitraryImplantPlanningPartToFocus();
    }
    ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
    ReattachToothPartsToPlanningImplants();
    ReattachToothPartsToSleeve();
    ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
    ImplantPlanningHelper.UpdateImplantTextObjects();
    ImplantPlanningHelper.UpdateAnchorPinTextObjects();
    foreach (PlanningImplant applicableImplant in ApplicableImplants)
    {
      UpdatePanoramaMappedImplantAndSuperstructureMeshes(applicableImplant, useFastImpreciseMapping: false, copySourceMeshToPanoramaObjectBeforeUpdating: true);
    }
    foreach (AnchorPin anchorPin3 in ImplantPlanningHelper.AnchorPins)
    {
      UpdatePanoramaMappedAnchorPinMeshes(anchorPin3, useFastImpreciseMapping: false, copySourceMeshToPanoramaObjectBeforeUpdating: true);
    }
    Jaw jaw2 = GetJaw();
    RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw2);
    // Replays the sinus colouring flags stored by PrepareAction; this needs that backup, since the
    // restore sets the static field to null.
    RestoreSinusCollisionsBackup();
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Returns a flat list of pairs: a sinus segmentation object followed by an invasive part that
  /// collides with it. A pair is kept only when the invasive part collides with no other tested
  /// non-sinus part. For example, an implant touching the sinus and also another implant gives no
  /// pair. A sinus object can appear several times.
  /// </summary>
  public static List<ToothPart> GetSinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts(Jaw jaw)
  {
    List<ToothPart> list = jaw.AllPartsOfType(ToothPartType.ImplantPositioningSinusSegmentationObjects);
    List<ToothPart> list2 = new List<ToothPart>();
    foreach (ToothPart item in jaw.AllPartsOfTypes(ToothPartTypeCollection.TestForCollisionsInImplantPlanning))
    {
      if (item.PartType != ToothPartType.ImplantPositioningSinusSegmentationObjects)
      {
        list2.Add(item);
      }
    }
    List<ToothPart> list3 = new List<ToothPart>();
    foreach (ToothPart item2 in list)
    {
      foreach (ToothPart item3 in list2)
      {
        if (!ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(item3.PartType) || !DoToothPartsCollide(item2, item3, GetAllowedSafetyDistance(item2, item3, jaw)))
        {
          continue;
        }
        bool collidesWithOtherPart = false;
        foreach (ToothPart item4 in list2)
        {
          if (item3 != item4 && DoToothPartsCollide(item4, item3, GetAllowedSafetyDistance(item4, item3, jaw)))
          {
            collidesWithOtherPart = true;
            break;
          }
        }
        if (!collidesWithOtherPart)
        {
          list3.Add(item2);
          list3.Add(item3);
        }
      }
    }
    return list3;
  }

  /// <summary>
  /// Re-applies the accepted colouring only after the last prompt was accepted, and stores no
  /// backup.
  /// </summary>
  public static void UpdateSinusSegmentationAndInvasivePartsCollisions(Jaw jaw)
  {
    if (_lastSinusCollisionsAccepted)
    {
      UpdateSinusSegmentationAndInvasivePartsCollisions(jaw, accepted: true, storeBackup: false);
    }
  }

  /// <summary>
  /// Applies the accepted flag to isolated sinus pairs. When none exist it falls back to all
  /// invasive parts and first reruns detection if any of them is still marked colliding. With
  /// storeBackup it starts a new backup and records each part's original colour flag the first time
  /// the part is seen.
  /// </summary>
  public static void UpdateSinusSegmentationAndInvasivePartsCollisions(Jaw jaw, [MarshalAs(UnmanagedType.U1)] bool accepted, [MarshalAs(UnmanagedType.U1)] bool storeBackup)
  {
    if (storeBackup)
    {
      _sinusCollisionsBackup = new Dictionary<ToothPart, bool>();
    }
    List<ToothPart> sinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts = GetSinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts(jaw);
    if (sinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts.Count == 0)
    {
      sinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts = jaw.AllPartsOfTypes(ToothPartTypeCollection.InvasiveImplantPlanningParts);
      bool flag = false;
      foreach (ToothPart invasivePart in sinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts)
      {
        flag |= (invasivePart as ImplantPlanningToothPart).IsColliding;
      }
      if (flag)
      {
        RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.InvasiveImplantPlanningParts, jaw);
      }
    }
    foreach (ToothPart item in sinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts)
    {
      if (!(item is ImplantPlanningToothPart implantPlanningToothPart))
      {
        continue;
      }
      if (storeBackup && !_sinusCollisionsBackup.ContainsKey(item))
      {
        _sinusCollisionsBackup[item] = implantPlanningToothPart.KeepsOriginalColorEvenOnCollision;
      }
      ApplySinusCollisionValue(implantPlanningToothPart, accepted);
    }
  }

  /// <summary>
  /// Sinus objects also record whether their intersections are accepted. The colour flag is copied
  /// to the secondary copies in every opened view, and for implants and anchor pins also to the
  /// safety-distance objects of those copies.
  /// </summary>
  public static void ApplySinusCollisionValue(ImplantPlanningToothPart iptp, [MarshalAs(UnmanagedType.U1)] bool value)
  {
    if (iptp.PartType == ToothPartType.ImplantPositioningSinusSegmentationObjects)
    {
      iptp.HasAcceptedIntersectionsWithInvasiveParts = value;
    }
    iptp.KeepsOriginalColorEvenOnCollision = value;
    iptp.UpdateVisualization();
    foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
    {
      if (!(openedImplantPlanningView.GetSecondary(iptp) is ImplantPlanningToothPart implantPlanningToothPart))
      {
        continue;
      }
      implantPlanningToothPart.KeepsOriginalColorEvenOnCollision = value;
      if (implantPlanningToothPart is PlanningImplant planningImplant && planningImplant.SafetyDistanceObject != null)
      {
        planningImplant.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = value;
        planningImplant.SafetyDistanceObject.UpdateVisualization();
      }
      else if (implantPlanningToothPart is AnchorPin anchorPin && anchorPin.SafetyDistanceObject != null)
      {
        anchorPin.SafetyDistanceObject.KeepsOriginalColorEvenOnCollision = value;
        anchorPin.SafetyDistanceObject.UpdateVisualization();
      }
      implantPlanningToothPart.UpdateVisualization();
    }
  }

  /// <summary>
  /// Replays the saved colour flags and discards the backup; a second call without a new backup
  /// finds the field null.
  /// </summary>
  public static void RestoreSinusCollisionsBackup()
  {
    foreach (ToothPart key in _sinusCollisionsBackup.Keys)
    {
      bool value = _sinusCollisionsBackup[key];
      ApplySinusCollisionValue(key as ImplantPlanningToothPart, value);
    }
    _sinusCollisionsBackup.Clear();
    _sinusCollisionsBackup = null;
  }

  /// <summary>
  /// Runs detection, which recolours parts as a side effect, and classifies the colliding parts. A
  /// nerve part wins at once. Otherwise anchor pins together with implants give the combined result
  /// and anchor pins alone give the pin result. For example, [Implant, AnchorPin] gives the
  /// anchor-pin-and-implant result and [Implant, Implant] gives the generic one.
  /// </summary>
  public static ImplantPlanningCollisionDetectionResult GetCollisionDetectionResult(Jaw jaw)
  {
    List<ToothPart> list = RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
    if (list.Count > 0)
    {
      bool flag = false;
      bool flag2 = false;
      foreach (ToothPart item in list)
      {
        if (ToothPartTypeCollection.ImplantPlanningNerveToothParts.Contains(item.PartType))
        {
          return ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithNerves;
        }
        flag2 = item.PartType == ToothPartType.AnchorPin || flag2;
        flag = item.PartType == ToothPartType.ImplantForImplantPlanning || flag;
      }
      if (flag2)
      {
        return flag ? ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants : ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPins;
      }
      return ImplantPlanningCollisionDetectionResult.CollisionsDetectedWithoutAnyCollisionsWithNerves;
    }
    return ImplantPlanningCollisionDetectionResult.NoCollision;
  }

  /// <summary>
  /// Returns true when the plan may proceed. If the only relevant collisions include isolated sinus
  /// pairs, the user is asked and choice 0 accepts. The answer is returned even when other
  /// collisions exist. Every other collision result shows a message and returns false.
  /// </summary>
  public static bool RunCollisionDetectionAndInformUserAboutResult(Jaw jaw)
  {
    ImplantPlanningCollisionDetectionResult collisionDetectionResult = GetCollisionDetectionResult(jaw);
    _lastSinusCollisionsAccepted = false;
    switch (collisionDetectionResult)
    {
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedWithoutAnyCollisionsWithNerves:
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPins:
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants:
        {
          // Without isolated sinus pairs the switch falls through to the plain collision messages
          // below.
          if (GetSinusSegmentationObjectsCollidingWithInvasivePartsAndInvasiveParts(jaw).Count <= 0)
          {
            break;
          }
          List<MultiMessageBoxItemData> list = new List<MultiMessageBoxItemData>();
          list.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Continue.Title"], ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Continue.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["Ok.Icon"]));
          list.Add(new MultiMessageBoxItemData(ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Cancel.Title"], ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Cancel.Description"], (System.Windows.Media.ImageSource)ConfigBase.Icon["Cancel.Icon"]));
          string body = ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Description"];
          _lastSinusCollisionsAccepted = MultiMessageBoxMoveable.Show(ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Title"], body, list, MessageBoxImage.Exclamation) == 0;
          if (_lastSinusCollisionsAccepted)
          {
            string caption = ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Notification.Title"];
            string message = ConfigBase.Translation["ImplantPositioningProcessor.SinusSegmentationObjectsCollidingWithInvasiveParts.Notification.Message"];
            SolverenNotification.Show(message, caption, MessageBoxImage.Exclamation, withCancelButton: true);
          }
          return _lastSinusCollisionsAccepted;
        }
    }
    switch (collisionDetectionResult)
    {
      case ImplantPlanningCollisionDetectionResult.NoCollision:
        return true;
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithNerves:
        {
          string caption2 = ConfigBase.Translation["ImplantPositioningProcessor.CollisionWithCanalMessage_Caption"];
          SolverenMessageBox.Show(ConfigBase.Translation["ImplantPositioningProcessor.CollisionWithCanalMessage_Content"], caption2, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedWithoutAnyCollisionsWithNerves:
        {
          string caption3 = ConfigBase.Translation["ImplantPositioningProcessor.CollidingToothpartsMessage_Caption"];
          SolverenMessageBox.Show(ConfigBase.Translation["ImplantPositioningProcessor.CollidingToothpartsMessage_Content"], caption3, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPins:
        {
          string caption4 = ConfigBase.Translation["ImplantPositioningProcessor.CollisionWithAnchorPinMessage_Caption"];
          SolverenMessageBox.Show(ConfigBase.Translation["ImplantPositioningProcessor.CollisionWithAnchorPinMessage_Content"], caption4, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      case ImplantPlanningCollisionDetectionResult.CollisionsDetectedIncludingCollisionsWithAnchorPinsAndImplants:
        {
          string caption5 = ConfigBase.Translation["ImplantPositioningProcessor.CollisionWithAnchorPinAndImplantMessage_Caption"];
          SolverenMessageBox.Show(ConfigBase.Translation["ImplantPositioningProcessor.CollisionWithAnchorPinAndImplantMessage_Content"], caption5, MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      default:
        {
          string text = collisionDetectionResult.ToString();
          throw new Exception("Unhandled collision detection result: " + text);
        }
    }
  }

  /// <summary>
  /// Tests every unordered pair once, since only pairs where the first ID is higher are checked,
  /// and only pairs with at least one invasive part. Parts are compared at the clearance given by
  /// GetAllowedSafetyDistance. Colliding parts are returned without duplicates, and IsColliding is
  /// written to every tested part, its secondary copies and its safety-distance object. Without a
  /// jaw or planning data it returns an empty list and colours nothing.
  /// </summary>
  public static List<ToothPart> RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection partTypes, Jaw jaw)
  {
    List<ToothPart> list = new List<ToothPart>();
    if (jaw == null || jaw.ImplantPlanningData == null)
    {
      return list;
    }
    List<ToothPart> list2 = jaw.AllPartsOfTypes(partTypes);
    foreach (ToothPart item in list2)
    {
      foreach (ToothPart item2 in list2)
      {
        if (item.ViewerObjectID <= item2.ViewerObjectID || (!ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(item.PartType) && !ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(item2.PartType)) || !DoToothPartsCollide(item, item2, GetAllowedSafetyDistance(item, item2, jaw)))
        {
          continue;
        }
        if (!list.Contains(item))
        {
          list.Add(item);
        }
        if (!list.Contains(item2))
        {
          list.Add(item2);
        }
      }
    }
    // Parts that are not ImplantPlanningToothPart get no flag themselves; only implants and anchor
    // pins have safety-distance objects to flag.
    foreach (ToothPart item3 in list2)
    {
      if (item3 is ImplantPlanningToothPart)
      {
        ImplantPlanningToothPart implantPlanningToothPart = (ImplantPlanningToothPart)item3;
        implantPlanningToothPart.IsColliding = list.Contains(item3);
        foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
          if (openedImplantPlanningView.GetSecondary(item3) is ImplantPlanningToothPart implantPlanningToothPart2)
          {
            implantPlanningToothPart2.IsColliding = list.Contains(item3);
          }
        }
      }
      ImplantPlanningSafetyDistanceObject implantPlanningSafetyDistanceObject = null;
      if (item3 is PlanningImplant planningImplant)
      {
        implantPlanningSafetyDistanceObject = planningImplant.SafetyDistanceObject;
      }
      else if (item3 is AnchorPin anchorPin)
      {
        implantPlanningSafetyDistanceObject = anchorPin.SafetyDistanceObject;
      }
      if (implantPlanningSafetyDistanceObject == null)
      {
        continue;
      }
      implantPlanningSafetyDistanceObject.IsColliding = list.Contains(item3);
      foreach (ImplantPlanningView openedImplantPlanningView2 in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        if (openedImplantPlanningView2.GetSecondary(implantPlanningSafetyDistanceObject) is ImplantPlanningToothPart implantPlanningToothPart3)
        {
          implantPlanningToothPart3.IsColliding = list.Contains(item3);
        }
      }
    }
    return list;
  }

  /// <summary>
  /// Keeps direction objects in step with the planning implants. Objects of existing implants are
  /// updated, objects of removed implants are taken out of their viewer unless the implant is being
  /// disposed, and implants without one get a new object. Keys to drop are collected first so the
  /// dictionary is not changed during enumeration.
  /// </summary>
  public void CheckAndUpdateImplantDirectionsAndRemoveDispensableOnes()
  {
    if (GetJaw() == null)
    {
      return;
    }
    List<PlanningImplant> list = new List<PlanningImplant>(new List<PlanningImplant>());
    foreach (PlanningImplant key in GetJaw().ImplantPlanningData.ImplantDirectionObjects.Keys)
    {
      if (ImplantPlanningHelper.PlanningImplants.Contains(key))
      {
        ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(key);
      }
      else
      {
        list.Add(key);
      }
    }
    foreach (PlanningImplant item in list)
    {
      if (!item.IsDisposedViewerObjectOrIsDisposalInProgress)
      {
        CanvasObject canvasObject = GetJaw().ImplantPlanningData.ImplantDirectionObjects[item];
        if (canvasObject != null && canvasObject.Viewer != null)
        {
          GetJaw().ImplantPlanningData.ImplantDirectionObjects[item].Viewer.RemoveObject(GetJaw().ImplantPlanningData.ImplantDirectionObjects[item]);
        }
      }
      GetJaw().ImplantPlanningData.ImplantDirectionObjects.Remove(item);
    }
    foreach (PlanningImplant planningImplant in ImplantPlanningHelper.PlanningImplants)
    {
      if (!GetJaw().ImplantPlanningData.ImplantDirectionObjects.ContainsKey(planningImplant))
      {
        CreateImplantDirectionObject(planningImplant);
      }
    }
  }

  /// <summary>
  /// Returns null unless the configuration names a library entry and a file. The new implant is
  /// moved so its centre lands on location and is then oriented. For example, a centre at (1,0,0)
  /// and a location at (3,2,0) give the translation (2,2,0).
  /// </summary>
  public PlanningImplant CreateImplantAndAdditionalParts(Tooth tooth, Vec3 location, Matrix4 orientation, ImplantConfig implantConfig)
  {
    PlanningImplant planningImplant = null;
    if (implantConfig.SelectedLibraryEntry != null && !string.IsNullOrWhiteSpace(implantConfig.SelectedImplantForImplantPlanningFilename))
    {
      planningImplant = CreatePlanningImplant(implantConfig, tooth);
    }
    if (planningImplant == null)
    {
      return null;
    }
    Vec3 translation = location - planningImplant.GetCenter();
    Matrix4 matrixToWorld = Matrix4.Translation(in translation) * orientation;
    planningImplant.MatrixToWorld = matrixToWorld;
    planningImplant.ImplantClickPoint = location;
    // The implant is registered with CurrentTooth's undo record, which may not be the tooth passed
    // in, and nothing is registered when no tooth is current.
    UndoRedoControlInformationOfCurrentTooth?.AddPart(planningImplant);
    UpdateImplantDummy(tooth);
    UpdateImplantCollisionHullAndSafetyDistanceObject(tooth);
    ImplantPlanningHelper.UpdateImplantTextObject(planningImplant, updateDifferences: true);
    UpdatePanoramaMappedImplantAndSuperstructureMeshes(planningImplant, useFastImpreciseMapping: false, copySourceMeshToPanoramaObjectBeforeUpdating: false);
    planningImplant.Visible = true;
    GC.KeepAlive(this);
    return planningImplant;
  }

  /// <summary>
  /// Only a configuration with an implant file name replaces the implant; otherwise null is
  /// returned and nothing changes.
  /// </summary>
  public ToothPart ApplyImplantConfiguration(Tooth tooth, ImplantConfig newImplantConfig)
  {
    if (!string.IsNullOrWhiteSpace(newImplantConfig.SelectedImplantForImplantPlanningFilename))
    {
      GC.KeepAlive(this);
      return ReplaceImplantConfig(tooth, newImplantConfig);
    }
    return null;
  }

  /// <summary>
  /// Replaces the stock abutment only when one already exists and the new configuration differs
  /// from it and names a file; otherwise null is returned.
  /// </summary>
  public ToothPart ApplyAbutmentConfiguration(Tooth tooth, ImplantConfig newAbutmentConfig)
  {
    if (tooth.ImplantConfigs.StockAbutmentConfig != null && newAbutmentConfig.SelectedLibraryEntry != null && !newAbutmentConfig.ConfigurationEquals(tooth.ImplantConfigs.StockAbutmentConfig) && !string.IsNullOrWhiteSpace(newAbutmentConfig.SelectedStockAbutmentFileName))
    {
      GC.KeepAlive(this);
      return ReplaceAbutmentConfig(tooth, newAbutmentConfig);
    }
    return null;
  }

  /// <summary>
  /// Same rule for the abutment interface (titan base): it must already exist, differ, and name an
  /// interface file.
  /// </summary>
  public ToothPart ApplyTitanBaseConfiguration(Tooth tooth, ImplantConfig newTitanBaseConfig)
  {
    if (tooth.ImplantConfigs.AbutmentInterfaceConfig != null && newTitanBaseConfig.SelectedLibraryEntry != null && !newTitanBaseConfig.ConfigurationEquals(tooth.ImplantConfigs.AbutmentInterfaceConfig) && !string.IsNullOrWhiteSpace(newTitanBaseConfig.SelectedInterfaceFilename))
    {
      GC.KeepAlive(this);
      return ReplaceTiBaseConfig(tooth, newTitanBaseConfig);
    }
    return null;
  }

  /// <summary>
  /// Callers must make sure the implant has no entry yet, because Dictionary.Add rejects a
  /// duplicate key.
  /// </summary>
  public CanvasObject CreateImplantDirectionObject(PlanningImplant implant)
  {
    if (implant == null)
    {
      return null;
    }
    Jaw jaw = GetJaw();
    CanvasObject canvasObject = ImplantPlanningHelper.CreateImplantDirection(GetScene(), jaw, implant);
    GetJaw().ImplantPlanningData.ImplantDirectionObjects.Add(implant, canvasObject);
    ImplantPlanningHelper.UpdateImplantDirectionInPrimaryCanvasObject(implant);
    implant.AttachViewerObjectToPlanningImplant(canvasObject);
    GC.KeepAlive(this);
    return canvasObject;
  }

  /// <summary>
  /// Loads the abutment into tooth and scene, names it with the invariant-culture tooth number
  /// (tooth 36 gives "AbutmentSupport36_ImplantPositioningProc"), attaches it to the implant and
  /// adds it to every opened view. Its interface part is attached but not added to views. Returns
  /// null if no abutment was created.
  /// </summary>
  public ToothPart CreateAbutment(ImplantConfig abutmentConfig, Tooth tooth, PlanningImplant pimp)
  {
    ImplantLibraryManager instance = ImplantLibraryManager.Instance;
    Scene scene = GetScene();
    instance.AddImplantConfigToToothAndSceneAndCheckSetup(abutmentConfig, ToothPartType.AbutmentSupport, tooth, scene);
    ToothPart partByType = tooth.GetPartByType(ToothPartType.AbutmentSupport);
    if (partByType != null)
    {
      string str = "_ImplantPositioningProc";
      partByType.NameShort = "AbutmentSupport" + tooth.ToothNumber.ToString(CultureInfo.InvariantCulture) + str;
      pimp.AttachViewerObjectToPlanningImplant(partByType);
      ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(partByType, addEventHandler: true);
      foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        openedImplantPlanningView.AddObject(partByType);
      }
    }
    ToothPart partByType2 = tooth.GetPartByType(ToothPartType.AbutmentSupportInterface);
    if (partByType2 != null)
    {
      pimp.AttachViewerObjectToPlanningImplant(partByType2);
    }
    GC.KeepAlive(this);
    return partByType;
  }

  /// <summary>
  /// Like CreateAbutment for the titan base. It is drawn at opacity 0.5 when the selection is
  /// without interface but an interface file is named, and opaque otherwise. The base interface is
  /// attached only when the titan base exists.
  /// </summary>
  public ToothPart CreateTitanBase(ImplantConfig tiBaseConfig, Tooth tooth, PlanningImplant pimp)
  {
    ImplantLibraryManager instance = ImplantLibraryManager.Instance;
    Scene scene = GetScene();
    instance.AddImplantConfigToToothAndSceneAndCheckSetup(tiBaseConfig, ToothPartType.ImplantAbutmentInterface, tooth, scene);
    ToothPart partByType = tooth.GetPartByType(ToothPartType.ImplantAbutmentInterface);
    if (partByType != null)
    {
      string str = "_ImplantPositioningProc";
      partByType.NameShort = "TitanBase" + tooth.ToothNumber.ToString(CultureInfo.InvariantCulture) + str;
      partByType.Opacity = 1.0;
      if (!tiBaseConfig.SelectedIsWithInterface && !string.IsNullOrEmpty(tiBaseConfig.SelectedInterfaceFilename))
      {
        partByType.Opacity = 0.5;
      }
      pimp.AttachViewerObjectToPlanningImplant(partByType);
      ImplantPlanningHelper.AddOrRemoveVisibilityOrOpacityChangedEventToViewerObject(partByType, addEventHandler: true);
      foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        openedImplantPlanningView.AddObject(partByType);
      }
      ToothPart partByType2 = tooth.GetPartByType(ToothPartType.BaseInterface);
      if (partByType2 != null)
      {
        pimp.AttachViewerObjectToPlanningImplant(partByType2);
      }
    }
    GC.KeepAlive(this);
    return partByType;
  }

  /// <summary>
  /// Always removes the existing dummy first, then loads a new one only if the library specifies it
  /// for this implant. If the cache is reported invalid, loading is retried once with the valid
  /// configuration carried by the exception. The new dummy is hidden, not clickable and drawn at
  /// 0.6 opacity.
  /// </summary>
  public void UpdateImplantDummy(Tooth tooth)
  {
    if (tooth == null)
    {
      return;
    }
    PlanningImplant planningImplant = (PlanningImplant)tooth[ToothPartType.ImplantForImplantPlanning];
    ToothPart toothPart = tooth[ToothPartType.ImplantDummyPart];
    if (toothPart != null)
    {
      if (planningImplant != null && planningImplant.IsAttachedViewerObject(toothPart))
      {
        planningImplant.DeattachViewerObjectFromPlanningImplant(toothPart);
      }
      tooth.RemovePart(toothPart);
    }
    if (planningImplant != null && planningImplant.IsDummySpecifiedInLibrary && tooth.ImplantConfigs != null && tooth.ImplantConfigs.ImplantForImplantPlanningConfig != null)
    {
      ToothPart toothPart2 = null;
      try
      {
        toothPart2 = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.LoadImplantPartFromCompatibleImplantConfig(GetScene(), ToothPartType.ImplantDummyPart, tooth.ImplantConfigs.ImplantForImplantPlanningConfig, planningImplant);
      }
      catch (FileUtils.CacheInvalidException ex)
      {
        if (ex.ValidConfig != null)
        {
          toothPart2 = tooth.ImplantConfigs.ImplantForImplantPlanningConfig.LoadImplantPartFromCompatibleImplantConfig(GetScene(), ToothPartType.ImplantDummyPart, ex.ValidConfig as ImplantConfig, planningImplant);
        }
      }
      if (toothPart2 != null)
      {
        tooth.AddPart(toothPart2);
        planningImplant.AttachViewerObjectToPlanningImplant(toothPart2);
        string str = "_ImplantPositioningProc";
        toothPart2.NameShort = "ImplantDummy" + tooth.ToothNumber.ToString(CultureInfo.InvariantCulture) + str;
        toothPart2.IsMouseCollider = MouseColliderState.Off;
        toothPart2.Opacity = 0.6;
        toothPart2.Visible = false;
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Rebuilds the implant's collision hull and safety-distance object, adds the latter to every
  /// opened view that lacks a copy, and sets its iso level from the invasive-part safety distance
  /// (0.5 gives 0.5f). Under a debugger an implant part that is not exactly a PlanningImplant
  /// throws.
  /// </summary>
  public void UpdateImplantCollisionHullAndSafetyDistanceObject(Tooth tooth)
  {
    if (tooth != null)
    {
      if (Debugger.IsAttached && tooth[ToothPartType.ImplantForImplantPlanning] != null && tooth[ToothPartType.ImplantForImplantPlanning].GetType() != typeof(PlanningImplant))
      {
        throw new Exception("Tried to update implant collision hull and safety distance object for implant which is no PlanningImplant");
      }
      if (tooth[ToothPartType.ImplantForImplantPlanning] is PlanningImplant planningImplant)
      {
        ImplantPlanningSafetyDistanceObject safetyDistanceObject = planningImplant.SafetyDistanceObject;
        ViewerObject collisionHullObject_InternalForCollisionDetection = planningImplant.CollisionHullObject_InternalForCollisionDetection;
        ImplantPlanningHelper.UpdateCollisionHullAndSafetyDistanceObject(planningImplant, collisionHullObject_InternalForCollisionDetection, safetyDistanceObject);
        foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
          if (openedImplantPlanningView.GetSecondary(planningImplant.SafetyDistanceObject) == null)
          {
            openedImplantPlanningView.AddObject(planningImplant.SafetyDistanceObject);
          }
        }
        float isoLevelOfVolumeMesh = (float)GetJaw().ImplantPlanningData.SafetyDistanceInvasiveParts;
        ImplantPlanningUtilities.SetIsoLevelOfVolumeMesh(planningImplant.SafetyDistanceObject, isoLevelOfVolumeMesh);
      }
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// The returned part is whatever the library manager produced. Visibility, opacity (0.5 for a
  /// selection without interface but with an interface file) and the refresh are applied to the
  /// part fetched before the replacement.
  /// </summary>
  public ToothPart ReplaceTiBaseConfig(Tooth tooth, ImplantConfig newTiBaseConfig)
  {
    ToothPart partByType = tooth.GetPartByType(ToothPartType.ImplantAbutmentInterface);
    ToothPart result = ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(tooth, newTiBaseConfig, partByType);
    if (partByType != null)
    {
      partByType.Visible = true;
      partByType.Opacity = 1.0;
      if (!newTiBaseConfig.SelectedIsWithInterface && !string.IsNullOrEmpty(newTiBaseConfig.SelectedInterfaceFilename))
      {
        partByType.Opacity = 0.5;
      }
      foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        if (openedImplantPlanningView.GetSecondary(partByType) is ToothPart toothPart)
        {
          toothPart.Refresh(includeAxes: true);
        }
      }
      ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
    }
    return result;
  }

  /// <summary>
  /// Same pattern for the abutment support, without the opacity rule.
  /// </summary>
  public ToothPart ReplaceAbutmentConfig(Tooth tooth, ImplantConfig newAbutmentConfig)
  {
    ToothPart partByType = tooth.GetPartByType(ToothPartType.AbutmentSupport);
    ToothPart result = ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(tooth, newAbutmentConfig, partByType);
    if (partByType != null)
    {
      partByType.Visible = true;
      foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
      {
        if (openedImplantPlanningView.GetSecondary(partByType) is ToothPart toothPart)
        {
          toothPart.Refresh(includeAxes: true);
        }
      }
      ImplantPlanningHelper.OnImplantPlanningConditionsChanged(this);
    }
    return result;
  }

  /// <summary>
  /// Turns the implant about its reference point so that its rotation marker points along a
  /// direction derived from the jaw ridge spline. The marker direction from the configuration is
  /// taken into world space through the matrix stored on file load and the current MatrixToWorld.
  /// The target is the ridge tangent at the nearest render point crossed with the implant axis,
  /// negated for upper teeth. Nothing turns for a zero or non-finite target or when there is no
  /// ridge spline.
  /// </summary>
  public void RotateImplantWithMarkerInMesialDirection(PlanningImplant implant, ImplantConfig implantConfig)
  {
    if (implant == null || implantConfig == null || implant.Jaw == null || implant.Jaw.ImplantPlanningData == null)
    {
      GC.KeepAlive(this);
      return;
    }
    Vec3 vec = implantConfig.SelectedRotationMarkerDirectionInSTLCoordinateSystem;
    Vec3 value = implantConfig.CalculateReferencePointForImplant(implant);
    Matrix4 l2w = implant.MatrixToWorld;
    Matrix4? meshData_Matrix = implant.GetMeshData_Matrix4("ImplantMatrixOnFileLoad");
    Matrix4 zero = Matrix4.Zero;
    Matrix4 value2 = meshData_Matrix.GetValueOrDefault(zero) * l2w;
    if (!vec.isNaN_Or_Infinity && !value2.isNaN_Or_Infinity)
    {
      vec = value2.MultDirMatrix(vec);
      if (implant.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null)
      {
        int renderIndex = 0;
        int parameter = 0;
        Vec3 position = implant.GetCenter();
        implant.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetNearestRenderPoint(in position, out renderIndex, out parameter);
        Vec3 renderPointTangentEstimation = implant.Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve.GetRenderPointTangentEstimation(renderIndex, parameter);
        Vec3 axisUp = implant.AxisUp;
        Vec3 vec2 = renderPointTangentEstimation.Cross(in axisUp);
        if (implant.Tooth.IsUpper.Value)
        {
          vec2 = -vec2;
        }
        if (!vec2.isZeroVector && !vec2.isNaN_Or_Infinity)
        {
          Matrix4 matrix = Matrix4.Rotation(in vec, in vec2, in value);
          Matrix4 matrixToWorld = implant.MatrixToWorld * matrix;
          implant.MatrixToWorld = matrixToWorld;
        }
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Removes an anchor pin and everything hanging from it. Handlers and undo record go first. Then
  /// views are cleared of the artificial tooth's parts, the children, the safety object and the
  /// hull. Then the registration pin, its children, the remaining children and the safety object
  /// are removed from the jaw, the references are cleared, and finally the pin is removed from jaw
  /// and views.
  /// </summary>
  public void RemoveAnchorPinFromScene(AnchorPin pin)
  {
    if (pin == null)
    {
      return;
    }
    pin.OnMeshChanged -= UndoAnchorPin_OnMeshChanged;
    if (m_UndoRedoControlInformationAnchorPins.ContainsKey(pin.PinIndex))
    {
      m_UndoRedoControlInformationAnchorPins[pin.PinIndex].RemovePart(pin);
      m_UndoRedoControlInformationAnchorPins.Remove(pin.PinIndex);
    }
    foreach (ToothPart part in pin.ArtificialTooth.Parts)
    {
      ImplantPlanningHelper.RemoveObjectFromViews(part, ImplantPlanningViewTypeCollection.CurrentlyOpen);
    }
    foreach (ViewerObject item2 in pin.ChildObjectsRecursive)
    {
      ImplantPlanningHelper.RemoveObjectFromViews(item2, ImplantPlanningViewTypeCollection.CurrentlyOpen);
    }
    pin.DeattachViewerObject(pin.SafetyDistanceObject);
    pin.DeattachViewerObject(pin.CollisionHullObject_InternalForCollisionDetection);
    pin.SafetyDistanceObject.IsAddedToViewer = false;
    ImplantPlanningHelper.RemoveObjectFromViews(pin.SafetyDistanceObject, ImplantPlanningViewTypeCollection.CurrentlyOpen);
    ImplantPlanningHelper.RemoveObjectFromViews(pin.CollisionHullObject_InternalForCollisionDetection, ImplantPlanningViewTypeCollection.CurrentlyOpen);
    ToothPart associatedPartOfType = pin.GetAssociatedPartOfType(ToothPartType.NonInvasiveImplantPlanningRegistrationPins);
    if (associatedPartOfType != null)
    {
      foreach (ViewerObject item3 in associatedPartOfType.ChildObjectsRecursiveInAnyViewer)
      {
        associatedPartOfType.DeattachViewerObject(item3);
        GetJaw().RemovePart(item3 as ToothPart);
      }
      pin.DeattachViewerObject(associatedPartOfType);
      GetJaw().RemovePart(associatedPartOfType);
    }
    foreach (ViewerObject item4 in pin.ChildObjectsRecursiveInAnyViewer)
    {
      GetJaw().RemovePart(item4 as ToothPart);
    }
    GetJaw().RemovePart(pin.SafetyDistanceObject);
    pin.CollisionHullObject_InternalForCollisionDetection = null;
    pin.SafetyDistanceObject = null;
    GetJaw().RemovePart(pin);
    foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
    {
      openedImplantPlanningView.RemoveObject(pin);
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Acts only on the first mesh change after an undo or redo succeeded, and only for objects whose
  /// exact type is AnchorPin. It refreshes pin texts, the panorama copy and collision colours, then
  /// clears the shared flag.
  /// </summary>
  public void UndoAnchorPin_OnMeshChanged(ViewerObject objThatChanged, [MarshalAs(UnmanagedType.U1)] bool MeshCoordinateSystemTransformationChanged, [MarshalAs(UnmanagedType.U1)] bool VertexPositionDataChanged, [MarshalAs(UnmanagedType.U1)] bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
  {
    if (m_UndoRedoWasDone && objThatChanged.GetType() == typeof(AnchorPin))
    {
      AnchorPin pin = (AnchorPin)objThatChanged;
      ImplantPlanningHelper.UpdateAnchorPinTextObjects();
      UpdatePanoramaMappedAnchorPinMeshes(pin, useFastImpreciseMapping: false, copySourceMeshToPanoramaObjectBeforeUpdating: true);
      Jaw jaw = GetJaw();
      RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
      m_UndoRedoWasDone = false;
    }
    else
    {
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Same three-state gate as GetApplicableTeeth, on Module1.wfp. A failed or pending check forbids
  /// every part type; a passed check forbids none.
  /// </summary>
  public override ToothPartTypeCollection GetForbiddenParts()
  {
    if (Module1.wfp == 0)
    {
      Module1.wfp = 1;
      if (!Module1.DongleActivatorCheckSyncT(11, 0))
      {
        Module1.anit();
        return ToothPartTypeCollection.All;
      }
      Module1.wfp = 2;
    }
    else if (Module1.wfp == 1)
    {
      return ToothPartTypeCollection.All;
    }
    return new ToothPartTypeCollection();
  }

  public override ToothPartTypeCollection GetModifiedParts()
  {
    return ToothPartTypeCollection.ImplantPositioningProcessorModifiedParts;
  }

  public override ConstructionParamCollection GetModifiedConstructionParameters()
  {
    return ConstructionParamCollection.All;
  }

  /// <summary>
  /// A tooth whose backup list is empty counts as having no backup, the same as a tooth that was
  /// never backed up.
  /// </summary>
  public bool ToothHasBackup(Tooth tooth)
  {
    return tooth != null && m_ConfigBackups.ContainsKey(tooth.ToothNumber) && m_ConfigBackups[tooth.ToothNumber].Count > 0;
  }

  /// <summary>
  /// Refuses auto-accept when any collision remains (running detection recolours parts) or when any
  /// applicable tooth still lacks an implant; otherwise accepts.
  /// </summary>
  public override bool? GetAutoAcceptOnWizardClose()
  {
    if (GetCollisionDetectionResult(GetJaw()) != ImplantPlanningCollisionDetectionResult.NoCollision)
    {
      return false;
    }
    foreach (Tooth applicableTooth in ApplicableTeeth)
    {
      if (!ImplantPlanningHelper.HasImplant(applicableTooth))
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Clearance required between two parts. With pin distance 0.3 and invasive distance 0.5: pin-pin
  /// 0.6, pin-implant 0.8, two invasive non-pins 1.0, one invasive with a non-invasive non-pin 0.5,
  /// pin with anything else 0.3, two non-invasive non-pins 0. Null input or missing planning data
  /// gives 0.
  /// </summary>
  private static double GetAllowedSafetyDistance(ToothPart tp1, ToothPart tp2, Jaw jaw)
  {
    if (tp1 != null && tp2 != null && jaw != null && jaw.ImplantPlanningData != null)
    {
      // Two nerve objects use a fixed 1.0; a debugger stops here because nerves are not expected
      // among invasive parts.
      if (tp1.GetType() == typeof(ImplantPlanningNerveObject) && tp2.GetType() == typeof(ImplantPlanningNerveObject))
      {
        if (Debugger.IsAttached)
        {
          throw new Exception("Usually only invasive parts should be checked for collisions. Nerves should not be invasive parts.");
        }
        return 1.0;
      }
      if (tp1.PartType == ToothPartType.AnchorPin && tp2.PartType == ToothPartType.AnchorPin)
      {
        return jaw.ImplantPlanningData.SafetyDistanceAnchorPins * 2.0;
      }
      if ((tp1.PartType == ToothPartType.AnchorPin && tp2.PartType == ToothPartType.ImplantForImplantPlanning) || (tp2.PartType == ToothPartType.AnchorPin && tp1.PartType == ToothPartType.ImplantForImplantPlanning))
      {
        return jaw.ImplantPlanningData.SafetyDistanceAnchorPins + jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;
      }
      if (tp1.PartType != ToothPartType.AnchorPin && tp2.PartType != ToothPartType.AnchorPin)
      {
        if (ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) && ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType))
        {
          return jaw.ImplantPlanningData.SafetyDistanceInvasiveParts * 2.0;
        }
        if (!ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp1.PartType) && !ToothPartTypeCollection.InvasiveImplantPlanningParts.Contains(tp2.PartType))
        {
          return 0.0;
        }
        return jaw.ImplantPlanningData.SafetyDistanceInvasiveParts;
      }
      return jaw.ImplantPlanningData.SafetyDistanceAnchorPins;
    }
    return 0.0;
  }

  /// <summary>
  /// Implant counterpart of the anchor-pin handler: on the first mesh change after an undo or redo
  /// it refreshes directions, texts, the panorama copy and collision colours, then clears the flag.
  /// </summary>
  private void UndoImplant_OnMeshChanged(ViewerObject objThatChanged, [MarshalAs(UnmanagedType.U1)] bool MeshCoordinateSystemTransformationChanged, [MarshalAs(UnmanagedType.U1)] bool VertexPositionDataChanged, [MarshalAs(UnmanagedType.U1)] bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
  {
    if (m_UndoRedoWasDone && objThatChanged.GetType() == typeof(PlanningImplant))
    {
      PlanningImplant planningImplant = (PlanningImplant)objThatChanged;
      ImplantPlanningHelper.UpdateImplantDirectionObjectsInAllSecondaryViews();
      ImplantPlanningHelper.UpdateImplantTextObjects();
      UpdatePanoramaMappedImplantAndSuperstructureMeshes(planningImplant, useFastImpreciseMapping: false, copySourceMeshToPanoramaObjectBeforeUpdating: true);
      Jaw jaw = GetJaw();
      RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
      m_UndoRedoWasDone = false;
    }
    else
    {
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Both successful undo and redo set the shared flag, since the failure argument is not examined,
  /// and refocus every view without moving the camera.
  /// </summary>
  private void UndoRedoControlInformation_OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender, [MarshalAs(UnmanagedType.U1)] bool undoFailed_otherwise_redo_failed)
  {
    m_UndoRedoWasDone = true;
    foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
    {
      openedImplantPlanningView.UpdateImplantFocus(realignCamera: false, suppressFocusLostNotification: true);
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Debugger-only consistency check that writes a trace line for each tooth where exactly one of
  /// kit and sleeve is set, or where a drill protocol exists without both of them.
  /// </summary>
  private void CheckSurgicalGuideConfiguration()
  {
    if (!Debugger.IsAttached)
    {
      return;
    }
    foreach (Tooth applicableTooth in ApplicableTeeth)
    {
      bool flag = false;
      SurgicalGuideConfiguration surgicalGuideConfiguration = applicableTooth.SurgicalGuideConfiguration;
      if (surgicalGuideConfiguration.DrillProtocol != null && (surgicalGuideConfiguration.SurgicalKitData == null || surgicalGuideConfiguration.Sleeve == null))
      {
        flag = true;
      }
      if (((surgicalGuideConfiguration.SurgicalKitData == null) ^ (surgicalGuideConfiguration.Sleeve == null)) || flag)
      {
        Trace.WriteLine("There was an inconsistency for tooth: " + applicableTooth.ToothNumber);
      }
    }
  }

  /// <summary>
  /// Clones each ImplantConfig but keeps a reference to the part it loaded, so a later restore
  /// reattaches the same part objects.
  /// </summary>
  private void BackupImplantConfigSetup()
  {
    foreach (Tooth item in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      if (m_ConfigBackups.ContainsKey(item.ToothNumber) && m_ConfigBackups.Count != 0)
      {
        continue;
      }
      if (item.ImplantConfigSetup != null && item.ImplantConfigSetup.CurrentImplantConfigSetup.Count > 0)
      {
        List<ImplantLibraryUtility.ImplantConfigSet> list = new List<ImplantLibraryUtility.ImplantConfigSet>();
        foreach (ImplantLibraryUtility.ImplantConfigSet item2 in item.ImplantConfigSetup.CurrentImplantConfigSetup)
        {
          ImplantLibraryUtility.ImplantConfigSet item3 = new ImplantLibraryUtility.ImplantConfigSet((ImplantConfig)item2.ImplantConfig.Clone(), item2.ToothPartLoadedFromThisConfig);
          list.Add(item3);
        }
        m_ConfigBackups.Add(item.ToothNumber, list);
      }
      else
      {
        m_ConfigBackups.Add(item.ToothNumber, new List<ImplantLibraryUtility.ImplantConfigSet>());
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// The nullable types are stored as they are; RestoreTeethSetup reads them with .Value.
  /// </summary>
  private void BackupTeethSetup()
  {
    foreach (Tooth item in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      if (!m_JawTeethSetupBackup.ContainsKey(item))
      {
        ReconstructionType? value = item.ReconstructionType;
        ImplantType? value2 = item.ImplantType;
        KeyValuePair<ImplantType?, ReconstructionType?> value3 = new KeyValuePair<ImplantType?, ReconstructionType?>(value2, value);
        m_JawTeethSetupBackup.Add(item, value3);
      }
    }
    GC.KeepAlive(this);
  }

  private void BackupSurgicalGuideConfigSetup()
  {
    foreach (Tooth item in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      if (item != null && !m_SurgicalGuideConfigurationBackup.ContainsKey(item))
      {
        m_SurgicalGuideConfigurationBackup[item] = item.SurgicalGuideConfiguration.CloneShallow();
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// For each planned tooth the current configuration list is emptied and the backed-up sets are
  /// re-added in order; the incompatible configurations returned while adding are ignored.
  /// Non-implant parts of the restored sets are then attached again to the tooth's planning
  /// implant. Trace output lists what was added.
  /// </summary>
  private void RestoreImplantConfigSetup()
  {
    foreach (Tooth item in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      if (item.ImplantConfigSetup != null)
      {
        item.ImplantConfigSetup.CurrentImplantConfigSetup.Clear();
      }
      if (!m_ConfigBackups.ContainsKey(item.ToothNumber))
      {
        continue;
      }
      foreach (ImplantLibraryUtility.ImplantConfigSet item2 in m_ConfigBackups[item.ToothNumber])
      {
        string displayInformationDescriptorForSelectedWithoutKeywordsWithLineBreak = item2.ImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywordsWithLineBreak;
        Trace.WriteLine("Add: " + displayInformationDescriptorForSelectedWithoutKeywordsWithLineBreak);
        item.ImplantConfigSetup.AddConfigToCorrectPositionAndReturnIncompatibleConfigs(item2);
      }
      if (item.ImplantConfigSetup == null)
      {
        continue;
      }
      Trace.WriteLine("Tooth: " + item.ToothNumberForDisplay);
      foreach (ImplantLibraryUtility.ImplantConfigSet item3 in item.ImplantConfigSetup.CurrentImplantConfigSetup)
      {
        Trace.WriteLine(item3.ImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywords);
        Trace.WriteLine(item3.ToothPartLoadedFromThisConfig.PartTypeForDisplay);
        if (item3.ToothPartLoadedFromThisConfig.PartType != ToothPartType.ImplantForImplantPlanning)
        {
          PlanningImplant planningImplant = (PlanningImplant)item.ImplantConfigSetup.ImplantSet.ToothPartLoadedFromThisConfig;
          if (!planningImplant.IsAttachedViewerObject(item3.ToothPartLoadedFromThisConfig))
          {
            planningImplant.AttachViewerObjectToPlanningImplant(item3.ToothPartLoadedFromThisConfig);
          }
        }
      }
    }
    GC.KeepAlive(this);
  }

  private void RestoreTeethSetup()
  {
    foreach (Tooth item in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      if (m_JawTeethSetupBackup.ContainsKey(item))
      {
        KeyValuePair<ImplantType?, ReconstructionType?> keyValuePair = m_JawTeethSetupBackup[item];
        item.ImplantType = keyValuePair.Key.Value;
        keyValuePair = m_JawTeethSetupBackup[item];
        item.ReconstructionType = keyValuePair.Value.Value;
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Sleeves are first removed from every view for all teeth, and only then are configurations
  /// assigned back and sleeves added to the secondary views.
  /// </summary>
  private void RestoreSurgicalGuideConfigSetup()
  {
    foreach (KeyValuePair<Tooth, SurgicalGuideConfiguration> item in m_SurgicalGuideConfigurationBackup)
    {
      ImplantPlanningViewTypeCollection applicableViews = ImplantPlanningViewTypeCollection.All;
      ImplantPlanningHelper.RemoveObjectFromViews(item.Key[ToothPartType.SurgicalGuideSleeve], applicableViews);
    }
    foreach (KeyValuePair<Tooth, SurgicalGuideConfiguration> item2 in m_SurgicalGuideConfigurationBackup)
    {
      item2.Key.SurgicalGuideConfiguration = item2.Value;
      ImplantPlanningViewTypeCollection applicableViews2 = ImplantPlanningViewTypeCollection.All;
      ImplantPlanningHelper.AddObjectToSecondaryViews(item2.Key[ToothPartType.SurgicalGuideSleeve], applicableViews2);
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Always removes the handler before an optional add, so repeated calls never subscribe twice.
  /// With addEvent each implant and pin is also registered in its undo record; without it only the
  /// handlers come off.
  /// </summary>
  private void UpdateOnMeshChangedEventsOnImplants([MarshalAs(UnmanagedType.U1)] bool addEvent)
  {
    foreach (PlanningImplant applicableImplant in ApplicableImplants)
    {
      if (!m_UndoRedoControlInformationsImplants.ContainsKey(applicableImplant.Tooth))
      {
        if (Debugger.IsAttached)
        {
          throw new Exception("No UndoRedoControlInformation for CurrentTooth found.");
        }
        continue;
      }
      UndoRedoControlInformation undoRedoControlInformation = m_UndoRedoControlInformationsImplants[applicableImplant.Tooth];
      if (!undoRedoControlInformation.Parts.Contains(applicableImplant) && addEvent)
      {
        undoRedoControlInformation.AddPart(applicableImplant);
      }
      applicableImplant.OnMeshChanged -= UndoImplant_OnMeshChanged;
      if (addEvent)
      {
        applicableImplant.OnMeshChanged += UndoImplant_OnMeshChanged;
      }
    }
    foreach (AnchorPin anchorPin in ImplantPlanningHelper.AnchorPins)
    {
      if (!m_UndoRedoControlInformationAnchorPins.ContainsKey(anchorPin.PinIndex))
      {
        if (Debugger.IsAttached)
        {
          throw new Exception("No UndoRedoControlInformation for CurrentTooth found.");
        }
        continue;
      }
      UndoRedoControlInformation undoRedoControlInformation2 = m_UndoRedoControlInformationAnchorPins[anchorPin.PinIndex];
      if (!undoRedoControlInformation2.Parts.Contains(anchorPin) && addEvent)
      {
        undoRedoControlInformation2.AddPart(anchorPin);
      }
      anchorPin.OnMeshChanged -= UndoAnchorPin_OnMeshChanged;
      if (addEvent)
      {
        anchorPin.OnMeshChanged += UndoAnchorPin_OnMeshChanged;
      }
    }
  }

  /// <summary>
  /// Tick of the 50 ms delay timer: one collision pass over all parts tested in implant planning.
  /// </summary>
  private void SafetyDistanceChangedDelayTimerElapsed(object sender, EventArgs e)
  {
    Jaw jaw = GetJaw();
    RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Attaches every part type that moves with implants to its tooth's implant again if it came
  /// loose, skipping teeth without an implant.
  /// </summary>
  private void ReattachToothPartsToPlanningImplants()
  {
    foreach (Tooth teethOfJawThatIsCurrentlyPlannedOn in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      ToothPart implantPart = teethOfJawThatIsCurrentlyPlannedOn[ToothPartType.ImplantForImplantPlanning];
      if (implantPart == null)
      {
        continue;
      }
      PlanningImplant planningImplant = (PlanningImplant)implantPart;
      foreach (ToothPartType implantPositioningProcessorPartsMovedWithImplant in ToothPartTypeCollection.ImplantPositioningProcessorPartsMovedWithImplants)
      {
        ToothPart toothPart = teethOfJawThatIsCurrentlyPlannedOn[implantPositioningProcessorPartsMovedWithImplant];
        if (toothPart != null && !planningImplant.IsAttachedViewerObject(toothPart))
        {
          planningImplant.AttachViewerObjectToPlanningImplant(toothPart);
        }
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Attaches each sleeve child part found on the tooth to the tooth's surgical guide sleeve.
  /// </summary>
  private void ReattachToothPartsToSleeve()
  {
    foreach (Tooth teethOfJawThatIsCurrentlyPlannedOn in ImplantPlanningHelper.TeethOfJawThatIsCurrentlyPlannedOn)
    {
      ToothPart partByType = teethOfJawThatIsCurrentlyPlannedOn[ToothPartType.SurgicalGuideSleeve];
      if (partByType == null)
      {
        continue;
      }
      foreach (ToothPartType surgicalGuideSleeveChildObject in ToothPartTypeCollection.SurgicalGuideSleeveChildObjects)
      {
        ToothPart part = teethOfJawThatIsCurrentlyPlannedOn[surgicalGuideSleeveChildObject];
        if (part != null)
        {
          partByType.AttachViewerObject(part);
        }
      }
    }
    GC.KeepAlive(this);
  }

  /// <summary>
  /// Incompatible configurations are computed before the replacement changes the setup. Afterwards
  /// their parts, other than an implant, are removed from every opened view; the part the manager
  /// returns is passed back.
  /// </summary>
  private ToothPart ReplaceImplantPartAndRemoveIncompatiblePartsFromSecondaryViews(Tooth tooth, ImplantConfig newImplantConfig, ToothPart implantPartThatWillBeReplaced)
  {
    ImplantLibraryUtility.ImplantConfigSetup implantConfigSetup = tooth.ImplantConfigSetup;
    ImplantLibraryUtility.ImplantConfigSet configSet = new ImplantLibraryUtility.ImplantConfigSet(newImplantConfig, implantPartThatWillBeReplaced);
    List<ImplantLibraryUtility.ImplantConfigSet> incompatibleConfigs = implantConfigSetup.GetIncompatibleConfigs(configSet);
    ImplantLibraryManager instance = ImplantLibraryManager.Instance;
    Scene scene = GetScene();
    ToothPart result = instance.ReplaceConfigAndUpdateToothPart(newImplantConfig, implantPartThatWillBeReplaced, tooth, scene);
    foreach (ImplantLibraryUtility.ImplantConfigSet item in incompatibleConfigs)
    {
      if (item.ToothPartLoadedFromThisConfig.PartType != ToothPartType.ImplantForImplantPlanning)
      {
        foreach (ImplantPlanningView openedImplantPlanningView in ImplantPlanningHelper.OpenedImplantPlanningViews)
        {
          openedImplantPlanningView.RemoveObject(item.ToothPartLoadedFromThisConfig);
        }
      }
    }
    GC.KeepAlive(this);
    return result;
  }

  /// <summary>
  /// Both branches stop the delay timer, and the finally blocks make sure the base disposal runs
  /// even if stopping throws.
  /// </summary>
  protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
  {
    if (disposing)
    {
      try
      {
        DisposeManagedResources();
      }
      finally
      {
        base.Dispose(disposing: true);
      }
    }
    else
    {
      try
      {
        StopVolumeMeshesDelayTimer();
      }
      finally
      {
        base.Dispose(disposing: false);
      }
    }
  }

  /// <summary>
  /// Sets defaults: implant direction shown, drilling channels hidden, slice thickness 25.0, and no
  /// accepted sinus collisions.
  /// </summary>
  static ImplantPositioningProcessor()
  {
    _cylinderStepsAlongHeight = 4;
    _cylinderStepsAlongCircumference = 16;
    ShowImplantDirectionByDefault = true;
    ShowDrillingChannelsByDefault = false;
    CheckForCollisionsBetweenObjectsWithoutSignedDistanceFields = false;
    ImplantPositioningProcessorSliceThickness = 25.0;
    _lastSinusCollisionsAccepted = false;
  }
}
