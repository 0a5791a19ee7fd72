/*
 * Decides which bridges of teeth still need a virtual wax-up base design, and runs the base update
 * on a worker thread. GetApplicableTeeth and the CurrentBridge property both rely on
 * CalculateNextSuggestedBridge. That method groups candidate teeth into bridges, splits them where
 * the VirtualWaxupBottom part changes, scores each one and returns the bridge to work on next with
 * its priority. UpdatePostheticBase starts a thread that snapshots the current bridge, its bottom
 * and the combined wax-up parameters, and passes them to the update overload; the watchdog carries
 * progress and cancellation, and Cancel and FinalizeAction join that thread. MarkProcessorUsed
 * tags parts so later scoring treats their design as done.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DentalProcessors;

/// <summary>Virtual Wax Up processor.</summary>
public class VirtualWaxUpBaseProcessor : IProcessor
{
    public bool? AskedUserToIgnoreConnectorFlags;
    /// <summary>
    /// Shared instance created on first use by IsAtLeastOneVirtualGingivaDesignPendingForCurrentJaw
    /// and reused by every later call to it.
    /// </summary>
    private static VirtualWaxUpBaseProcessor _VirtualWaxUpBaseProcessor = null;
    private UndoRedoControlInformation m_UndoRedoControlInformation;
    private PreparationMarginDetector m_Detector;
    private string m_BaseBoundaryMetaDataKey;
    private ToothList _CurrentBridge;
    private SplineCurveDrawingInterface m_Sci;
    /// <summary>
    /// Worker thread started by UpdatePostheticBase; Cancel and FinalizeAction join it, so it must
    /// be set before either of them waits.
    /// </summary>
    private Thread m_Thread;
    /// <summary>
    /// Progress and cancellation object for the current worker run; it is replaced and the old one
    /// disposed each time an update starts.
    /// </summary>
    private AsyncOperationWatchDog m_WatchDog;
    /// <summary>
    /// Volatile because it is read from threads other than the one that writes it;
    /// UpdatePostheticBase sets it to true and Cancel clears it.
    /// </summary>
    private volatile bool m_IsRunning;
    private volatile bool m_IsSuccess;

    /// <summary>Create instance of VirtualWaxUpBaseProcessor.</summary>
    public VirtualWaxUpBaseProcessor()
    {
        // The flag becomes true only after every assignment succeeds, so if any assignment throws,
        // the finally block disposes the base part before the exception leaves the constructor.
        var initialized = false;
        try
        {
            ControlTypeName = "DentalProcessorControls.VirtualWaxUpBaseProcessorControl";
            MultithreadAction = false;
            JawMovementAllowed = false;
            m_WatchDog = null;
            m_IsRunning = false;
            Detector = null;
            m_DongleModuleID = 0;

            initialized = true;
        }
        finally
        {
            if (!initialized)
                base.Dispose(true);
        }
    }

    private void DisposeHandsafe()
    {
        DisposeHelper();
    }

    /// <summary>
    /// Shared by both Dispose paths: it disposes the undo/redo information and the detector when
    /// present and nulls them, so a second call finds nothing left to dispose.
    /// </summary>
    private void DisposeHelper()
    {
        if (UndoRedoControlInformation != null)
        {
            UndoRedoControlInformation.Dispose();
            UndoRedoControlInformation = null;
        }

        if (Detector != null)
        {
            Detector.Dispose();
            Detector = null;
        }
    }

    /// <summary>Gets forbidden parts.</summary>
    /// <returns> A list of all forbidden parts.</returns>
    public override ToothPartTypeCollection GetForbiddenParts()
    {
        // Module1.gvh is read once: when it is 0 it is set to 2 and the normal list follows, and
        // when it is 1 every part type is reported as forbidden.
        var moduleState = Module1.gvh;
        if (moduleState == 0)
            Module1.gvh = 2;
        else if (moduleState == 1)
            return ToothPartTypeCollection.All;
        // Abutment parts, plus the collection built by joining the merged bridge or wax-up types
        // with ScanOrPrep, are forbidden in the normal case.
        var result = new ToothPartTypeCollection(ToothPartType.Abutment);
        result.AddRange(ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.ScanOrPrep));
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>Gets input parts.</summary>
    /// <returns>A list of input parts.</returns>
    public override ToothPartTypeCollection GetInputParts()
    {
        var result = new ToothPartTypeCollection(ToothPartType.Wax, ToothPartType.Base, ToothPartType.Pontic);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>Retrieves the modified parts.</summary>
    /// <returns> A collection of tooth part types.</returns>
    public override ToothPartTypeCollection GetModifiedParts()
    {
        return new ToothPartTypeCollection(ToothPartType.VirtualWaxupBase);
    }

    /// <summary>Retrieves the modified parts indirectly.</summary>
    /// <returns> A list of modified parts.</returns>
    public override ToothPartTypeCollection GetModifiedPartsIndirectly()
    {
        // Besides the VirtualWaxupBase it writes directly, the update also changes
        // denture-support, Wax, Base and Pontic parts.
        return new ToothPartTypeCollection(ToothPartType.Removabledenturesupport, ToothPartType.Wax, ToothPartType.Base, ToothPartType.Pontic);
    }

    /// <summary>Gets required parts.</summary>
    /// <returns> A list of parts that are required.</returns>
    public override ToothPartTypeCollection GetRequiredParts()
    {
        // A VirtualWaxupBottom part must exist; GetApplicableTeeth returns nothing unless at least
        // one candidate tooth has one.
        return new ToothPartTypeCollection(ToothPartType.VirtualWaxupBottom);
    }

    /// <summary>Gets modified construction parameters.</summary>
    /// <returns>A list of modified construction parameters.</returns>
    public override ConstructionParamCollection GetModifiedConstructionParameters()
    {
        return new ConstructionParamCollection(ConstructionParam.WaxupHeight, ConstructionParam.WaxupUnevenness, ConstructionParam.WaxupWallThickness, ConstructionParam.Shrink, ConstructionParam.MarginX, ConstructionParam.FreeFormMoveAllowed, ConstructionParam.VirtualWaxupBase2ndInconsistentDentures, ConstructionParam.VirtualWaxupBase2ndSmoothnessFactor);
    }

    /// <summary>Gets applicable teeth.</summary>
    /// <param name="tryTeeth"> The try teeth.</param>
    /// <param name = "priority">[in,out] The priority.</param>
    /// <returns> The applicable teeth.</returns>
    public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
    {
        // A null or empty input is returned unchanged, so the caller gets back the same null or
        // empty list.
        if (tryTeeth != null && tryTeeth.Count != 0)
        {
            var hasBottom = false;
            foreach (var tooth in tryTeeth)
            {
                // Only teeth with a VirtualWaxupBottom part can host a base; the search stops at
                // the first such tooth.
                if (tooth[ToothPartType.VirtualWaxupBottom] == null)
                    continue;
                hasBottom = true;
                break;
            }

            var result = new List<Tooth>();
            if (!hasBottom)
            {
                GC.KeepAlive(this);
                return result;
            }

            // The result list is filled through the last argument with the applicable teeth of
            // every scored bridge, not just the chosen one, so a non-empty bridge returns that
            // whole collection.
            var bridge = CalculateNextSuggestedBridge(tryTeeth, ref priority, result);
            if (bridge != null && bridge.Count != 0)
            {
                // When both abutment-first merge settings are on, the call is for the wizard, the
                // priority is positive and abutment merging is still pending on the first tooth's
                // jaw, the priority drops to 0 so this step waits for that merge.
                if (ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged && ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst && (bridge.Count > 0 && priority > 0 && (base.CalculateApplicableTeethForWizard.GetValueOrDefault() && AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(bridge[0].Jaw.Teeth))))
                    priority = 0;
                GC.KeepAlive(this);
                return result;
            }

            var emptyResult = new List<Tooth>();
            GC.KeepAlive(this);
            return emptyResult;
        }

        GC.KeepAlive(this);
        return tryTeeth;
    }

    /// <summary>Calculate next suggested bridge.</summary>
    /// <param name="tryTeeth">List of try teeth.</param>
    /// <param name = "priority">[in,out] The priority.</param>
    /// <param name="allAppicableTeethFound">All appicable teeth found.</param>
    /// <returns>The next suggested bridge.</returns>
    public ToothList CalculateNextSuggestedBridge(List<Tooth> tryTeeth, ref int priority, List<Tooth> allAppicableTeethFound)
    {
        // The base-class priority is only a filter here; the priority passed in by the caller is
        // changed only when a bridge is actually scored.
        var basePriority = 0;
        var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref basePriority);
        if (applicableTeeth != null && applicableTeeth.Count != 0)
        {
            var lastWax = false;
            foreach (var tooth in tryTeeth)
            {
                // lastWax records whether any candidate already has a VirtualWaxupBase; it later
                // allows the thimble-crown promotion of Enable teeth.
                var containsLastWaxup = tooth[ToothPartType.VirtualWaxupBase] != null;

                if (containsLastWaxup)
                {
                    lastWax = true;
                    break;
                }
            }

            if (ApplicationSettings.PartialFrameworkImportedMergedModelTeethAreIgnoredInOverdentureWorkflow && ApplicationSettings.PartialFrameworkImportedMergedModelTeethAreIgnoredInOverdentureWorkflowAlsoVirtualGingivaDesign)
            {
                // The loop runs over a copy so teeth can be removed from applicableTeeth inside
                // it; only unselected teeth already inside a partial framework are dropped.
                foreach (var tooth in new List<Tooth>(applicableTeeth))
                {
                    if (!tooth.Selected && MergePartsProcessor.PartialFrameworkAlreadyContainsThisTooth(tooth).GetValueOrDefault())
                        applicableTeeth.Remove(tooth);
                }
            }

            var parts = new ToothPartTypeCollection(new ToothPartType[]
            {
                ToothPartType.Scan,
                ToothPartType.Coping,
                ToothPartType.Anatomic,
                ToothPartType.VirtualWaxupBase,
                ToothPartType.Removabledenturesupport,
                ToothPartType.Implant
            });
            // Adjacent teeth are grouped into bridges, taking the listed part types into account,
            // and then ordered along the jaw before merging or scoring.
            var bridges = ToothSorter.FindBridges(applicableTeeth, false, false, parts);
            if (bridges != null && bridges.Count != 0)
            {
                ToothSorter.SortTeethAlongJaw(bridges);
                if (base.CalculateApplicableTeethForWizard.GetValueOrDefault())
                {
                    if (ApplicationSettings.VirtualGingivaConnectToNextBridgeModeConsiderations)
                    {
                        VirtualGingivaDesignHelper.VirtualGingivaConnectToNextBridgeJoinOrCutToothListsDependingOn(bridges);
                    }
                    else
                    {
                        // Walks the neighbouring pairs and appends the next bridge when the
                        // earlier bridge's last tooth has a positive transparency; the index is
                        // stepped back so the grown bridge is tested again. Example: with bridges
                        // A, B, C where A ends at 0.5 and B ends at 0.3, A absorbs B and then C.
                        for (int index = 0; index < bridges.Count - 1; index++)
                        {
                            var toothList1 = bridges[index];
                            var toothList2 = bridges[index + 1];

                            if (toothList1.Count > 0 && toothList2.Count > 0)
                            {
                                double? transparency = toothList1[toothList1.Count - 1].GetConstructionParamIfSet(ConstructionParam.Virtualwaxuptransparency, false);
                                // An unset transparency becomes NaN, which fails the test below,
                                // so an unset value never merges bridges.
                                var value = transparency.GetValueOrDefault(double.NaN);
                                if (!double.IsNaN(value) && value > 0.0)
                                {
                                    toothList1.AddRange(toothList2);
                                    bridges.RemoveAt(index + 1);
                                    --index;
                                }
                            }
                        }
                    }
                }
                else if (tryTeeth.Any(tooth => tooth.Selected))
                {
                    // Outside the wizard, when any tooth is selected, the sorted bridges are
                    // discarded and rebuilt as at most two lists, one per jaw.
                    bridges.Clear();
                    // The do-while runs exactly twice: pass 0 takes teeth whose IsUpper is true,
                    // and pass 1 takes the rest, including teeth whose IsUpper is null, because
                    // the null value becomes false. Empty lists are not added.
                    uint jawCount = 2;
                    long jawIndex = 0;
                    do
                    {
                        var jawTeeth = new ToothList();
                        foreach (var tooth in applicableTeeth)
                        {
                            if ((jawIndex == 0L) == tooth.IsUpper.GetValueOrDefault())
                                jawTeeth.Add(tooth);
                        }

                        if (jawTeeth.Count > 0)
                            bridges.Add(jawTeeth);
                        ++jawIndex;
                        --jawCount;
                    } while (jawCount > 0U);
                }

                // Starting at -1 lets the first scored bridge win even with priority 0; later
                // bridges replace it only with a strictly higher priority, so the earliest bridge
                // wins ties.
                var bestPriority = -1;
                var bestBridge = new ToothList();
                ToothList firstBridgeWithoutBase = null;
                for (var index1 = 0; index1 < bridges.Count; ++index1)
                {
                    var bridge = bridges[index1];
                    ToothPart bottom = null;
                    var firstIndexWithBottom = -1;
                    var splitIndex = -1;
                    for (var index2 = 0; index2 < bridge.Count; ++index2)
                    {
                        // Bottoms are compared by reference. At the first tooth whose bottom
                        // differs from the first bottom found, the bridge is split. Example:
                        // bottoms [b1, none, b2, b2] split at index 2 into [t0, t1] and [t2, t3].
                        var toothBottom = bridge[index2][ToothPartType.VirtualWaxupBottom];
                        if (toothBottom != null)
                        {
                            if (bottom != null)
                            {
                                if (!ReferenceEquals(toothBottom, bottom))
                                {
                                    splitIndex = index2;
                                    break;
                                }
                            }
                            else
                                bottom = toothBottom;
                            var previousIndex = firstIndexWithBottom;
                            firstIndexWithBottom = previousIndex >= 0 ? previousIndex : index2;
                        }
                    }

                    if (splitIndex >= 0)
                    {
                        var remainder = new ToothList();
                        for (var index2 = splitIndex; index2 < bridge.Count; ++index2)
                            remainder.Add(bridge[index2]);
                        // The tail moves into a new bridge inserted right after this one, so the
                        // outer loop scores it on its next pass and any further change of bottom
                        // is split the same way.
                        bridge.RemoveRange(splitIndex, bridge.Count - splitIndex);
                        bridges.Insert(index1 + 1, remainder);
                    }

                    // Bridges with no bottom at all are neither scored nor added to the collected
                    // teeth.
                    if (firstIndexWithBottom < 0)
                        continue;

                    var bridgePriority = 0;
                    // The priority returned by the base class for this bridge is the starting
                    // score that the design checks below adjust.
                    var bridgeApplicableTeeth = base.GetApplicableTeeth(bridge, ref bridgePriority);
                    if (bridgeApplicableTeeth == null || bridgeApplicableTeeth.Count == 0)
                        continue;

                    var designPending = false;
                    var designWithoutBase = false;
                    var missingBottoms = false;
                    foreach (var tooth in bridge)
                    {
                        // One tooth whose design must wait for missing bottoms excludes the whole
                        // bridge, after the loop has finished.
                        if (VirtualGingivaDesignHelper.IsDesignNotPossibleRightNowDueToMissingBottoms(tooth))
                        {
                            missingBottoms = true;
                            continue;
                        }

                        var designMode = VirtualGingivaDesignHelper.GetDesignMode(tooth);
                        // With the thimble-crown settings on, a tooth in Enable mode is promoted
                        // to wax-up mode when a base already exists among the candidates and its
                        // gap size class is above 1.
                        if (ApplicationSettings.ThimbleCrownAllowInWizardTriggerVirtualGingivaForAllIfOneExists && designMode == VirtualGingivaDesignMode.Enable && lastWax && tooth.GetConstructionParamAsInteger(ConstructionParam.GlobalParameters_GapInCenterSizeClass, 0) > 1 && ApplicationSettings.ThimbleCrownAllowInWizard)
                        {
                            designMode = VirtualGingivaDesignMode.VirtualGingivaWaxUpOrThimbleCrown;
                        }
                        else if (designMode == VirtualGingivaDesignMode.Enable)
                        {
                            // Otherwise Enable mode is promoted only if the bridge has a bottom
                            // and either that bottom's trigger value is positive, the tooth is a
                            // model-based fixed partial denture, or it has an implant wax-up in a
                            // user-started overdenture workflow.
                            if (bottom == null)
                                continue;
                            var triggerGingivaDesign = bottom.GetMeshData_Int("VirtualWaxupBottomTriggerGingivaDesign");
                            if (triggerGingivaDesign.GetValueOrDefault() <= 0 && tooth.ReconstructionType != ReconstructionType.FixedPartialDenture_Model && ((tooth[ToothPartType.ImplantWaxup] == null || !tooth.Jaw.OverdentureWorkflowTriggeredByUser.GetValueOrDefault())))
                                continue;
                            designMode = VirtualGingivaDesignMode.VirtualGingivaWaxUpOrThimbleCrown;
                        }
                        else if (designMode < VirtualGingivaDesignMode.VirtualGingivaWaxUpOrThimbleCrown)
                            continue;

                        // The Base, Wax and Pontic parts of the whole bridge; without any of them
                        // no design can be pending.
                        var modelParts = CurrentToothModelPartsForSpecialBridge(bridge);
                        if (modelParts != null && modelParts.Count > 0)
                        {
                            if (designMode == VirtualGingivaDesignMode.SelectWhereAppropriateOrThimbleCrown)
                            {
                                designPending = true;
                                // In select mode, a tooth without its own base makes the bridge a
                                // candidate for high priority even when the base class scored it
                                // 0.
                                if (tooth[ToothPartType.VirtualWaxupBase] == null)
                                    designWithoutBase = true;
                            }
                            else if (designMode == VirtualGingivaDesignMode.VirtualGingivaWaxUpOrThimbleCrown)
                            {
                                // In wax-up mode, design is still pending while any
                                // Base/Wax/Pontic part of the bridge has not been marked as used
                                // by this processor type. MarkProcessorUsed sets that mark on
                                // those parts.
                                foreach (var modelPart in modelParts)
                                {
                                    if (!modelPart.GetProcessorsUsed(GetType()))
                                    {
                                        designPending = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (missingBottoms)
                        continue;

                    // A positive base priority counts only while a design is still pending; a zero
                    // priority is raised to HighPriority when a select-mode tooth lacks a base.
                    if (bridgePriority > 0 && !designPending)
                        bridgePriority = 0;
                    else if (bridgePriority == 0 && designWithoutBase)
                        bridgePriority = HighPriority;

                    // The first zero-priority bridge in which no applicable tooth has a base is
                    // kept as a fallback; it is returned instead of the best bridge when the best
                    // priority is also 0.
                    if (bridgePriority == 0 && bridgeApplicableTeeth.Count > 0 && firstBridgeWithoutBase == null)
                    {
                        var hasBase = false;
                        foreach (var tooth in bridgeApplicableTeeth)
                        {
                            if (tooth[ToothPartType.VirtualWaxupBase] != null)
                            {
                                hasBase = true;
                                break;
                            }
                        }

                        if (!hasBase)
                            firstBridgeWithoutBase = bridge;
                    }

                    if (allAppicableTeethFound != null)
                    {
                        foreach (var tooth in bridgeApplicableTeeth)
                        {
                            // Teeth are added only once, even when several bridges return the same
                            // tooth.
                            if (!allAppicableTeethFound.Contains(tooth))
                                allAppicableTeethFound.Add(tooth);
                        }
                    }

                    if (bridgePriority > bestPriority)
                    {
                        bestPriority = bridgePriority;
                        bestBridge = bridge;
                    }
                }

                // If no bridge was scored, the caller's priority stays as it was and an empty list
                // is returned.
                if (bestPriority >= 0)
                {
                    priority = bestPriority;
                    if (bestPriority == 0 && firstBridgeWithoutBase != null)
                        return firstBridgeWithoutBase;
                    return bestBridge;
                }
            }

            GC.KeepAlive(this);
            return new ToothList();
        }

        GC.KeepAlive(this);
        return new ToothList();
    }

    /// <summary>Updates the postheric base.</summary>
    /// <param name="sci">The spline curve drawing interface.</param>
    public void UpdatePostheticBase(SplineCurveDrawingInterface sci)
    {
        // Any watchdog from an earlier run is disposed before it is replaced, so this should not
        // be called while a run is still going.
        var oldWatchDog = m_WatchDog;
        if (oldWatchDog != null)
            oldWatchDog.Dispose();
        var watchDog = new AsyncOperationWatchDog()
        {
            MainStepCount = (CurrentToothModelParts.Count * 2 + 7)
        };
        m_WatchDog = watchDog;
        m_Sci = sci;
        m_IsRunning = true;
        m_IsSuccess = false;
        Thread thread = new Thread(new ParameterizedThreadStart(AsyncUpdateProstheticBase))
        {
            Name = "VirtualWaxUpBaseProcessor"
        };
        m_Thread = thread;
        // The thread argument is this instance; the worker reads its data from fields instead of
        // from the argument.
        m_Thread.Start(this);
    }

    private void AsyncUpdateProstheticBase(object o)
    {
        // The three wax-up parameters are combined over the current bridge on the worker thread
        // and narrowed to float for the update.
        var height = (float)GetCombinedParameterForTeethOrDefaultValue(CurrentBridge, ConstructionParam.WaxupHeight);
        var unevenness = (float)GetCombinedParameterForTeethOrDefaultValue(CurrentBridge, ConstructionParam.WaxupUnevenness);
        var wallThickness = (float)GetCombinedParameterForTeethOrDefaultValue(CurrentBridge, ConstructionParam.WaxupWallThickness);
        ToothPartType[] parts = new ToothPartType[6]
        {
            ToothPartType.Base,
            ToothPartType.Pontic,
            ToothPartType.Wax,
            ToothPartType.Virtualcrownsupport,
            ToothPartType.Model,
            ToothPartType.Retainer
        };
        var partsToDelete = new ToothPartTypeCollection(parts);
        // Fields and properties are copied into locals once, so the update works on one consistent
        // snapshot of bridge, bottom, jaw, scene and watchdog.
        var watchDog = m_WatchDog;
        var sci = m_Sci;
        var currentBridgeBottom = CurrentBridgeBottom;
        var currentBridge = CurrentBridge;
        var jaw = GetJaw();
        var scene = GetScene();
        AsyncUpdateProstheticBase(scene, jaw, currentBridge, currentBridgeBottom, partsToDelete, sci, height, unevenness, wallThickness, watchDog);
    }

    /// <summary>Cancels an async update posthetic.</summary>
    public void Cancel()
    {
        // Without a running update there is nothing to stop, and the watchdog is left as it is.
        if (!IsRunning)
            return;
        if (m_Thread != null)
        {
            // Cancellation is requested before joining, so the join waits only for the worker to
            // notice the request rather than for a full run.
            m_WatchDog.CancelAsync();
            m_Thread.Join();
        }

        // After the join the watchdog is disposed and both flags cleared, so IsSuccess is always
        // false after a cancelled run.
        var watchDog = m_WatchDog;
        if (watchDog != null)
            watchDog.Dispose();
        m_WatchDog = null;
        m_IsRunning = false;
        m_IsSuccess = false;
    }

    /// <summary>Performs any necessary processing before the action.</summary>
    public override void PrepareAction()
    {
        base.PrepareAction();
    }

    /// <summary>Finishes the action.</summary>
    public override void FinalizeAction()
    {
        // Finalizing waits for a running worker to finish before the detector is hidden and the
        // base class finalizes.
        if (IsRunning)
            m_Thread.Join();
        if (Detector != null)
        {
            Detector.VisiblePointMarkers = false;
            Detector.IsAddedToViewer = false;
        }

        base.FinalizeAction();
    }

    /// <summary>Marks the processor used.</summary>
    public override void MarkProcessorUsed()
    {
        foreach (var tooth in CurrentBridge)
        {
            // Marks each Base, Wax and Pontic part of the current bridge with the runtime type of
            // this processor. The wax-up-mode check in CalculateNextSuggestedBridge uses the same
            // type, so marked bridges stop counting as pending.
            foreach (var toothPart in tooth.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Base, ToothPartType.Wax, ToothPartType.Pontic)))
                toothPart.SetProcessorsUsed(GetType());
        }

        GC.KeepAlive(this);
    }

    /// <summary>Gets or sets the undo redo control information.</summary>
    /// <value>The undo redo control information.</value>
    public UndoRedoControlInformation UndoRedoControlInformation
    {
        get => m_UndoRedoControlInformation;
        set => m_UndoRedoControlInformation = value;
    }

    /// <summary>Gets or sets the detector.</summary>
    /// <value>The detector.</value>
    public PreparationMarginDetector Detector
    {
        get => m_Detector;
        set => m_Detector = value;
    }

    /// <summary>Gets the watch dog.</summary>
    /// <value>The watch dog.</value>
    public AsyncOperationWatchDog WatchDog => m_WatchDog;

    /// <summary>Gets a value indicating whether that this object is running.</summary>
    /// <value>true if this object is running, false if not.</value>
    public bool IsRunning => m_IsRunning;

    /// <summary>Gets a value indicating whether that this object is success.</summary>
    /// <value>true if this object is success, false if not.</value>
    public bool IsSuccess => m_IsSuccess;

    /// <summary>Gets the current tooth model parts for special bridge.</summary>
    /// <param name="CurrentBridge">The current bridge.</param>
    /// <returns>The current tooth model parts for special bridge.</returns>
    public List<ToothPart> CurrentToothModelPartsForSpecialBridge(List<Tooth> CurrentBridge)
    {
        // Returns an empty list, never null, for a null or empty bridge. A part shared by several
        // teeth appears only once.
        var result = new List<ToothPart>();
        if (CurrentBridge != null && CurrentBridge.Count != 0)
        {
            foreach (var tooth in CurrentBridge)
            {
                foreach (var toothPart in tooth.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.Base, ToothPartType.Wax, ToothPartType.Pontic)))
                {
                    if (!result.Contains(toothPart))
                        result.Add(toothPart);
                }
            }

            GC.KeepAlive(this);
            return result;
        }

        GC.KeepAlive(this);
        return result;
    }

    /// <summary>Gets the current tooth model parts.</summary>
    /// <value>The current tooth model parts.</value>
    public List<ToothPart> CurrentToothModelParts => CurrentToothModelPartsForSpecialBridge(CurrentBridge);

    /// <summary>Gets the current bridge bottom.</summary>
    /// <value>The current bridge bottom.</value>
    public ToothPart CurrentBridgeBottom
    {
        get
        {
            // Returns the bottom of the first tooth in bridge order that has one, or null when
            // none does.
            foreach (var tooth in CurrentBridge)
            {
                var toothPart = tooth[ToothPartType.VirtualWaxupBottom];
                if (toothPart == null)
                    continue;
                GC.KeepAlive(this);
                return toothPart;
            }

            return null;
        }
    }

    /// <summary>Gets the current bridge bases.</summary>
    /// <value>The base of the current bridge.</value>
    public List<ToothPart> CurrentBridgeBases
    {
        get
        {
            var result = new List<ToothPart>();
            foreach (var tooth in CurrentBridge)
            {
                // Collects every VirtualWaxupBase part of the current bridge once each and skips
                // null entries.
                foreach (var toothPart in tooth.GetAllPartsByType(ToothPartType.VirtualWaxupBase))
                {
                    if (toothPart != null && !result.Contains(toothPart))
                        result.Add(toothPart);
                }
            }

            GC.KeepAlive(this);
            return result;
        }
    }

    /// <summary>Gets or sets the current bridge.</summary>
    /// <value>The current bridge.</value>
    public ToothList CurrentBridge
    {
        get
        {
            var currentBridge = _CurrentBridge;
            // A cached bridge is used only while it is non-empty. An empty result is recalculated
            // from Teeth on every read, and the priority from that calculation is thrown away.
            if (currentBridge == null || currentBridge.Count == 0)
            {
                var priority = 0;
                _CurrentBridge = CalculateNextSuggestedBridge(Teeth, ref priority, null);
            }

            return _CurrentBridge;
        }
        set => _CurrentBridge = value;
    }

    /// <summary>Gets or sets the base boundary metadata key.</summary>
    /// <value>The base boundary metadata key.</value>
    public string BaseBoundaryMetaDataKey
    {
        get => m_BaseBoundaryMetaDataKey;
        set => m_BaseBoundaryMetaDataKey = value;
    }

    /// <summary>Query if the wizard should use any kind of VirtualGinigiva design if it is otherwise possible.</summary>
    /// <param name="tryTeeth">The try teeth.</param>
    /// <returns>True if the wizard has to do virtual gingiva design, false if not.</returns>
    public static bool? IsAtLeastOneVirtualGingivaDesignPendingForCurrentJaw(
      List<Tooth> tryTeeth)
    {
        if (tryTeeth != null && tryTeeth.Count > 0)
        {
            // The shared instance is flagged as created by the wizard manager and reused across
            // jaws and calls.
            if (_VirtualWaxUpBaseProcessor == null)
            {
                _VirtualWaxUpBaseProcessor = new VirtualWaxUpBaseProcessor()
                {
                    _WizardManagerCreatedThisProcessor = new bool?(true)
                };
            }

            var prio = 0;
            var applicableTeeth = _VirtualWaxUpBaseProcessor.GetApplicableTeeth(tryTeeth, ref prio);
            // True requires both applicable teeth and a positive priority; a null or empty input
            // gives null rather than false.
            if (applicableTeeth != null && applicableTeeth.Count > 0 && prio > 0)
                return new bool?(true);
            return new bool?(false);
        }

        return new bool?();
    }

    /// <summary>
    /// Same collection as the CurrentBridgeBases property, but for a bridge that is passed in
    /// instead of the lazily computed current one.
    /// </summary>
    private static List<ToothPart> GetCurrentBridgeBases(ToothList currentBridge)
    {
        var result = new List<ToothPart>();
        foreach (var tooth in currentBridge)
        {
            foreach (var toothPart in tooth.GetAllPartsByType(ToothPartType.VirtualWaxupBase))
            {
                if (toothPart != null && !result.Contains(toothPart))
                    result.Add(toothPart);
            }
        }

        return result;
    }

    /// <summary>Releases the resources used by this object.</summary>
    /// <param name="disposing">true if object is managed, false if it is unmanaged.</param>
    protected override void Dispose(bool disposing)
    {
        // Both paths release the same resources; the finally blocks make sure the base class is
        // disposed even if releasing them throws.
        if (disposing)
        {
            try
            {
                DisposeHandsafe();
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
                DisposeHelper();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
