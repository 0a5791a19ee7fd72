/*
 * Builds waxup results for teeth whose input part is a waxup scan, or a bar bottom when bar design
 * is allowed. It declares which part types it reads, modifies and forbids, and decides per tooth
 * and per input part whether it applies and with what priority. FinalizeAction gathers the
 * distinct input parts of the applicable teeth and runs CalculateWaxup on each. This runs on
 * several threads only when the parts share no tooth, and otherwise runs sequentially. Results
 * from every path go into CurrentResults under a Monitor lock. The AsyncOperationWatchDog can stop
 * the work early, and an empty result with no prior error is reported as
 * "CalculatedWaxupNoResults".
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using DentalBase;
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalHelperLib;

    public partial class WaxUpProcessor : IProcessor, IProcessorNonInteractiveWithNonAsyncCode
    {
        // Fields
        public AsyncOperationWatchDog _watchDog;
        /// <summary>
        /// Collects the parts produced by FinalizeAction. It is written from worker threads through
        /// LaunchCalculateWaxup, so every AddRange is done while holding a Monitor lock on this
        /// list. It is cleared at the start of each finalize run.
        /// </summary>
        public List<ToothPart> CurrentResults;

        // Methods
        public WaxUpProcessor()
        {
            if (Config.ApplicationSettings.WaxupProcessorShowControl)
            {
                // The processor control is shown only when the application setting asks for it; a
                // null ControlTypeName leaves it without a control.
                this.ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
            }
            else
            {
                this.ControlTypeName = null;
            }
            this.ModifiesOnlyOnePart = false;
            this.MultithreadAction = false;
            this.JawMovementAllowed = Config.ApplicationSettings.WaxupProcessorJawMovementAllowed;
            // The same module number is checked in GetForbiddenReconstructionType.
            this.m_DongleModuleID = 10;
            this.CurrentResults = new List<ToothPart>();
        }
        private void ReleaseResults()
        {
            if (this.CurrentResults != null)
            {
                this.CurrentResults.Clear();
            }
        }
        private void DisposeResults()
        {
            this.ReleaseResults();
        }
        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        /// <summary>
        /// When bar design is allowed and the tooth has both a BarBottom and an Implant, BarBottom
        /// is returned regardless of the base choice. A BarBottom chosen by the base on a tooth
        /// without an implant is rejected with null.
        /// </summary>
        public override ToothPart GetPartForInput(Tooth t)
        {
            if (t == null)
            {
                return null;
            }
            ToothPart partForInput = base.GetPartForInput(t);
            if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign)
            {
                ToothPart part2 = t[ToothPartType.BarBottom];
                if ((part2 != null) && (t[ToothPartType.Implant] != null))
                {
                    return part2;
                }
            }
            if (((partForInput != null) && (partForInput.PartType == ToothPartType.BarBottom)) && (t[ToothPartType.Implant] == null))
            {
                return null;
            }
            return partForInput;
        }

        /// <summary>
        /// Waxup is always an input. BarBottom is added only when waxup bottoms may be placed on
        /// bar designs, matching GetPartForInput.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts() {
            if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign) {
                ToothPartTypeCollection onlyParts = new ToothPartTypeCollection();

                onlyParts.Add(DentalData.ToothPartType.Waxup);
                onlyParts.Add(DentalData.ToothPartType.BarBottom);
                return onlyParts;
            }
            return new ToothPartTypeCollection(ToothPartType.Waxup);
        }

        public override ToothPartTypeCollection GetModifiedParts() {
            ToothPartTypeCollection onlyParts = new ToothPartTypeCollection();

            onlyParts.Add(DentalData.ToothPartType.Anatomic);
            onlyParts.Add(DentalData.ToothPartType.Reduced);
            onlyParts.Add(DentalData.ToothPartType.WaxupBottom);
            return onlyParts;
        }

        /// <summary>
        /// Reduced and WaxupBottom are listed as both directly and indirectly modified, while
        /// Anatomic is only direct.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly() {
            ToothPartTypeCollection onlyParts = new ToothPartTypeCollection();

            onlyParts.Add(DentalData.ToothPartType.Reduced);
            onlyParts.Add(DentalData.ToothPartType.WaxupBottom);
            return onlyParts;
        }

        public override ToothPartTypeCollection GetForbiddenParts() {
            ToothPartTypeCollection onlyParts = new ToothPartTypeCollection();

            onlyParts.Add(DentalData.ToothPartType.VirtualSubstructureScanDB);
            onlyParts.Add(DentalData.ToothPartType.BridgeWaxup);
            onlyParts.Add(DentalData.ToothPartType.BridgeWaxupLeft);
            return onlyParts;
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType() {
            // If the dongle check for module 10 fails, every reconstruction type is forbidden.
            // Otherwise null is returned.
            if (!Module1.DongleActivatorCheckSyncT(10, 0)) {
                return ReconstructionTypeCollection.All;
            }
            return null;
        }

        /// <summary>
        /// Returns false to reject a tooth and null otherwise. It never returns true. An existing
        /// Anatomic or Reduced part drops toothPriority to 0.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority) {
            bool any = false;
            if ((t[ToothPartType.Anatomic] != null) || (t[ToothPartType.Reduced] != null)) {
                toothPriority = 0;
            }
            // Bridge design, temporary bridge design and extracted-tooth replacements skip the
            // input-part checks. Every other tooth needs a non-empty input part.
            if ((t.ReconstructionType != ReconstructionType.BridgeDesign) && (t.ReconstructionType != ReconstructionType.BridgeDesignTemporary) && (t.ReconstructionType != ReconstructionType.ReplacesExtractedTooth)) {
                ToothPart inpart = this.GetPartForInput(t);
                if (((inpart != null) && (inpart.TriangleCount != 0))) {
                    if (ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType) && (t[ToothPartType.Implant] == null)) {
                        return false;
                    }
                    // An input part not made by merging or by add/remove mesh, on a tooth with no
                    // tooth model part, is rejected unless separate waxup scans are considered for
                    // all reconstruction types. A merged or edited part sets any, which lets a
                    // GeneralStd tooth pass at once.
                    if ((!inpart.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) && !inpart.GetProcessorsUsed(typeof(AddRemoveMeshProcessor)) && (t.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes) == null))) {
                        if (!Config.ApplicationSettings.DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes) {
                            return false;
                        }
                    } else {
                        any = true;
                    }
                } else {
                    return false;
                }
            }
            // For GeneralSEverything implants, only the presence of an AbutmentBase decides. Other
            // implant types pass for inlays with a WaxupTeethGridCP, for teeth with a margin or
            // implant, or for qualifying pontics and extracted-tooth replacements of type
            // GeneralStd.
            if (t.ImplantType != ImplantType.GeneralSEverything) {
                if (any && (t.ImplantType == ImplantType.GeneralStd)) {
                    return null;
                }
                if (ReconstructionTypeCollection.Inlays.Contains(t.ReconstructionType)) {
                    if (t[ToothPartType.WaxupTeethGridCP] == null) {
                        return false;
                    }
                    return null;
                }
                if ((t[ToothPartType.Margin] != null) || (t[ToothPartType.Implant] != null)) {
                    return null;
                }
                if ((Config.ApplicationSettings.DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType)) || (t.ReconstructionType == ReconstructionType.ReplacesExtractedTooth)) {
                    if (t.ImplantType == ImplantType.GeneralStd) {
                        if ((t.ReconstructionType == ReconstructionType.DirectBridgeWithoutAbutment) && (t[ToothPartType.Implant] == null)) {
                            return false;
                        }
                        return null;
                    }
                }
                return false;
            } else if (t[ToothPartType.AbutmentBase] == null) {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Narrows the base result so that a shared input part is accepted only if all its relevant
        /// teeth are applicable. Only teeth whose type is not ReplacesExtractedTooth count here,
        /// and merged or edited GeneralStd pontics are exempt. It also sets the priority.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth.Count == 0)
            {
                return applicableTeeth;
            }
            List<ToothPart> inputParts = new List<ToothPart>();
            // Each input part is collected once even when several teeth share it, such as a bridge
            // waxup.
            foreach (Tooth tooth in tryTeeth)
            {
                foreach (ToothPart part in tooth.GetPartsOfTypes(this.GetInputParts()))
                {
                    if (!inputParts.Contains(part))
                    {
                        inputParts.Add(part);
                    }
                }
            }
            // Without any input part nothing is applicable, even if the base accepted teeth.
            if (inputParts.Count == 0)
            {
                return new List<Tooth>();
            }
            ToothPartTypeCollection onlyParts = new ToothPartTypeCollection();
            onlyParts.Add(DentalData.ToothPartType.Anatomic);
            onlyParts.Add(DentalData.ToothPartType.Reduced);
            // Once forcePriorityZero is set, the final priority is forced to 0 after the loop, overriding any
            // HighPriority raised for an earlier part.
            bool forcePriorityZero = false;
            foreach (ToothPart inputPart in inputParts)
            {
                bool hasResultPart = false;
                bool notApplicable = false;
                foreach (Tooth partTooth in inputPart.Teeth)
                {
                    if (((partTooth[ToothPartType.Implant] != null) && (partTooth[ToothPartType.DriverDist] == null)) && ((partTooth[ToothPartType.ImplantDirectionHolderTemplate] == null) && (partTooth.ImplantType == ImplantType.IndividualCrown)) && (Config.ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaBottomInWizard && (partTooth.GetConstructionParam(ConstructionParam.ImplantTypeSubstructureScanVirtualGingivaMarginPositioning, false) >= 0.0)))
                    {
                        forcePriorityZero = true;
                    }
                    if (Config.ApplicationSettings.WaxupBottomAllowOnBarDesign && ((ReconstructionTypeCollection.Bars.Contains(partTooth.ReconstructionType) || ((partTooth[ToothPartType.LocatorShape] != null) && Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed)) && (partTooth[ToothPartType.Implant] == null)))
                    {
                        forcePriorityZero = true;
                    }
                    if ((((partTooth[ToothPartType.Pilot] != null) && (partTooth[ToothPartType.Implant] == null)) && Config.ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed) && BarDesignHelper.IsBarDesignInWizardOrBarAlreadyExists(partTooth))
                    {
                        forcePriorityZero = true;
                    }
                    if (partTooth.ReconstructionType != ReconstructionType.ReplacesExtractedTooth)
                    {
                        if ((inputPart.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) || inputPart.GetProcessorsUsed(typeof(AddRemoveMeshProcessor))) && ReconstructionTypeCollection.Pontics.Contains(partTooth.ReconstructionType) && (partTooth.ImplantType == ImplantType.GeneralStd))
                        {
                            continue;
                        }
                        // One tooth of the part that the base rejected makes the whole part
                        // unusable. For example, with a three-tooth waxup where the middle tooth
                        // is not applicable, all three teeth are removed below.
                        if (!applicableTeeth.Contains(partTooth))
                        {
                            notApplicable = true;
                            break;
                        }
                    }
                }
                if (notApplicable)
                {
                    foreach (Tooth partTooth in inputPart.Teeth)
                    {
                        applicableTeeth.Remove(partTooth);
                    }
                    continue;
                }
                // Priority is raised to HighPriority only while it is still 0, and only when no
                // tooth of this part already has an Anatomic or Reduced part. For teeth whose type
                // is not a waxup type, a pontic or anatomic part also counts.
                if (priority == 0)
                {
                    foreach (Tooth partTooth in inputPart.Teeth)
                    {
                        if (partTooth.GetPartByType(onlyParts) != null)
                        {
                            hasResultPart = true;
                            continue;
                        }
                        if (!ReconstructionTypeCollection.Waxups.Contains(partTooth.ReconstructionType))
                        {
                            hasResultPart = (partTooth.GetPartByType(ToothPartTypeCollection.Pontics.Join(ToothPartTypeCollection.AnatomicParts)) != null) || hasResultPart;
                        }
                    }
                    if (hasResultPart)
                    {
                        continue;
                    }
                    if (priority == 0)
                    {
                        priority = HighPriority;
                    }
                }
            }
            if (forcePriorityZero)
            {
                priority = 0;
            }
            // With both merge-parts settings on and a positive priority, a processor whose runtime
            // type is exactly AllowSuprastructureProcessor drops to priority 0. This happens in
            // wizard calculation while abutment merging is still pending on the first applicable
            // tooth's jaw.
            if ((Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged && Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst) && ((applicableTeeth != null) && (applicableTeeth.Count > 0) && (priority > 0)))
            {
                Type type = typeof(AllowSuprastructureProcessor);
                if (base.GetType() == type)
                {
                    bool? calculateApplicableTeethForWizard = this.CalculateApplicableTeethForWizard;
                    if (calculateApplicableTeethForWizard.GetValueOrDefault(false) && AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(applicableTeeth[0].Jaw.Teeth))
                    {
                        priority = 0;
                    }
                }
            }
            return applicableTeeth;
        }

        /// <summary>
        /// Returns early when TryRunFinalizeActionAvoidWindowsHangDetection handled the action.
        /// Otherwise it stores an undo backup before any waxup is calculated.
        /// </summary>
        public override void FinalizeAction()
        {
            if (this.TryRunFinalizeActionAvoidWindowsHangDetection())
            {
                return;
            }
            base.UndoActionStoreBackup(false);
            bool partsShareTooth = false;
            List<ToothPart> inputParts = new List<ToothPart>();
            // Collects each distinct input part once. partsShareTooth is set when a newly met part belongs to
            // a tooth already covered by an earlier collected part, that is, when two different
            // input parts share a tooth.
            foreach (Tooth tooth in base.ApplicableTeeth)
            {
                ToothPart inputPart = this.GetPartForInput(tooth);
                if ((inputPart != null) && !inputParts.Contains(inputPart))
                {
                    foreach (ToothPart other in inputParts)
                    {
                        if (other.Teeth.Contains(tooth))
                        {
                            partsShareTooth = true;
                            break;
                        }
                    }
                    inputParts.Add(inputPart);
                }
            }
            this.CurrentResults.Clear();
            // Parallel runs are used only for more than one part with no shared tooth, so no two
            // threads work on the same tooth. For example, two separate single crowns run in
            // parallel, but a bridge waxup and a crown on one of its teeth run in sequence.
            if (Config.ApplicationSettings.WaxupProcessorUseMultithreading && ((inputParts.Count > 1) && !partsShareTooth))
            {
                IProcessor.RunOnObjects<ToothPart>(inputParts, new ParameterizedThreadStart(this.LaunchCalculateWaxup));
            }
            else
            {
                foreach (ToothPart part in inputParts)
                {
                    List<ToothPart> results = this.CalculateWaxup(part);
                    // Cancellation is checked after each part, so a part finished during
                    // cancellation has its results dropped, and later parts are not started.
                    if ((this.WatchDog != null) && this.WatchDog.CancellationPending)
                    {
                        break;
                    }
                    if (results == null)
                    {
                        continue;
                    }
                    if (results.Count > 0)
                    {
                        Monitor.Enter(this.CurrentResults);
                        try
                        {
                            this.CurrentResults.AddRange(results);
                        }
                        finally
                        {
                            Monitor.Exit(this.CurrentResults);
                        }
                    }
                }
            }
            if ((this.WatchDog != null) && this.WatchDog.CancellationPending)
            {
                return;
            }
            // The no-results error is added only if a ProcessorException exists and does not
            // already hold an error, so an earlier, more specific error is kept.
            if ((this.CurrentResults.Count == 0) && ((this.ProcessorException != null) && !this.ProcessorException.Error))
            {
                this.ProcessorException.AddError("CalculatedWaxupNoResults");
            }
        }

        /// <summary>
        /// Calls the four-argument overload with null as the last argument.
        /// </summary>
        public static List<Tooth> ResnapWaxup(ToothPart waxup, List<Tooth> restrictSnapToThisTeeth, AsyncOperationWatchDog watchDog) {
            return ResnapWaxup(waxup, restrictSnapToThisTeeth, watchDog, null);
        }

        /// <summary>
        /// Wraps a single tooth into a one-element list, or passes null when no tooth is given, and
        /// then uses the list overload.
        /// </summary>
        public static List<Tooth> ResnapWaxup(ToothPart waxup, Tooth restrictSnapToThisTooth, AsyncOperationWatchDog watchDog) {
            List<Tooth> restrictSnapToThisTeeth;
            if (restrictSnapToThisTooth != null) {
                List<Tooth> list = new List<Tooth>();

                list.Add(restrictSnapToThisTooth);
                restrictSnapToThisTeeth = list;
            }
            
            else {
                restrictSnapToThisTeeth = null;
            }
            return ResnapWaxup(waxup, restrictSnapToThisTeeth, watchDog);
        }

        /// <summary>
        /// The jaw matrix is applied to the mesh first, so the mesh and the bridge insertion axis
        /// are in the same space. The raw mesh pointer is then passed on together with the waxup's
        /// teeth and the WaxupBottom label, and the count from that overload is returned.
        /// </summary>
        public static unsafe int MarkVerticesInWaxupThatAreEstimatedAsBottomVertices(ToothPart waxup, AsyncOperationWatchDog wd) {
            waxup.ApplyTransformationToMeshUsingJawMatrix();
            Vec3 v = Tooth.AxisInsertionForBridge(waxup);
            IMesh* bMesh = waxup.GetMesh();
            return MarkVerticesInWaxupThatAreEstimatedAsBottomVertices(waxup.Teeth, bMesh, v, FeatureLabel.WaxupBottom, wd);
        }

        // Properties
        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            {
                return this._watchDog;
            }
            set
            {
                this._watchDog = value;
            }
        }

        // Methods
        public void LaunchCalculateWaxup(object o)
        {
            if ((this.WatchDog != null) && this.WatchDog.CancellationPending)
            {
                return;
            }
            try
            {
                List<ToothPart> results = this.CalculateWaxup(o as ToothPart);
                if ((this.WatchDog == null) || !this.WatchDog.CancellationPending)
                {
                    if ((results != null) && (results.Count > 0))
                    {
                        Monitor.Enter(this.CurrentResults);
                        try
                        {
                            this.CurrentResults.AddRange(results);
                        }
                        finally
                        {
                            Monitor.Exit(this.CurrentResults);
                        }
                    }
                }
            }
            catch (UserBreakException)
            {
            }
            catch (ToothProcessorException exception)
            {
                if (this.ProcessorException != null)
                {
                    this.ProcessorException.AddErrorException(exception);
                }
            }
            catch (Exception exc)
            {
                if (this.WatchDog != null)
                {
                    this.WatchDog.CancelAsync();
                }
                ErrorReporting.HandleException(new Exception("CalculateWaxup crash", exc));
                if (this.ProcessorException != null)
                {
                    this.ProcessorException.AddErrorException(exc);
                }
            }
        }

        /// <summary>
        /// Runs the interactive steps in their required order without a user: prepare, then update,
        /// then finalize.
        /// </summary>
        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            this.PrepareAction();
            this.UpdateAction();
            this.FinalizeAction();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool PrepareBeforeAsync()
        {
            // A setting of 1 or below skips the preparation consistency check and always allows
            // the asynchronous step to start.
            if (Config.ApplicationSettings.PreparationMarginHeuristicToothNumberCheck <= 1)
            {
                return true;
            }
            return PreparationMarginProcessor.CheckPreparationsAreConsistentWithOtherTeethAndShowMessage(base.ApplicableTeeth, false);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool FinalizeAfterAsync()
        {
            return true;
        }

        /// <summary>
        /// Mirrors the disposal pattern of the screw hole interface: results are cleared first, and
        /// the base class always runs afterward through finally.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeResults();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.ReleaseResults();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
