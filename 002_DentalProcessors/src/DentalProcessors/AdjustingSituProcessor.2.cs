/*
 * Adjusts tooth parts of the selected teeth against the jaw's situ scans in small repeated steps.
 * ExecuteAdjustingTeeth either starts a worker thread, which re-enters it with no watchdog, or
 * runs the loop synchronously. The synchronous loop makes 2 passes of 10 steps. Each step splits
 * the unfinished teeth into two groups by tooth-number parity and hands each group to
 * IProcessor.RunOnTeeth through LaunchExecuteActionForTooth. Before each round, the step index,
 * step count and step length are written to shared fields. StopAdjusting cancels through the
 * shared watchdog and polls m_IsRunning until the run ends, and FinalizeActionForTooth enforces
 * minimum thickness only for teeth listed in teethToAssureThickness.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalGUIHelper;
using DentalHelperLib;
using welnodor.Maintenance;

namespace DentalProcessors
{
  public partial class AdjustingSituProcessor : IProcessor
  {
    public UndoRedoControlInformation m_UndoRedoControlInformation;
    /// <summary>
    /// Volatile because StopAdjusting polls it from another thread while the run sets and clears
    /// it; it also stops a second worker thread from being started while one is active.
    /// </summary>
    public volatile bool m_IsRunning;
    /// <summary>
    /// Set by the threaded entry before the thread starts, so the synchronous pass on that thread
    /// finds and reuses it; reset to null when any run ends.
    /// </summary>
    public AsyncOperationWatchDog m_WatchDog;
    public FeatureLabel RestrictSurfaceFeatureLabel;
    /// <summary>
    /// Current step within a pass, from 1 to m_maxC, rewritten before each step.
    /// </summary>
    private int m_c;
    /// <summary>
    /// Step length, maxMovementLength / maxC; with the values set here that is 1 / 10 = 0.1.
    /// </summary>
    private float m_dings;
    private int m_maxC;
    /// <summary>
    /// Temporary situ meshes; ReleaseResources disposes them unless the stored object is a
    /// ToothPart.
    /// </summary>
    private ViewerObject situMeshTemporaryLower;
    private ViewerObject situMeshTemporaryUpper;
    /// <summary>
    /// Keyed by tooth number; a tooth whose entry is true is skipped in every later round. Cleared
    /// at the start of each synchronous run.
    /// </summary>
    private readonly Dictionary<int, bool> finishedTeeth;
    /// <summary>
    /// FinalizeActionForTooth does thickness work only for teeth in this list; FinalizeAction
    /// raises a mesh-modified event for each of them and then empties it.
    /// </summary>
    private readonly List<Tooth> teethToAssureThickness;
    private static float maxMovementLength;
    private static float targetCloseness;
    private static float desiredDistanceToNeighbor;
    private static int maxIterationsRetriangulation;

    public AdjustingSituProcessor()
    {
      this.finishedTeeth = new Dictionary<int, bool>();
      this.teethToAssureThickness = new List<Tooth>();
      // The flag becomes true only after every assignment succeeds; if any of them throws, the
      // finally block disposes the base before the exception leaves the constructor.
      bool flag = false;
      try
      {
        this.ControlTypeName = "DentalProcessorControls.AdjustingSituProcessorControl";
        this.ModifiesOnlyOnePart = true;
        this.MultithreadAction = true;
        this.m_UndoRedoControlInformation = new UndoRedoControlInformation();
        this.m_DongleModuleID = 0;
        this.JawMovementAllowed = false;
        flag = true;
      }
      finally
      {
        if (!flag)
          base.Dispose(true);
      }
    }

    public override void PrepareAction() => base.PrepareAction();

    /// <summary>
    /// For a prosthetic tooth, bakes the jaw matrix into the mesh and creates a library model if
    /// the tooth has none, before any adjusting happens.
    /// </summary>
    public override void PrepareActionForTooth(Tooth t)
    {
      if (t == null)
        return;
      ToothPart partToModify = this.GetPartToModify(t);
      if (partToModify != null && partToModify.PartType == ToothPartType.ProstheticTooth)
      {
        partToModify.ApplyTransformationToMeshUsingJawMatrix();
        if (t[ToothPartType.ProstheticLibraryModel] == null)
          ProstheticToothPlacementProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true);
      }
      // Keeps the processor reachable up to this point; the same call ends most methods below.
      GC.KeepAlive((object) this);
    }

    public override ReconstructionTypeCollection GetForbiddenReconstructionType()
    {
      GC.KeepAlive((object) this);
      return new ReconstructionTypeCollection(new ReconstructionType[2]
      {
        ReconstructionType.ToothLibraryModel,
        ReconstructionType.SequenceProsthetic
      });
    }

    private void DisposeManagedResources() => this.ReleaseResources();

    /// <summary>
    /// Both paths of Dispose end here. Taking the undo information and nulling the field before
    /// disposing it means a second call finds null and does nothing.
    /// </summary>
    private void ReleaseResources()
    {
      UndoRedoControlInformation withInformation = this.m_UndoRedoControlInformation;
      this.m_UndoRedoControlInformation = (UndoRedoControlInformation) null;
      if (withInformation != null)
      {
        withInformation.RemoveBackupsAfterUndoRedoControlInformationUsage();
        withInformation.Dispose();
      }
      ViewerObject temporaryUpper = this.situMeshTemporaryLower;
      if (temporaryUpper != null && !(temporaryUpper is ToothPart))
      {
        temporaryUpper.Dispose();
        this.situMeshTemporaryLower = (ViewerObject) null;
      }
      temporaryUpper = this.situMeshTemporaryUpper;
      if (temporaryUpper == null || temporaryUpper is ToothPart)
        return;
      temporaryUpper.Dispose();
      this.situMeshTemporaryUpper = (ViewerObject) null;
    }

    /// <summary>
    /// Five anatomic, natural and preparation types are always modified. Prosthetic teeth and
    /// library models are added only when their settings allow it, and Anatomic_Reduced is always
    /// appended last.
    /// </summary>
    public override ToothPartTypeCollection GetModifiedParts()
    {
      ToothPartTypeCollection modifiedParts = new ToothPartTypeCollection(new ToothPartType[5]
      {
        ToothPartType.Anatomic_Full,
        ToothPartType.Anatomic_Approx,
        ToothPartType.Natural,
        ToothPartType.Anatomic,
        ToothPartType.ToothPreparation
      });
      if (ApplicationSettings.TotalProsthesisAllowPreopAdaptation)
        modifiedParts.Add(ToothPartType.ProstheticTooth);
      if (ApplicationSettings.AdjustingSituAllowOnLibraryModel)
        modifiedParts.Add(ToothPartType.ToothLibraryModel);
      modifiedParts.Add(ToothPartType.Anatomic_Reduced);
      GC.KeepAlive((object) this);
      return modifiedParts;
    }

    public override ToothPartTypeCollection GetInputParts() => this.GetModifiedParts();

    /// <summary>
    /// Forbids every merged part type except Margin, ToothAxis and Virtual; those three remain
    /// usable alongside this processor.
    /// </summary>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
      ToothPartTypeCollection partTypeCollection1 = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.Margin);
      ToothPartTypeCollection partTypeCollection2 = new ToothPartTypeCollection(ToothPartType.ToothAxis, ToothPartType.Virtual);
      ToothPartTypeCollection partTypeCollection3 = partTypeCollection1.Minus((IEnumerable<ToothPartType>) partTypeCollection2);
      GC.KeepAlive((object) this);
      return partTypeCollection3;
    }

    public void ExecuteAdjustingTeeth(AsyncOperationWatchDog m_WatchDog)
    {
      SolverenAppInfo.StatisticsLogUsage("AdjustSitu.Teeth");
      // Threaded mode: if a run is already active, the call does nothing. Otherwise it stores the
      // watchdog and starts a named thread with a null argument, so the thread comes back into the
      // synchronous branch below with the stored watchdog.
      if (m_WatchDog != null)
      {
        if (!this.m_IsRunning)
        {
          this.m_IsRunning = true;
          this.m_WatchDog = m_WatchDog;
          Thread thread = new Thread(new ParameterizedThreadStart(this.LaunchExecuteAdjustingTeeth));
          thread.Name = "AdjustingSituThread";
          thread.Start((object) null);
          GC.KeepAlive((object) this);
        }
      }
      else
      {
        // Synchronous mode: reuses a watchdog left by the threaded entry, or creates one so
        // progress and cancellation still have a target.
        if (this.m_WatchDog == null)
          this.m_WatchDog = new AsyncOperationWatchDog();
        try
        {
          using (BackgroundHourGlassHolder glassHolder = new BackgroundHourGlassHolder())
          {
            this.m_IsRunning = true;
            List<ToothPart> toothPartList = new List<ToothPart>();
            foreach (Tooth applicableTooth in this.ApplicableTeeth)
            {
              ToothPart partForInput = this.GetPartForInput(applicableTooth);
              if (partForInput != null)
                toothPartList.Add(partForInput);
            }
            // Backs up and synchronizes the input parts before adjusting; the same call after the
            // loop stores the adjusted state.
            ToothPart.Backup_StoreData_And_Synchronize((IEnumerable<ToothPart>) toothPartList);
            Jaw jaw = this.ApplicableTeeth[0].Jaw;
            this.CreateSituModels();
            int count = this.ApplicableTeeth.Count;
            // The pass counter num1 runs up to num2 = 2 passes of maxC = 10 steps, which matches
            // the 20 main steps reported to the watchdog.
            int num1 = 0;
            int num2 = 2;
            int maxC = 10;
            this.m_WatchDog.MainStepCount = 20;
            this.finishedTeeth.Clear();
            while (num1 < num2 && !this.m_WatchDog.CancellationPending)
            {
              float dings = AdjustingSituProcessor.maxMovementLength / (float) maxC;
              int num3 = 1;
              while (num3 <= maxC)
              {
                this.m_maxC = maxC;
                this.m_c = num3;
                this.m_dings = dings;
                // Flattens pass and step into one progress index: pass 1, step 3 gives 10 * 1 + 3
                // - 1 = 12, so the range is 0 to 19.
                this.m_WatchDog.ProgressMainStep = maxC * num1 + num3 - 1;
                this.m_WatchDog.SubStepCount = count;
                // Cancellation is checked before every step and breaks out of the step loop; the
                // outer while then stops further passes.
                if (!this.m_WatchDog.CancellationPending)
                {
                  this.m_WatchDog.ProgressSubStep = 0;
                  int num4 = 0;
                  // Two half-rounds per step. A tooth is processed when (extended number % 100 +
                  // index1) is even: extended number 16 is chosen in round 0 and 17 in round 1, so
                  // consecutive numbers never run together.
                  for (int index1 = 0; index1 <= 1; ++index1)
                  {
                    List<Tooth> toothList = new List<Tooth>();
                    List<KeyValuePair<ToothPart, RenderMaterial>> keyValuePairList = new List<KeyValuePair<ToothPart, RenderMaterial>>();
                    for (int index2 = 0; index2 < count; ++index2)
                    {
                      Tooth applicableTooth = this.ApplicableTeeth[index2];
                      int toothNumber = applicableTooth.ToothNumber;
                      if (!this.finishedTeeth.ContainsKey(toothNumber) || !this.finishedTeeth[toothNumber])
                      {
                        int num5 = Tooth.TOOTH_NUMBER_TO_EXTENDED(toothNumber);
                        switch ((num5 % 100 + index1) % 2)
                        {
                          case 0:
                            ToothPart partToModify = this.GetPartToModify(applicableTooth);
                            // Only parts with vertices take part. Their material is saved and they
                            // are tinted yellow while processed, then restored after RunOnTeeth.
                            if (partToModify != null && ((ViewerObject) partToModify).VertexCount > 0)
                            {
                              RenderMaterial renderMaterial = ((ViewerObject) partToModify).RenderMaterial;
                              keyValuePairList.Add(new KeyValuePair<ToothPart, RenderMaterial>(partToModify, renderMaterial));
                              Color yellow = Color.Yellow;
                              ((ViewerObject) partToModify).ColorDiffuse = yellow;
                              Color yellowGreen = Color.YellowGreen;
                              ((ViewerObject) partToModify).ColorSpecular = yellowGreen;
                              toothList.Add(applicableTooth);
                              ++num4;
                              continue;
                            }
                            continue;
                          default:
                            continue;
                        }
                      }
                    }
                    // Empty groups are skipped entirely. The scene of the first collected part is
                    // redrawn before and after processing, so the tint becomes visible.
                    if (toothList.Count != 0)
                    {
                      KeyValuePair<ToothPart, RenderMaterial> keyValuePair;
                      keyValuePair = keyValuePairList[0];
                      ((Viewer) keyValuePair.Key.Scene).EnforceDrawNow();
                      // The value passed to RunOnTeeth is -1 when MultithreadAction is set (as the
                      // constructor does) and 1 otherwise.
                      int num5 = -1;
                      if (!this.MultithreadAction)
                        num5 = -num5;
                      ParameterizedThreadStart start = new ParameterizedThreadStart(this.LaunchExecuteActionForTooth);
                      IProcessor.RunOnTeeth(toothList, start, num5);
                      // Puts back each part's saved material, in collection order.
                      for (int index = 0; index < keyValuePairList.Count; ++index)
                      {
                        keyValuePair = keyValuePairList[index];
                        ToothPart key = keyValuePair.Key;
                        keyValuePair = keyValuePairList[index];
                        RenderMaterial renderMaterial = keyValuePair.Value;
                        ((ViewerObject) key).RenderMaterial = renderMaterial;
                      }
                      keyValuePair = keyValuePairList[0];
                      ((Viewer) keyValuePair.Key.Scene).EnforceDrawNow();
                    }
                  }
                  ++num3;
                }
                else
                  break;
              }
              ++num1;
            }
            // Finalizes only if the run was not cancelled and no surface restriction label is set;
            // a cancelled run keeps its intermediate state without finalizing.
            if (this.m_WatchDog == null || !this.m_WatchDog.CancellationPending)
            {
              if (this.RestrictSurfaceFeatureLabel == FeatureLabel.Invalid)
                this.FinalizeAction();
            }
            ToothPart.Backup_StoreData_And_Synchronize((IEnumerable<ToothPart>) toothPartList);
            // A recorded processor error is rethrown only after the post-run backup, so the
            // adjusted state is stored either way.
            if (this.ProcessorException.Error)
              throw this.ProcessorException;
          }
        }
        finally
        {
          // Runs on success, cancellation and exceptions alike, allowing a new run and ending
          // StopAdjusting's wait loop.
          this.m_IsRunning = false;
          this.m_WatchDog = (AsyncOperationWatchDog) null;
        }
      }
    }

    /// <summary>
    /// Blocks the caller. It requests cancellation, then retries every 10 ms until the run clears
    /// m_IsRunning or the watchdog has been reset to null.
    /// </summary>
    public void StopAdjusting()
    {
      if (this.m_IsRunning)
      {
        do
        {
          AsyncOperationWatchDog watchDog = this.m_WatchDog;
          if (watchDog == null)
            break;
          watchDog.CancelAsync();
          if (!this.m_IsRunning)
            break;
          Thread.Sleep(10);
        }
        while (this.m_IsRunning);
      }
      GC.KeepAlive((object) this);
    }

    /// <summary>
    /// The base finalization runs first. Each tooth queued for thickness then raises a
    /// mesh-modified event on its input part, and the queue is emptied so the next run starts
    /// fresh.
    /// </summary>
    public override void FinalizeAction()
    {
      base.FinalizeAction();
      foreach (Tooth tooth in this.teethToAssureThickness)
      {
        ToothPart partForInput = this.GetPartForInput(tooth);
        if (partForInput != null)
          this.EnqueueToothPartMeshModifiedEvent(partForInput, new OnToothPartChangedEventArgs());
      }
      this.teethToAssureThickness.Clear();
      GC.KeepAlive((object) this);
    }

    /// <summary>
    /// Returns early for teeth without an input part, teeth not queued for thickness, and library
    /// models. Other teeth get their minimum thickness enforced against a marker, when one exists.
    /// </summary>
    public override void FinalizeActionForTooth(Tooth tooth)
    {
      ToothPart partForInput = this.GetPartForInput(tooth);
      if (partForInput == null)
        return;
      if (!this.teethToAssureThickness.Contains(tooth))
      {
        GC.KeepAlive((object) this);
      }
      else
      {
        if (partForInput.PartType == ToothPartType.ToothLibraryModel)
        {
          GC.KeepAlive((object) this);
        }
        else
        {
          try
          {
            ToothPart marker = MinThicknessMarkerMaker.GetMarker(tooth, (ToothProcessorException) null);
            if (marker != null)
              MinThicknessMarkerMaker.AssureThickness(partForInput, marker);
          }
          catch (Exception ex)
          {
            // Marker failures are reported and swallowed, so positions are still refreshed and the
            // backup still stored; with the wizard setting on, the freeform mark is also cleared.
            ErrorReporting.HandleException(ex, true);
            Console.WriteLine("Exception in AdjustingSituProcessor");
          }
          ((ViewerObject) partForInput).RefreshPositions();
          ((ViewerObject) partForInput).Backup_StoreData(true);
          if (ApplicationSettings.WizardTriggersFreeformAfterSituProcessor)
            partForInput.ClearProcessorsUsed(typeof (FreeformProcessor));
          GC.KeepAlive((object) this);
        }
      }
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Otherwise a tooth without its own situ part is
    /// kept only if its jaw side has any situ part. Each side's lookup is done at most once and
    /// cached in a nullable flag.
    /// </summary>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
      if (tryTeeth != null && tryTeeth.Count != 0)
      {
        bool? lowerSituAvailable = new bool?();
        bool? upperSituAvailable = new bool?();
        List<Tooth> toothList = new List<Tooth>();
        for (int index = 0; index < tryTeeth.Count; ++index)
        {
          Tooth tryTooth = tryTeeth[index];
          // In wizard mode with the setting on, teeth whose model was copied from scan data are
          // dropped before any other check.
          if (ApplicationSettings.AdjustingSituIgnoreCopiedRestorativeTeeth && this.CalculateApplicableTeethForWizard.GetValueOrDefault(false))
          {
            ToothPart partToModify = this.GetPartToModify(tryTooth);
            if (partToModify != null && CopyAndPasteToothProcessor.WasToothModelCreatedByCopyFromScanData(partToModify))
              continue;
          }
          if (tryTooth[ToothPartType.Situ] == null)
          {
            if (tryTooth.Jaw == null)
              continue;
            if (tryTooth.IsLower.GetValueOrDefault(false))
            {
              if (!lowerSituAvailable.HasValue)
                lowerSituAvailable = new bool?(tryTooth.Jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.Situ), new bool?(false)).Count > 0);
              if (!lowerSituAvailable.Value)
                continue;
            }
            else
            {
              if (!upperSituAvailable.HasValue)
                upperSituAvailable = new bool?(tryTooth.Jaw.AllPartsOfType(new ToothPartTypeCollection(ToothPartType.Situ), new bool?(true)).Count > 0);
              if (!upperSituAvailable.Value)
                continue;
            }
          }
          toothList.Add(tryTooth);
        }
        if (toothList.Count == 0)
        {
          GC.KeepAlive((object) this);
          return toothList;
        }
        // The base class filters the remaining candidates; the checks below only decide priority.
        List<Tooth> applicableTeeth = base.GetApplicableTeeth(toothList, ref priority);
        if (toothList.Count == 0)
        {
          GC.KeepAlive((object) this);
          return applicableTeeth;
        }
        // Situ parts are taken from the first candidate's jaw without filtering by side.
        List<ToothPart> situParts = toothList[0].Jaw.AllPartsOfType(ToothPartType.Situ);
        bool hasToothToAdjust = false;
        foreach (Tooth tooth in applicableTeeth)
        {
          ToothPart partToModify1 = this.GetPartToModify(tooth);
          if (partToModify1 == null)
            continue;
          bool situUsable = false;
          bool selectedInCopy = false;
          foreach (ToothPart situPart in situParts)
          {
            // A situ part counts as usable if it belongs to this tooth or was not produced by copy
            // or extraction processors. A tooth listed in a situ part's copy-selection data is
            // marked as selected in copy.
            if (situPart.Teeth.Contains(tooth) || !situPart.GetProcessorsUsed(typeof (CopyAndPasteToothProcessor)) && !situPart.GetProcessorsUsed(typeof (VirtualToothExtractionProcessor)) && !situPart.GetProcessorsUsed(typeof (ProstheticVirtualToothExtractionProcessor)))
              situUsable = true;
            List<int> toothNumbers = situPart.GetMeshData_IntArray(typeof (CopyAndPasteToothProcessor).Name + ".SatisfiedOrSelectOptionsViewModelWasActive");
            if (toothNumbers != null && toothNumbers.Contains(tooth.ToothNumber))
              selectedInCopy = true;
          }
          // A tooth still needs adjusting only when all of these hold: its part is anatomic, this
          // processor has not yet run on it, CopiedFromSitu is missing or 0, some situ part is
          // usable, and it was not selected in copy.
          if (ToothPartTypeCollection.AnatomicParts.Contains(partToModify1.PartType) && !partToModify1.GetProcessorsUsed(this.GetType()) && partToModify1.GetMeshData_Int("CopiedFromSitu").GetValueOrDefault(0) <= 0 && situUsable && !selectedInCopy)
            hasToothToAdjust = true;
        }
        // Priority drops to 0 when library teeth still have to be loaded or no tooth needs
        // adjusting; the teeth stay applicable.
        if (LoadToothmodelProcessor.NeedToLoadLibraryTeeth(toothList) || !hasToothToAdjust)
          priority = 0;
        GC.KeepAlive((object) this);
        return applicableTeeth;
      }
      else
      {
        GC.KeepAlive((object) this);
        return tryTeeth;
      }
    }

    /// <summary>
    /// Answers false only for prosthetic teeth when preop adaptation is off or the tooth cannot be
    /// freeformed. Otherwise it answers null, which leaves the decision open, and may lower the
    /// priority to 0.
    /// </summary>
    public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
    {
      ToothPart partToModify = this.GetPartToModify(t);
      if (partToModify != null)
      {
        if (partToModify.PartType == ToothPartType.ProstheticTooth)
        {
          if (!ApplicationSettings.TotalProsthesisAllowPreopAdaptation)
          {
            bool? nullable = new bool?(false);
            bool? applicableTooth = nullable;
            GC.KeepAlive((object) this);
            return applicableTooth;
          }
          bool? nullable1 = new bool?();
          if (!FreeformProcessor.IsProstheticToothFreeformable(partToModify, nullable1))
          {
            GC.KeepAlive((object) this);
            return new bool?(false);
          }
          if (ApplicationSettings.TotalProsthesisAllowPreopAdaptation && ApplicationSettings.TotalProsthesisAllowPreopAdaptationExpertOnly)
            toothPriority = 0;
        }
        if (partToModify.PartType == ToothPartType.ToothLibraryModel)
          toothPriority = 0;
        if (ApplicationSettings.AdjustingSituIgnoreCopiedRestorativeTeeth && CopyAndPasteToothProcessor.WasToothModelCreatedByCopyFromScanData(partToModify))
          toothPriority = 0;
      }
      GC.KeepAlive((object) this);
      return new bool?();
    }

    /// <summary>
    /// Prefers the tooth's own situ part. Multidie teeth and teeth without a jaw get null.
    /// Otherwise the situ parts on the tooth's side are searched, and an unknown IsUpper counts as
    /// lower.
    /// </summary>
    public virtual ToothPart FindPossibleSituScanForTooth(Tooth t)
    {
      if (t == null)
        return (ToothPart) null;
      ToothPart toothPart1 = t[ToothPartType.Situ];
      if (toothPart1 != null)
      {
        GC.KeepAlive((object) this);
        return toothPart1;
      }
      if (t.IsMultidie)
      {
        GC.KeepAlive((object) this);
        return (ToothPart) null;
      }
      if (t.Jaw == null)
      {
        GC.KeepAlive((object) this);
        return (ToothPart) null;
      }
      Jaw jaw = t.Jaw;
      ToothPartTypeCollection partTypeCollection = new ToothPartTypeCollection(ToothPartType.Situ);
      bool? isUpper = t.IsUpper;
      bool? upperJaw = new bool?(isUpper.GetValueOrDefault(false));
      List<ToothPart> toothPartList = jaw.AllPartsOfType(partTypeCollection, upperJaw);
      if (toothPartList == null || toothPartList.Count == 0)
      {
        GC.KeepAlive((object) this);
        return (ToothPart) null;
      }
      if (toothPartList.Count == 1)
      {
        ToothPart toothPart2 = toothPartList[0];
        GC.KeepAlive((object) this);
        return toothPart2;
      }
      // With several candidates, picks the one whose Location is nearest the tooth center, using
      // the origin when the center is null. NaN distances are skipped; if every distance is NaN,
      // the first candidate is kept.
      ToothPart toothPart3 = toothPartList[0];
      Vec3 vec3 = t.Center ?? Vec3.Zero;
      double d = (double) float.MaxValue;
      foreach (ToothPart toothPart4 in toothPartList)
      {
        double num = ((ViewerObject) toothPart4).Location.distanceTo(vec3);
        if (!double.IsNaN(num) && num < d)
        {
          toothPart3 = toothPart4;
          d = num;
        }
      }
      GC.KeepAlive((object) this);
      return toothPart3;
    }

    /// <summary>
    /// Thread entry points: each catches and reports every exception, so a failure ends only that
    /// worker and is not rethrown.
    /// </summary>
    private void LaunchExecuteActionForTooth(object t)
    {
      try
      {
        this.ExecuteActionForTooth(t as Tooth);
      }
      catch (Exception ex)
      {
        ErrorReporting.HandleException(ex);
      }
      GC.KeepAlive((object) this);
    }

    private void LaunchExecuteAdjustingTeeth(object o)
    {
      try
      {
        this.ExecuteAdjustingTeeth((AsyncOperationWatchDog) o);
      }
      catch (Exception ex)
      {
        ErrorReporting.HandleException(ex);
      }
      GC.KeepAlive((object) this);
    }

    private void LaunchExecuteAdjustingConnectors(object o)
    {
      try
      {
        this.ExecuteAdjustingConnectors((AsyncOperationWatchDog) o);
      }
      catch (Exception ex)
      {
        ErrorReporting.HandleException(ex);
      }
      GC.KeepAlive((object) this);
    }

    /// <summary>
    /// Both branches release the same resources; the finally blocks make sure the base is disposed
    /// even if releasing throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          this.DisposeManagedResources();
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
          this.ReleaseResources();
        }
        finally
        {
          base.Dispose(false);
        }
      }
    }

    /// <summary>
    /// Movement per pass is 1, split into maxC steps by ExecuteAdjustingTeeth; the other values are
    /// set here once per process.
    /// </summary>
    static AdjustingSituProcessor()
    {
      AdjustingSituProcessor.maxIterationsRetriangulation = 10;
      AdjustingSituProcessor.maxMovementLength = 1f;
      AdjustingSituProcessor.targetCloseness = 0.002f;
      AdjustingSituProcessor.desiredDistanceToNeighbor = 0.1f;
    }
  }
}
