/*
 * Drives a stepped, cancellable adjustment of the modifiable tooth parts on a jaw, with the
 * per-tooth work done by ExecuteActionForTooth. ExecuteAdjustingTeeth runs the loop on the calling
 * thread, or, when handed a watch dog while idle, stores it and starts a thread that re-enters
 * with null. StopAdjusting cancels through that same m_WatchDog and waits on m_IsRunning. Each of
 * 20 steps handles even- and then odd-numbered teeth through IProcessor.RunOnTeeth.
 * GetApplicableTeeth and IsApplicableTooth decide which teeth qualify and at what priority, and
 * the finalize methods enforce minimum thickness on listed teeth and raise mesh-changed events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows;
using DentalHelperLib;
using DentalData;
using DentalProcessors;
using DentalGUIHelper;
using DentalBaseDotNet;
using DentalConfig;
using System.Linq;
using DentalServices;
using welnodor.Maintenance;

namespace DentalProcessors
{
	public partial class AdjustingSituProcessor : IProcessor
	{
        /// <summary>
        /// m_c and m_maxC hold the current inner step and the step count, and m_dings holds the
        /// per-step length; they are refreshed on every step because the per-tooth delegate
        /// receives only the tooth.
        /// </summary>
        private int m_c, m_maxC;
        private float m_dings;

        public UndoRedoControlInformation m_UndoRedoControlInformation;
        /// <summary>
        /// Volatile because StopAdjusting polls it from another thread while the adjusting thread
        /// sets and clears it.
        /// </summary>
        public volatile bool m_IsRunning;
        /// <summary>
        /// Shared progress and cancellation channel for one run; it is set to null in the run's
        /// finally block, which also ends StopAdjusting's wait.
        /// </summary>
        public AsyncOperationWatchDog m_WatchDog;

        /// <summary>
        /// Disposed by FinaliseInternal only when they are not ToothPart instances; a ToothPart
        /// held here is left alone and the field keeps it.
        /// </summary>
        private ViewerObject situMeshTemporaryLower, situMeshTemporaryUpper;
        /// <summary>
        /// Keyed by tooth number; a tooth whose entry is true is skipped in every later step, and
        /// the map is cleared at the start of each run.
        /// </summary>
        private Dictionary<int, bool> finishedTeeth = new Dictionary<int, bool>();
        public FeatureLabel RestrictSurfaceFeatureLabel;
        List<Tooth> teethToAssureThickness = new List<Tooth>();
        /// <summary>
        /// Split evenly across the inner steps, so with maxC = 10 each step gets 1 / 10 = 0.1.
        /// </summary>
        static float maxMovementLength = 1;
        static float targetCloseness = 0.002f;
        static float desiredDistanceToNeighbor = 0.1f;
        static int maxIterationsRetriangulation = 10;

		public AdjustingSituProcessor() : base()
		{
			ControlTypeName = "DentalProcessorControls.AdjustingSituProcessorControl";
			// forbids other parts to be modified
			this.ModifiesOnlyOnePart = true;
            // With MultithreadAction true, the run passes -1 as the thread count to RunOnTeeth;
            // when it is false, the sign is flipped and 1 is passed.
            MultithreadAction = true;
            m_UndoRedoControlInformation = new UndoRedoControlInformation();
            this.m_DongleModuleID = 0;
            JawMovementAllowed = false;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        public override void PrepareActionForTooth(Tooth t)
        {
            if (t != null)
            {
                var partToModify = GetPartToModify(t);
                if (partToModify != null && partToModify.PartType == ToothPartType.TransformedSITU)
                {
                    //  Only reverse jaw matrix transformation 
                    partToModify.ApplyTransformationToMeshUsingJawMatrix();

                    //  Attach the library model, so that it will be adjusted as well.
                    if (t[ToothPartType.ProstheticToothLibraryModel] == null)
                        ProstheticToothPlacementProcessor.CreateProstheticToothLibraryModelBeforeAdaptOrFreeform(t, true);
                }
                // GC.KeepAlive(this) here and throughout only keeps the processor reachable up to
                // this point.
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// This method is used for forbidding certain reconstruction types in advance,
        /// so that the tooth will not apply for these reconstruction types or will automatically
        /// fall back to other reconstruction types.
        /// The result can be different from the result of "TypeOfToothSelected()"
        /// </summary>
        /// <returns>The set of forbidden reconstruction types</returns>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            GC.KeepAlive(this);
            return new ReconstructionTypeCollection(ReconstructionType.Onlay, ReconstructionType.Inlay);
        }

        /// <summary>
        /// Both paths release the same resources; the finally blocks make sure the base class is
        /// disposed even if releasing them throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeInternal();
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
                    FinaliseInternal();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeInternal()
        {
            FinaliseInternal();
        }
        /// <summary>
        /// Each field is copied to a local and cleared before disposal, so a second call sees null
        /// and does nothing.
        /// </summary>
        private void FinaliseInternal()
        {
            {
                UndoRedoControlInformation tmpObj = this.m_UndoRedoControlInformation;
                this.m_UndoRedoControlInformation = null;
                if (tmpObj != null)
                {
                    tmpObj.RemoveBackupsAfterUndoRedoControlInformationUsage();
                    tmpObj.Dispose();
                }
            }

            {
                ViewerObject tmpObj = situMeshTemporaryLower;
                // Skipping ToothPart instances keeps this method from disposing meshes that belong
                // to a tooth.
                if (tmpObj != null && !(tmpObj is ToothPart))
                {
                    tmpObj.Dispose();
                    situMeshTemporaryLower = null;
                }
            }

            {
                ViewerObject tmpObj = situMeshTemporaryUpper;
                if (tmpObj != null && !(tmpObj is ToothPart))
                {
                    tmpObj.Dispose();
                    situMeshTemporaryUpper = null;
                }
            }
        }
        #region IProcessor Members

        /// <summary>
        /// The part set depends on two settings. With both off, six types remain: Preparation,
        /// Antagonist, OrigFullTooth, AsciitooldataFormat, Abutment and CrownRaw.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection modified = new ToothPartTypeCollection(
                                                      ToothPartType.Preparation,
                                                      ToothPartType.Antagonist,
                                                      ToothPartType.OrigFullTooth,
                                                      ToothPartType.AsciitooldataFormat,
                                                      ToothPartType.Abutment);
            if (Config.ApplicationSettings.TotalProsthesisAllowPreopAdaptation)
                modified.Add(ToothPartType.TransformedSITU);
            if (Config.ApplicationSettings.AdjustingSituAllowOnLibraryModel)
                modified.Add(ToothPartType.ToothLibraryModel);
            modified.Add(ToothPartType.CrownRaw);

            GC.KeepAlive(this);
            return modified;
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Input and modified parts are the same set, so any configuration change to one also
            // changes the other.
            return GetModifiedParts();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            ToothPartTypeCollection allowedParts = new ToothPartTypeCollection(ToothPartType.CrownCad, ToothPartType.BridgeCad);
            // Every merged part type is forbidden except SoftHardTissueSplitter, CrownCad and
            // BridgeCad.
            ToothPartTypeCollection forbiddenParts = ToothPartTypeCollection.MergedParts.Minus(ToothPartType.SoftHardTissueSplitter);
            ToothPartTypeCollection allowedAndForbiddenParts = forbiddenParts.Minus(allowedParts);
            GC.KeepAlive(this);
            return allowedAndForbiddenParts;
        }

        
        #endregion

        /// <summary>
        /// A null argument means run here and now, creating a watch dog if none is stored. A
        /// non-null argument only starts a background run, and nothing happens if one is already
        /// running.
        /// </summary>
        public void ExecuteAdjustingTeeth(AsyncOperationWatchDog m_WatchDog)
        {
            SolverenAppInfo.StatisticsLogUsage("AdjustSitu.Teeth");

			if (m_WatchDog == null) {
                if (this.m_WatchDog == null)
                {
                    this.m_WatchDog = new AsyncOperationWatchDog();
                }                

				try
                {
                    using(BackgroundHourGlassHolder hourGlassHolder = new BackgroundHourGlassHolder())
                    {
                    
                        m_IsRunning = true;

                        // Backup original mesh
                        List<ToothPart> backupedParts = new List<ToothPart>();
                        // Input parts of all applicable teeth are synchronised before the loop and
                        // again after it, so the stored data brackets the whole run.
                        foreach (Tooth t in ApplicableTeeth)
                        {
                            ToothPart part = GetPartForInput(t);
                            if (part != null)
                                backupedParts.Add(part);
                        }
                        ToothPart.Backup_StoreData_And_Synchronize(backupedParts);

                        Jaw editedJaw = ApplicableTeeth[0].Jaw;
                        CreateSituModels();
                        int partsCount = ApplicableTeeth.Count;// over all teeth
                        int m = 0; // loop downward/upward
                        int maxM = 2;
                        int maxC = 10;// loop towards target
                        // 20 main steps come from maxM × maxC (2 × 10).
                        this.m_WatchDog.MainStepCount = 20; //=2*10
                        finishedTeeth.Clear();
                        // for each expansion step
                        while (m < maxM && !this.m_WatchDog.CancellationPending)
                        {
                            // len stays the same for every step, so each of the 20 steps moves by
                            // the same fraction of maxMovementLength.
                            float len = ((float) maxMovementLength / (float) maxC);
                            for (int c = 1; c <= maxC; c++)
                            {
                                m_maxC = maxC;
                                m_c = c;
                                m_dings = len;
                                // Progress runs from 0 to 19; for example, m = 1 and c = 3 give 10
                                // × 1 + 2 = 12.
                                this.m_WatchDog.ProgressMainStep = maxC * m + (c - 1);
                                this.m_WatchDog.SubStepCount = partsCount;
                                // Checked before each step, so a cancel stops the run at the next
                                // step boundary and skips FinalizeAction below.
                                if(this.m_WatchDog.CancellationPending) { break; }
                                this.m_WatchDog.ProgressSubStep = 0;

                                int iAtSubStep = 0;
                                // first teeth with even numbers, then teeth with odd numbers
                                for (int o = 0; o < 2; ++o)
                                {
                                    List<Tooth> processed = new List<Tooth>(); // filter teeth at this step for parallel execution
                                    List<KeyValuePair<ToothPart, RenderMaterial>> toothAndMaterial = new List<KeyValuePair<ToothPart, RenderMaterial>>();
                                    for (int i = 0; i < partsCount; i++)
                                    {
                                        Tooth t = ApplicableTeeth[i];
                                        int toothNo = t.ToothNumber;
                                        // Teeth are visited in ApplicableTeeth order, which also
                                        // sets the order of highlighting and restoring.
                                        if (finishedTeeth.ContainsKey(toothNo) && finishedTeeth[toothNo])
                                            continue;

                                        int toothNoExt = Tooth.TOOTH_NUMBER_TO_EXTENDED(toothNo);
                                        int toothNoLo = toothNoExt % 100;
                                        // On pass o = 0 only even low digits run, and on pass o =
                                        // 1 only odd ones. Extended number 14 runs in the first
                                        // pass and 15 in the second, so consecutive numbers never
                                        // share a parallel batch.
                                        if ((toothNoLo + o) % 2 != 0)
                                            continue;

                                        ToothPart part = GetPartToModify(t);
                                        // Teeth with no part to modify, or with an empty mesh, get
                                        // no highlight and no per-tooth work.
                                        if (part == null || part.VertexCount == 0)
                                            continue;
                                        // The original material is saved before the yellow
                                        // highlight so it can be put back once the batch finishes.
                                        toothAndMaterial.Add(new KeyValuePair<ToothPart, RenderMaterial>(part, part.RenderMaterial));
                                        part.ColorDiffuse = Color.Yellow;
                                        part.ColorSpecular = Color.YellowGreen;
                                        processed.Add(t);
                                        iAtSubStep++;
                                    }
                                    // Skipping empty batches also guarantees that
                                    // toothAndMaterial[0] exists below, since both lists grow
                                    // together.
                                    if (processed.Count == 0) continue;


                                    // set material 
                                    var refreshable = toothAndMaterial[0];
                                    // Only the first part's scene is redrawn; all parts in a batch
                                    // are assumed to share it.
                                    refreshable.Key.Scene.EnforceDrawNow(); // Wait until material changes are displayed on screen.

                                    int numThreads = -1;
                                    if (!this.MultithreadAction)
                                        numThreads = -numThreads;
                                    ParameterizedThreadStart single = new ParameterizedThreadStart(LaunchExecuteActionForTooth);
                                    // RunOnTeeth hands each tooth to LaunchExecuteActionForTooth,
                                    // which reports exceptions instead of letting them leave the
                                    // worker.
                                    IProcessor.RunOnTeeth(processed, single, numThreads);

                                    // Restores every saved material by index, whether or not its
                                    // tooth's work succeeded.
                                    for (int at = 0; at < toothAndMaterial.Count; ++at)
                                        toothAndMaterial[at].Key.RenderMaterial = toothAndMaterial[at].Value;
                                    // set material
                                    refreshable = toothAndMaterial[0];
                                    refreshable.Key.Scene.EnforceDrawNow(); // Wait until material changes are displayed on screen.
                                }
                            }

                            m++;
                        }
                        
                        {
                            AsyncOperationWatchDog currentWatchDog = this.m_WatchDog;
                            // FinalizeAction runs only for a run that was not cancelled and only
                            // when no surface restriction label is set.
                            if (currentWatchDog == null || !currentWatchDog.CancellationPending)
                            {
                                if (RestrictSurfaceFeatureLabel == FeatureLabel.None)
                                    FinalizeAction();
                            }
                        }
                        // The second synchronisation stores the adjusted meshes after all steps
                        // and after finalizing.
                        ToothPart.Backup_StoreData_And_Synchronize(backupedParts);

                        // Has to be set last, so that it arrives to the viewer, at last.
                        if (ProcessorException.Error)
                            throw ProcessorException;
                    }
                }
                finally
                {
                    // Clearing both fields in finally lets StopAdjusting's loop exit and allows a
                    // new run even after an exception.
                    m_IsRunning = false;
                    this.m_WatchDog = null;
                }

            }
            else
            {
                // m_IsRunning is set before the thread starts, so a second call made before the
                // thread begins is ignored.
                if (!m_IsRunning)
                {
                    m_IsRunning = true;
                    this.m_WatchDog = m_WatchDog;
                    Thread th = new Thread(
                        new ParameterizedThreadStart(LaunchExecuteAdjustingTeeth));
                    th.Name = "AdjustingSituThread";
                    // Passing null makes LaunchExecuteAdjustingTeeth take the synchronous branch
                    // on the new thread, using the watch dog stored just above.
                    th.Start(null);

                    GC.KeepAlive(this);
                }
            }
        }

        
        /// <summary>
        /// Calls CancelAsync repeatedly and sleeps 10 ms between checks until the run clears
        /// m_IsRunning or the watch dog is gone; it returns at once when nothing is running.
        /// </summary>
        public void StopAdjusting()
        {
            if (m_IsRunning)
            {
                do
                {
                    AsyncOperationWatchDog currentWatchDog = this.m_WatchDog;
                    if (currentWatchDog == null)
                        break;
                    currentWatchDog.CancelAsync();
                    if (!m_IsRunning)
                        break;
                    Thread.Sleep(10);
                } while (m_IsRunning);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Raises a mesh-modified event for the input part of every tooth listed for thickness
        /// checking, then empties the list for the next run.
        /// </summary>
        public override void FinalizeAction()
        {
            base.FinalizeAction();

            foreach (Tooth t in teethToAssureThickness)
            {
                var part = GetPartForInput(t);
                if (part != null)
                    EnqueueToothPartMeshModifiedEvent(part, new OnToothPartChangedEventArgs());
            }
            teethToAssureThickness.Clear();
            GC.KeepAlive(this);
        }



        /// <summary>
        /// Only teeth in teethToAssureThickness are processed, and library-model parts are skipped.
        /// For the rest, minimum thickness is applied when a marker exists, then positions are
        /// refreshed and a backup is stored.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth tooth)
        {
            var part = GetPartForInput(tooth);

            if (part != null)
            {
                if (!teethToAssureThickness.Contains(tooth))
                {
                    GC.KeepAlive(this);
                    return;
                }

                if (part.PartType == ToothPartType.ToothLibraryModel)
                {
                    GC.KeepAlive(this);
                    return;
                }


                // Exceptions from the thickness step are reported and swallowed, so the refresh
                // and backup below still run.
                try
                {
                    var marker1 = MinThicknessMarkerMaker.GetMarker(tooth, null);

                    if (marker1 != null)
                    {
                        MinThicknessMarkerMaker.AssureThickness(part, marker1);
                    }
                }
                catch (Exception exc)
                {
                    ErrorReporting.HandleException(exc, true);
                    Console.WriteLine("Exception in AdjustingSituProcessor");
                }



                part.RefreshPositions();
                part.Backup_StoreData(true);

                // Clearing the FreeformProcessor entry marks the part as not yet freeformed after
                // this adjustment.
                if (Config.ApplicationSettings.WizardTriggersFreeformAfterSituProcessor)
                {
                    part.ClearProcessorsUsed(typeof(FreeformProcessor));
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The tooth list is filtered in two ways: copied restorative teeth are dropped (wizard
        /// mode only), and teeth without any SITU scan reachable on their jaw side are dropped. The
        /// rest goes to the base filter. Priority is forced to 0 unless at least one result tooth
        /// qualifies as close and no library teeth need loading.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // A null or empty list is returned as given, and priority is not touched.
            if(tryTeeth == null || tryTeeth.Count == 0)
                return tryTeeth;

            List<Tooth> applicable = new List<Tooth>();
            // Per-side caches: each jaw side's SITU lookup runs at most once per call, through the
            // ?? assignment inside the condition below.
            bool? hasPrep = default(bool?);
            bool? hasPrepLow = default(bool?);
            for(int ti = 0; ti < tryTeeth.Count; ++ti)
            {
                var tooth = tryTeeth[ti];

                // This filter applies only when the setting is on and
                // CalculateApplicableTeethForWizard is true; a null value counts as false.
                if (Config.ApplicationSettings.AdjustingSituIgnoreCopiedRestorativeTeeth
                    && (CalculateApplicableTeethForWizard ?? false)
                    && GetPartToModify(tooth) is ToothPart p_copyFrom
                    && CopyAndPasteToothProcessor.WasToothModelCreatedByCopyFromScanData(p_copyFrom))
                {
                    continue;
                }

                //check if there is any situ scan on the same jaw. if there is none the adjusting is skipped
                if( (tooth[ToothPartType.SITU]                   == null)
                 && (tooth.Jaw                                   == null
                     || (                                          ((tooth.IsLower ?? false) && !(hasPrepLow = hasPrepLow ?? tooth.Jaw.AllPartsOfType(ToothPartType.SITU, false).Count > 0).GetValueOrDefault(false))
                         || (!(tooth.IsLower ?? false) && !(hasPrep    = hasPrep    ?? tooth.Jaw.AllPartsOfType(ToothPartType.SITU, true ).Count > 0).GetValueOrDefault(false)))
                    )
                )
                {
                    // Reached when the tooth has no SITU part of its own and either has no jaw or
                    // has no SITU scan on its side. A tooth whose IsLower is null is checked
                    // against the upper side.
                    continue;
                }

                applicable.Add(tryTeeth[ti]);
            }

            if (applicable.Count == 0)
            {
                GC.KeepAlive(this);
                return applicable;
            }

            // Priority may be changed by the base call and is overwritten to 0 further down when
            // no tooth qualifies.
            List<Tooth> result = base.GetApplicableTeeth(applicable, ref priority);

            if(applicable.Count == 0)
            {
                GC.KeepAlive(this);
                return result;
            }

            List<ToothPart> parts;
            // SITU parts are taken from the first applicable tooth's jaw without a side filter,
            // and the same list is used for every result tooth.
            parts = applicable[0].Jaw.AllPartsOfType(ToothPartType.SITU);
            bool oneIsClose = false;
            foreach (Tooth te in result)
            {
                ToothPart pos;
                pos = GetPartToModify(te);
                if (pos != null)
                {
                    bool foundOtherTooth = false;
                    bool foundNeighborList = false;
                    foreach (ToothPart pa in parts)
                    {
                        // A SITU part counts against foundOtherTooth only when it belongs to
                        // another tooth and was created by copy-and-paste or as a provisional
                        // crown. Any other SITU part sets foundOtherTooth.
                        bool isCopiedPartOfOtherTooth = !pa.Teeth.Contains(te)
                            && ((pa.GetMeshData_Int("CreatedByCopyAndPaste") ?? 0) != 0
                                || (pa.GetMeshData_Int("CreatedByProvisionalCrown") ?? 0) != 0);
                        if (!isCopiedPartOfOtherTooth)
                            foundOtherTooth = true;

                        // The key read is
                        // "CopyAndPasteToothProcessor.SatisfiedOrSelectOptionsViewModelWasActive";
                        // a tooth number in that list sets foundNeighborList.
                        String di = typeof(CopyAndPasteToothProcessor).Name;
                        String ns = ".SatisfiedOrSelectOptionsViewModelWasActive";
                        List<int> tava = pa.GetMeshData_IntArray(di + ns);
                        if (tava != null)
                        {
                            if (tava.Contains(te.ToothNumber))
                            {
                                foundNeighborList = true;
                            }
                        }
                    }
                    // A tooth counts as close only if all of these hold: its part is anatomic,
                    // this processor has not been used on it, CopiedFromSitu is missing or ≤ 0,
                    // some other SITU part was found, and its number is in no SITU part's
                    // neighbour list.
                    if (DentalData.ToothPartTypeCollection.AnatomicParts.Contains(pos.PartType) && !pos.GetProcessorsUsed(GetType()))
                    {
                        int? i = pos.GetMeshData_Int("CopiedFromSitu");
                        if ((i ?? 0) <= 0 && foundOtherTooth)
                        {
                            if (!foundNeighborList)
                                oneIsClose = true;
                        }
                    }
                }
            }

            //  If libraryModel is active but there is no other point where the adjusting situ process would be applicable, don't show it.

            if (LoadToothmodelProcessor.NeedToLoadLibraryTeeth(applicable) || !oneIsClose)
            {
                // Teeth are still returned; only the priority drops, so the processor stays listed
                // but is not preferred.
                priority = 0;
            }

            GC.KeepAlive(this);
            return result;
        }


        /// <summary>
        /// Returns false only for TransformedSITU parts that are disabled by setting or not
        /// freeformable. Otherwise it returns null and may only lower toothPriority to 0.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            ToothPart pa = GetPartToModify(t);
            if (pa != null)
            {
                if (pa.PartType == ToothPartType.TransformedSITU)
                {
                    if (!Config.ApplicationSettings.TotalProsthesisAllowPreopAdaptation)
                    {
                        bool? ret = false;
                        GC.KeepAlive(this);
                        return ret;
                    }
                    bool? ret2 = default(bool?);
                    if (!FreeformProcessor.IsProstheticToothFreeformable(pa, ret2))
                    {
                        GC.KeepAlive(this);
                        return false;
                    }
                    // The first condition is always true here because the false case returned
                    // above; in effect only the expert-only setting decides.
                    if (Config.ApplicationSettings.TotalProsthesisAllowPreopAdaptation &&
                     Config.ApplicationSettings.TotalProsthesisAllowPreopAdaptationExpertOnly)
                        toothPriority = 0;
                }
                if (pa.PartType == ToothPartType.ToothLibraryModel)
                {
                    //disable this processor for library model. This is a workaround for task 510013. 
                    //this processor should be enabled when the situ scan is deleted later.
                    toothPriority = 0;
                }
                // Unlike the same check in GetApplicableTeeth, this one does not depend on wizard
                // mode and only lowers priority.
                if (Config.ApplicationSettings.AdjustingSituIgnoreCopiedRestorativeTeeth
                    && CopyAndPasteToothProcessor.WasToothModelCreatedByCopyFromScanData(pa))
                {
                    toothPriority = 0;
                }
            }
            GC.KeepAlive(this);
            {
                bool? ret = null;
                return ret;
            }
        }

		//This method searches all situ scan parts of the given tooth's jaw and returns the one that is closest to the given tooth.
		//The situ scan has to be uppermost part and must not be contained already.
		public virtual ToothPart FindPossibleSituScanForTooth(Tooth t)
		{
			// A null tooth yields null before any other check.
			if(t == null)
				return null;

			ToothPart situ = t[ToothPartType.SITU];
			if(situ != null)
			{
				GC.KeepAlive(this);
				return situ;
			}
			else if(t.IsMultidie)
			{
				GC.KeepAlive(this);
				return null;
			}
			else if(t.Jaw == null)
			{
				GC.KeepAlive(this);
				return null;
			}

			//Search situ scans
			List<ToothPart> tempSitu = t.Jaw.AllPartsOfType(ToothPartType.SITU, t.IsUpper ?? false);
			if(tempSitu == null || tempSitu.Count == 0)
			{
				GC.KeepAlive(this);
				return null;
			}
			else if(tempSitu.Count == 1)
			{
				var toReturn = tempSitu[0];
				GC.KeepAlive(this);
				return toReturn;
			}

			ToothPart possibleSitu = tempSitu[0];
			// A tooth without a center is measured from the origin.
			Vec3 toothCenter = t.Center ?? Vec3.Zero;
			// minDistance starts at float.MaxValue, so the first scan with a real distance always
			// replaces the default.
			double minDistance = float.MaxValue;
			foreach(ToothPart tempSn in tempSitu)
			{
				Vec3 tempPos = tempSn.Location;
				double tempDist = tempPos.distanceTo(toothCenter);
				// NaN distances are ignored; if every distance is NaN, the first scan in the list
				// is returned.
				if(!Double.IsNaN(tempDist) && tempDist < minDistance)
				{
					possibleSitu = tempSn;
					minDistance = tempDist;
				}
			}
			GC.KeepAlive(this);
			return possibleSitu;
		}

        /// <summary>
        /// Returns null for a missing or empty mesh and false for a mesh that is not confidential
        /// or has no flag value. It returns true, with an optional notification, when the mesh is
        /// confidential and its flags hit the mask.
        /// </summary>
        public static bool? AdjustingSituProcessorForbidConfidentialTarget(ViewerObject situscan, bool showMessage)
        {
            if ((situscan == null) || (situscan.TriangleCount == 0))
                return null;

            // isConfidentialMesh check:
            if (situscan.OutputAsForgedMeshOnly || situscan.IsConfidential || situscan.SaveMeshToFileAllowCryptoOnly)
            {
                // The flag value is read only when at least one of the three confidentiality
                // properties is set.
                var confidentialState = situscan.GetMeshData_Int("IsConfidentialActivatedFlags");

                if (confidentialState != null && (confidentialState & 526) != 0)
                {
                    if (showMessage)
                    {
                        ErrorReporting.AddSessionEvent($"AdjustingSituProcessorWithConfidentialMeshAsInputDenied(Name=\"{situscan.Name}\", FileName=\"{situscan.FileName}\")");
                        const string nonModal = "AdjustingSituCopyFromThisMeshNotAllowedDueToConfidentialFormat";
                        const string messageKey = "CopyFromThisMeshNotAllowedDueToConfidentialFormat";
                        var caption = ConfigBase.Translation[$"{messageKey}.Title"];
                        string messageET = ConfigBase.Translation.StringFormat(messageKey, situscan.Name, situscan.FileName);
                        SolverenNotification.ShowOrConsolidate(messageET, caption, MessageBoxImage.Error, nonModal);
                    }
                    // True is returned whether or not a message was shown; showMessage controls
                    // only the session event and the notification.
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Thread entry for one tooth: a non-Tooth argument becomes null, and any exception is
        /// reported here rather than ending the worker thread.
        /// </summary>
        private void LaunchExecuteActionForTooth(object t)
        {
            try
            {
                ExecuteActionForTooth(t as Tooth);
            }
            catch (Exception exception)
            {
                ErrorReporting.HandleException(exception);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Thread entry for a background run; the cast accepts the null passed by
        /// ExecuteAdjustingTeeth, which selects the synchronous branch.
        /// </summary>
        private void LaunchExecuteAdjustingTeeth(object o)
        {
            try
            {
                ExecuteAdjustingTeeth((AsyncOperationWatchDog)o);
            }
            catch (Exception exception)
            {
                ErrorReporting.HandleException(exception);
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Same reporting wrapper as the other thread entries, but for ExecuteAdjustingConnectors.
        /// </summary>
        private void LaunchExecuteAdjustingConnectors(object o)
        {
            try
            {
                ExecuteAdjustingConnectors((AsyncOperationWatchDog)o);
            }
            catch (Exception exception)
            {
                ErrorReporting.HandleException(exception);
            }
            GC.KeepAlive(this);
        }
    }

}
