/*
 * Builds offset substructures for one bridge at a time. CalculateNextSuggestedBridge groups teeth
 * by their shared VirtualPostheticModel part and picks a group that still lacks construction
 * parts, preferring posts. GetApplicableTeeth and the lazy CurrentBridge property both rely on it.
 * UpdatePostheticBase starts the recalculation on a worker thread with a fresh watchdog, and
 * Cancel or FinalizeAction join that thread before anything else proceeds. FinalizeAction then
 * adapts every part not yet marked as adapted to the preparation margin, recording failures per
 * tooth instead of aborting.
 */
using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.Threading;
using DentalHelperLib;
using System.Runtime.InteropServices;

namespace DentalProcessors
{
    public partial class OffsetSubstructureProcessor : IProcessor
    {
        public bool? AskedUserToIgnoreConnectorFlags;

        public UndoRedoControlInformation UndoRedoControlInformation { get; set; }

        public PreparationMarginDetector Detector { get; set; }

        /// <summary>
        /// Cached bridge; an empty list counts as no bridge, so CurrentBridge recomputes it on the
        /// next read.
        /// </summary>
        private ToothList _CurrentBridge;

        /// <summary>
        /// Interface passed to the most recent UpdatePostheticBase call.
        /// </summary>
        private SplineCurveDrawingInterface m_Sci;

        /// <summary>
        /// Worker started by UpdatePostheticBase; Cancel and FinalizeAction join it.
        /// </summary>
        private Thread m_Thread;

        /// <summary>
        /// Progress and cancellation object for the current background run; replaced on every
        /// UpdatePostheticBase call and disposed by Cancel.
        /// </summary>
        private AsyncOperationWatchDog m_WatchDog;

        /// <summary>
        /// Volatile because the running and success flags may be read from another thread while the
        /// worker runs; set to true just before the thread starts.
        /// </summary>
        private volatile bool m_IsRunning;

        private volatile bool m_IsSuccess;

        public AsyncOperationWatchDog WatchDog
        {
            get
            {
                return m_WatchDog;
            }
            set
            {
                m_WatchDog = value;
            }
        }

        public bool IsRunning
        {
            get
            {
                return m_IsRunning;
            }
        }

        public bool IsSuccess
        {
            get
            {
                return m_IsSuccess;
            }
        }

        /// <summary>
        /// Collects the distinct retainer, inside-construction and inside-abutment parts of the
        /// given teeth, so a part attached to several teeth is added once. Null or empty input
        /// yields an empty list, never null.
        /// </summary>
        public List<ToothPart> CurrentToothModelPartsForSpecialBridge(List<Tooth> CurrentBridge)
        {
            List<ToothPart> toothPartList = new List<ToothPart>();
            if (CurrentBridge != null)
            {
                if (CurrentBridge.Count != 0)
                {
                    foreach (Tooth tooth in CurrentBridge)
                    {
                        foreach (ToothPart toothPart in tooth.GetAllPartsByType(new ToothPartTypeCollection(ToothPartType.VirtualPostheticModelRetainer, ToothPartType.PostheticConstructionPartInside, ToothPartType.ConstructionPartInsideAbutment)))
                        {
                            if (!toothPartList.Contains(toothPart))
                            {
                                toothPartList.Add(toothPart);
                            }
                        }
                    }
                    return toothPartList;
                }
            }
            return toothPartList;
        }

        public List<ToothPart> CurrentToothModelParts
        {
            get
            {
                // Reading this can trigger a bridge calculation through CurrentBridge.
                return CurrentToothModelPartsForSpecialBridge(CurrentBridge);
            }
        }

        public ToothPart CurrentBridgeBottom
        {
            get
            {
                // Returns the bottom part of the first tooth in bridge order that has one, or null
                // if none does.
                foreach (Tooth tooth in CurrentBridge)
                {
                    ToothPart toothPart = tooth[ToothPartType.PostheticBottom];
                    if (toothPart != null)
                    {
                        return toothPart;
                    }
                }
                return null;
            }
        }

        public List<ToothPart> CurrentBridgeBases
        {
            get
            {
                List<ToothPart> result = new List<ToothPart>();
                // Uses the same de-duplication, so a construction part covering several teeth of
                // the bridge is listed once.
                foreach (Tooth tooth in CurrentBridge)
                {
                    foreach (ToothPart toothPart in tooth.GetAllPartsByType(ToothPartType.PostheticConstructionParts))
                    {
                        if (toothPart != null)
                        {
                            if (!result.Contains(toothPart))
                            {
                                result.Add(toothPart);
                            }
                        }
                    }
                }
                return result;
            }
        }

        public ToothList CurrentBridge
        {
            get
            {
                // Reuses the cached bridge only when it has teeth; otherwise asks
                // CalculateNextSuggestedBridge for one built from all Teeth, discarding its
                // priority and collecting no applicable teeth. The result is cached even when it
                // is empty, so an empty result is computed again on each read.
                if (_CurrentBridge != null)
                {
                    if (_CurrentBridge.Count != 0)
                    {
                        return _CurrentBridge;
                    }
                }
                int priority = 0;
                _CurrentBridge = CalculateNextSuggestedBridge(Teeth, ref priority, null);
                return _CurrentBridge;
            }
			set
            {
                _CurrentBridge = value;
            }
        }

        public string BaseBoundaryMetaDataKey { get; set; }

        public OffsetSubstructureProcessor()
        {
            // The flag stays false if any assignment throws, and the finally block then disposes
            // the base before the exception leaves the constructor.
            bool constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.OffsetSubstructureProcessorControl";
                MultithreadAction = false;
                JawMovementAllowed = false;
                m_WatchDog = null;
                m_IsRunning = false;
                Detector = null;
                m_DongleModuleID = 0;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        private void DisposeManaged()
        {
            ReleaseResources();
        }

        /// <summary>
        /// Disposes each resource and sets it to null, so a repeated call does nothing.
        /// </summary>
        private void ReleaseResources()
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

		/// <summary>
		/// Both paths release the undo/redo information and the detector before the base class
		/// disposes. The finally blocks run the base disposal even if releasing throws. With
		/// disposing set to true, the work goes through DisposeManaged.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (!disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(false);
				}
				return;
			}
			try
			{
                DisposeManaged();
			}
			finally
			{
				base.Dispose(true);
			}
		}

		/// <summary>
		/// The result depends only on Module1.yby: 1 forbids every part type, and any other value
		/// forbids none. A value of 0 is changed to 2 on the first call, so that call and later
		/// ones take the empty-collection path.
		/// </summary>
		public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (Module1.yby == 0)
            {
                Module1.yby = 2;
            }
            else if (Module1.yby == 1)
            {
                ToothPartTypeCollection allParts = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return allParts;
            }
            ToothPartTypeCollection noParts = new ToothPartTypeCollection();
            GC.KeepAlive(this);
            return noParts;
        }

        /// <summary>
        /// Reads the virtual prosthetic model and writes construction parts; the gingiva mask, the
        /// bottom and the virtual model change as a side effect.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.VirtualPostheticModel);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PostheticConstructionParts);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.PostheticGingivaMask, ToothPartType.Bottom, ToothPartType.PostheticVirtualModel);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Both the prosthetic bottom and the virtual prosthetic model must exist before this step
        /// can run.
        /// </summary>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            ToothPartTypeCollection result = new ToothPartTypeCollection(ToothPartType.PostheticBottom, ToothPartType.VirtualPostheticModel);
            GC.KeepAlive(this);
            return result;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            ConstructionParam[] parameters = new ConstructionParam[5];
            parameters[0] = ConstructionParam.UseCastableCeramic;
            parameters[1] = ConstructionParam.ScanningDone;
            parameters[2] = ConstructionParam.KeepOutsideWhenCreatingMaterialModel;
            parameters[3] = ConstructionParam.MaterialAfterCalculation;
            parameters[4] = ConstructionParam.Material;
            return new ConstructionParamCollection(parameters);
        }

        /// <summary>
        /// Null or empty input is returned unchanged, and NoCopings disables the step with an empty
        /// list. Otherwise at least one tooth must carry a virtual prosthetic model plus either a
        /// prosthetic bottom or, when skipping gingiva drawing is allowed, a gingiva mask already
        /// processed by VirtualWaxUpBottomProcessor. The result lists every tooth of every model
        /// part found, not just the suggested bridge. It is returned only if a bridge was found,
        /// and priority is whatever CalculateNextSuggestedBridge set.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            if (tryTeeth != null)
            {
                if (tryTeeth.Count != 0)
                {
                    if (ApplicationSettings.NoCopings)
                    {
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    bool hasBottomForPostheticModel = false;
                    foreach (Tooth tooth in tryTeeth)
                    {
                        if (tooth[ToothPartType.VirtualPostheticModel] != null)
                        {
                            if (tooth[ToothPartType.PostheticBottom] != null)
                            {
                                hasBottomForPostheticModel = true;
                                break;
                            }
                            if (ApplicationSettings.OffsetSubstructureAllowSkipGingivaDrawing)
                            {
                                if (tooth[ToothPartType.GingivaMask] != null && tooth[ToothPartType.GingivaMask].GetProcessorsUsed(typeof(VirtualWaxUpBottomProcessor)))
                                {
                                    hasBottomForPostheticModel = true;
                                    break;
                                }
                            }
                        }
                    }
                    List<Tooth> applicableTeeth = new List<Tooth>();
                    if (!hasBottomForPostheticModel)
                    {
                        GC.KeepAlive(this);
                        return applicableTeeth;
                    }
                    // Fills applicableTeeth as a side effect and sets priority.
                    ToothList toothList = CalculateNextSuggestedBridge(tryTeeth, ref priority, applicableTeeth);
                    if (toothList != null && toothList.Count != 0)
                    {
                        return applicableTeeth;
                    }
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }
            GC.KeepAlive(this);
            return tryTeeth;
        }

        /// <summary>
        /// Groups tryTeeth by their distinct VirtualPostheticModel parts in first-seen order. If a
        /// list is passed, it adds every tooth of those parts to that list once. Returns the teeth
        /// of a single part and never null: the list is empty if tryTeeth is null or no tooth has a
        /// model part.
        /// </summary>
        public ToothList CalculateNextSuggestedBridge(List<Tooth> tryTeeth, ref int priority, List<Tooth> allAppicableTeethFound)
        {
            if (tryTeeth != null)
            {
                List<ToothPart> modelParts = new List<ToothPart>();
                foreach (Tooth tooth in tryTeeth)
                {
                    ToothPart modelPart = tooth[ToothPartType.VirtualPostheticModel];
                    if (modelPart != null)
                    {
                        if (!modelParts.Contains(modelPart))
                        {
                            modelParts.Add(modelPart);
                            foreach (Tooth modelTooth in modelPart.Teeth)
                            {
                                if (allAppicableTeethFound != null)
                                {
                                    if (!allAppicableTeethFound.Contains(modelTooth))
                                    {
                                        allAppicableTeethFound.Add(modelTooth);
                                    }
                                }
                            }
                        }
                    }
                }
                if (modelParts.Count != 0)
                {
                    // First choice is a part with an unbuilt tooth whose reconstruction type is
                    // Post, reported with HighPriority.
                    foreach (ToothPart modelPart in modelParts)
                    {
                        using (List<Tooth>.Enumerator teethEnumerator = modelPart.Teeth.GetEnumerator())
                        {
                            while (teethEnumerator.MoveNext())
                            {
                                Tooth tooth = teethEnumerator.Current;
                                if (tooth[ToothPartType.PostheticConstructionParts] == null)
                                {
                                    if (tooth.ReconstructionType == ReconstructionType.Post)
                                    {
                                        priority = HighPriority;
                                        ToothList toothList = new ToothList(modelPart.Teeth);
                                        GC.KeepAlive(this);
                                        return toothList;
                                    }
                                }
                            }
                        }
                    }
                    // Second choice is the first part with any tooth lacking construction parts,
                    // reported with priority 0. Example: part A covers teeth 11 and 12, both
                    // built, and part B covers tooth 21, unbuilt and not a post. The first pass
                    // finds nothing, and this pass returns B's teeth.
                    priority = 0;
                    using (List<ToothPart>.Enumerator partEnumerator = modelParts.GetEnumerator())
                    {
                        while (partEnumerator.MoveNext())
                        {
                            ToothPart modelPart = partEnumerator.Current;
                            using (List<Tooth>.Enumerator teethEnumerator = modelPart.Teeth.GetEnumerator())
                            {
                                while (teethEnumerator.MoveNext())
                                {
                                    if (teethEnumerator.Current[ToothPartType.PostheticConstructionParts] == null)
                                    {
                                        ToothList toothList2 = new ToothList(modelPart.Teeth);
                                        GC.KeepAlive(this);
                                        return toothList2;
                                    }
                                }
                            }
                        }
                    }
                    // Every part is already built, so the first part's teeth are returned, with
                    // priority still 0.
                    ToothList toothList3 = new ToothList(modelParts[0].Teeth);
                    GC.KeepAlive(this);
                    return toothList3;
                }
                // No model parts were found, so priority is left as the caller passed it.
                return new ToothList();
            }
            return new ToothList();
        }

        /// <summary>
        /// Starts the background update. Any previous watchdog is disposed and replaced, with a
        /// step count of two per current tooth model part plus seven; three parts give 13 steps.
        /// Reading CurrentToothModelParts can compute CurrentBridge first. The flags are set before
        /// Start, so IsRunning is already true when this returns. The thread receives this
        /// processor as its argument, and Cancel and FinalizeAction join it.
        /// </summary>
        public void UpdatePostheticBase(SplineCurveDrawingInterface sci)
        {
            AsyncOperationWatchDog oldWatchDog = this.m_WatchDog;
            if (oldWatchDog != null)
            {
                oldWatchDog.Dispose();
            }
            AsyncOperationWatchDog watchDog = this.m_WatchDog = new AsyncOperationWatchDog();
            watchDog.MainStepCount = this.CurrentToothModelParts.Count * 2 + 7;
            this.m_Sci = sci;
            this.m_IsRunning = true;
            this.m_IsSuccess = false;
            Thread thread = this.m_Thread = new Thread(new ParameterizedThreadStart(this.AsyncUpdateProstheticBase));
            thread.Name = "OffsetSubstructureProcessor";
            this.m_Thread.Start(this);
        }

        /// <summary>
        /// Does nothing unless a run is in progress. It requests cancellation through the watchdog
        /// and waits for the worker to end before disposing the watchdog. Both flags end up false.
        /// </summary>
        public void Cancel()
        {
            if (this.IsRunning)
            {
                if (this.m_Thread != null)
                {
                    this.m_WatchDog.CancelAsync();
                    this.m_Thread.Join();
                }
                AsyncOperationWatchDog watchDog = this.m_WatchDog;
                if (watchDog != null)
                {
                    watchDog.Dispose();
                    this.m_WatchDog = null;
                }
                this.m_IsRunning = false;
                this.m_IsSuccess = false;
            }
        }

        /// <summary>
        /// After the base preparation, min-thickness markers are prepared for all applicable teeth,
        /// passing this processor's exception collector.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            ToothProcessorException processorException = this.ProcessorException;
            MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(this.ApplicableTeeth, processorException, null);
            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            // Waits for a running worker, so margin adaptation starts only after the background
            // update has ended.
            if (this.IsRunning)
            {
                this.m_Thread.Join();
            }
            foreach (ToothPart part in this.GetAllPartsToModify(true))
            {
                int? adaptedToMargin = part.GetMeshData_Int("OffsetSubstructureAdaptedToMargin");
                // Parts whose mesh data lacks the OffsetSubstructureAdaptedToMargin value, or
                // holds zero or less, are adapted now; any positive value skips the part.
                if (adaptedToMargin.GetValueOrDefault() <= 0)
                {
                    try
                    {
                        RetVal retVal = this.AdaptPartToMargin(part, false);
                        // The user break is thrown and caught just below, so it ends work on this
                        // part without recording an error, and the loop continues.
                        if (retVal == RetVal.UserBreak)
                        {
                            throw new UserBreakException();
                        }
                        // Other return codes, and any other exception, record an error against the
                        // part's teeth; one failure does not stop the remaining parts.
                        if (retVal != RetVal.Success)
                        {
                            string errorMessage = "OffsetSubstructureAdaptationToMarginFailed, rv=" + retVal.ToString();
                            this.ProcessorException.AddError(errorMessage, part.Teeth);
                        }
                    }
                    catch (UserBreakException)
                    {
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.HandleException(new Exception("OffsetSubstructureAdaptationToMarginFailed", ex), false);
                        ToothProcessorException processorException = this.ProcessorException;
                        List<Tooth> teeth = part.Teeth;
                        string message = "OffsetSubstructureAdaptationToMarginFailed";
                        processorException.AddError(message, teeth);
                    }
                }
            }
            // Hides the detector's point markers and takes it out of the viewer before the base
            // finalization.
            if (this.Detector != null)
            {
                this.Detector.VisiblePointMarkers = false;
                this.Detector.IsAddedToViewer = false;
            }
            base.FinalizeAction();
        }

        /// <summary>
        /// Sets this processor's runtime type as used on the model and construction parts of every
        /// tooth in the current bridge; a part shared by several teeth may be marked once per
        /// tooth.
        /// </summary>
        public override void MarkProcessorUsed()
        {
            foreach (Tooth tooth in this.CurrentBridge)
            {
                using (List<ToothPart>.Enumerator enumerator = tooth.GetPartsOfTypes(new ToothPartTypeCollection(ToothPartType.VirtualPostheticModel, ToothPartType.PostheticConstructionParts)).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.SetProcessorsUsed(base.GetType());
                    }
                }
            }
            GC.KeepAlive(this);
        }
    }
}
