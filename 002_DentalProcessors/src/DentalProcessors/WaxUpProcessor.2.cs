/*
 * Non-interactive processor that computes waxups for teeth from their preparation margin part.
 * IsApplicableTooth and GetApplicableTeeth filter teeth by reconstruction type, implant type,
 * existing parts and processor history, and adjust the priority passed by reference.
 * FinalizeAction groups the applicable teeth by distinct preparation margin part and runs
 * CalculateWaxup once per part, either on worker threads through LaunchCalculateWaxup or
 * sequentially. Each run appends its parts to the shared CurrentResults list under a Monitor lock,
 * checks the WatchDog for cancellation and reports failures to ProcessorException.
 * DoNonInteractivePrepareAndFinalizeAction drives the prepare, update and finalize order without a
 * UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using DentalServices;
using Config = DentalData.Config;

namespace DentalProcessors
{
    public partial class WaxUpProcessor : IProcessor, IProcessorNonInteractiveWithNonAsyncCode
    {
        /// <summary>
        /// The control is shown only when the application setting asks for it; a null name leaves
        /// the processor without one.
        /// </summary>
        public WaxUpProcessor()
        {

            if (Config.ApplicationSettings.WaxupProcessorShowControl)
            {
                ControlTypeName = "DentalProcessorControls.NonInteractiveProcessorControl";
            }
            else
            {
                ControlTypeName = null;
            }

            ModifiesOnlyOnePart = false;
            MultithreadAction = false;
            JawMovementAllowed = Config.ApplicationSettings.WaxupProcessorJawMovementAllowed;
            m_DongleModuleID = 10;
            // Created here because FinalizeAction clears this list and both run paths lock on it.
            CurrentResults = new List<ToothPart>();
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(ToothPartType.PreparationMargin);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.AnatomicToothModel, ToothPartType.ReducedToothModel, ToothPartType.Waxup);
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(ToothPartType.ReducedToothModel, ToothPartType.Waxup);
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ScanObjectPart4OffsetGingiva, ToothPartType.ScrewChannel, ToothPartType.GlueHole);
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // When the dongle check fails, every reconstruction type is forbidden; otherwise null
            // is returned.
            if (!Module1.DongleActivatorCheckSyncT(10, 0))
            {
                return ReconstructionTypeCollection.All;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false to reject the tooth and null when no rule rejects it; true is never
        /// returned. A tooth that already has an anatomic or reduced tooth model gets priority 0.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t[ToothPartType.AnatomicToothModel] != null || t[ToothPartType.ReducedToothModel] != null)
            {
                toothPriority = 0;
            }

            bool isPreparationMarginWizard = false;
            // The preparation margin checks are skipped for the two BruxZircon waxup types and for
            // teeth that are not calculated yet.
            if (!(t.ReconstructionType == ReconstructionType.AnatomicWaxupPonticAndOrAbutmentForBruxZirconCrowns || t.ReconstructionType == ReconstructionType.ReducedWaxupPonticAndOrAbutmentForBruxZirconCrowns
                || t.ReconstructionType == ReconstructionType.NotCalculatedYet))
            {

                ToothPart prepMarg = t[ToothPartType.PreparationMargin];
                // A missing or empty preparation margin rejects the tooth, and a bite splint
                // without a collision part is rejected as well.
                if (prepMarg != null && prepMarg.TriangleCount != 0)
                {
                    if (ReconstructionTypeCollection.BiteSplints.Contains(t.ReconstructionType) && t[ToothPartType.BiteSplintCollision] == null)
                    {
                        return false;
                    }

                    // A margin that was not produced by merging or by add/remove mesh, on a tooth
                    // without any tooth model part, is rejected unless the separate-waxup-scan
                    // setting covers all reconstruction types. In every other case the margin is
                    // flagged as coming from the wizard.
                    if (!prepMarg.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) && !prepMarg.GetProcessorsUsed(typeof(AddRemoveMeshProcessor))
                        && t.GetPartByType(ToothPartTypeCollection.ToothModelToothPartTypes) == null)
                    {
                        if (!Config.ApplicationSettings.DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        isPreparationMarginWizard = true;
                    }
                }
                else
                {
                    return false;
                }
            }
            if (t.ImplantType != ImplantType.BridgeRestorationOnIndividualImplants)
            {
                // A wizard margin on a standardized Ti abutment passes at once, skipping the inlay
                // and bite checks below.
                if (isPreparationMarginWizard && t.ImplantType == ImplantType.AbutmentThatIsIdenticalToStandardizedTiAbutment)
                {
                    return null;
                }

                if (ReconstructionTypeCollection.Inlays.Contains(t.ReconstructionType))
                {
                    if (t[ToothPartType.MasterImplantAbutmentMeshModel] == null)
                    {
                        return false;
                    }
                }
                else
                {
                    // Other types pass with a surveying abutment mesh or a bite splint collision
                    // part. Without either, only pontics (when the setting is on) or uncalculated
                    // teeth can pass, and only on a standardized Ti abutment.
                    if (t[ToothPartType.SurveyingImplantAbutmentMeshModel] != null || t[ToothPartType.BiteSplintCollision] != null)
                    {
                        // ok, at least either a register cusp or a virtual working bite for the waxup
                    }
                    else
                    {
                        if ((Config.ApplicationSettings.DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes && ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType))
                            || t.ReconstructionType == ReconstructionType.NotCalculatedYet)
                        {
                            if (t.ImplantType != ImplantType.AbutmentThatIsIdenticalToStandardizedTiAbutment)
                            {
                                return false;
                            }
                            if (t.ReconstructionType == ReconstructionType.BiteSplintMaxilla && t[ToothPartType.BiteSplintCollision] == null)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                // Bridges on individual implants need only an implant bridge framework part.
                if (t[ToothPartType.ImplantBridgeFramework] == null)
                {
                    return false;
                }
            }

            return null;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Teeth are filtered in units of preparation margin parts, because one part can be
            // shared by several teeth through pm.Teeth.
            var allTeethInDentalProject = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (allTeethInDentalProject.Count == 0)
            {
                return allTeethInDentalProject;
            }

            //Check if all applicable teeth are followed by their waxup so that we can merge parts
            List<ToothPart> prepMargs = new List<ToothPart>();
            // Distinct input parts are gathered from all tried teeth, not only from those the base
            // accepted. If no such part exists at all, an empty list is returned.
            foreach (Tooth t in tryTeeth)
            {
                foreach (ToothPart tp in t.GetPartsOfTypes(GetInputParts()))
                {
                    if (!prepMargs.Contains(tp))
                    {
                        prepMargs.Add(tp);
                    }
                }
            }

            if (prepMargs.Count == 0)
            {
                return new List<Tooth>();
            }

            ToothPartTypeCollection annoteringDirectiveParts = new ToothPartTypeCollection(ToothPartType.AnatomicToothModel, ToothPartType.ReducedToothModel);
            bool containsSubStructure = false;
            foreach (ToothPart pm in prepMargs)
            {
                bool foundWithoutCalculatedWaxup = false;
                foreach (Tooth t in pm.Teeth)
                {
                    // A substructure scan tooth qualifies when it has a bite splint collision
                    // part, no generating direction and no implant axis part, the wizard setting
                    // is on and the virtual scan method is non-negative. Such a tooth forces
                    // priority 0 after the loop.
                    if (t[ToothPartType.BiteSplintCollision] != null
                        && t[ToothPartType.GeneratingDirection] == null
                        && t[ToothPartType.ImplantAbutmentAxisForWaxupGeneration] == null
                        && t.ImplantType == ImplantType.SubstructureScan
                        && Config.ApplicationSettings.ImplantTypeSubstructureScanVirtualGingivaBottomInWizard && t.GetConstructionParam(ConstructionParam.ABUTMENT_TAKE_VIRTUAL_SCAN_METHOD, false) >= 0)
                    {
                        containsSubStructure = true;
                    }

                    // Uncalculated teeth do not need to be in the base list.
                    if (t.ReconstructionType == ReconstructionType.NotCalculatedYet)
                    {
                        continue;
                    }

                    // Pontics on standardized Ti abutments are not required either when their
                    // margin came from merging or add/remove mesh.
                    if (pm.GetProcessorsUsed(typeof(MergePartsToWaxupProcessor)) ||
                        pm.GetProcessorsUsed(typeof(AddRemoveMeshProcessor)))
                    {
                        if (ReconstructionTypeCollection.Pontics.Contains(t.ReconstructionType) && t.ImplantType == ImplantType.AbutmentThatIsIdenticalToStandardizedTiAbutment)
                        {
                            continue;
                        }
                    }
                    // The rule is all or nothing per margin part: if the base rejected any
                    // required tooth of the part, every tooth of that part is removed. For
                    // example, a part shared by teeth A and B where only A passed removes A as
                    // well.
                    if (!allTeethInDentalProject.Contains(t))
                    {
                        foundWithoutCalculatedWaxup = true;
                        break;
                    }
                }
                if (foundWithoutCalculatedWaxup)
                {
                    foreach (Tooth t in pm.Teeth)
                    {
                        allTeethInDentalProject.Remove(t);
                    }
                    continue;
                }

                // While priority is still 0, a part raises it to HighPriority if none of its teeth
                // has an anatomic or reduced tooth model and, waxup-type teeth aside, none has a
                // pontic or anatomic part. Once priority has been raised, later parts skip this
                // check.
                if (priority == 0)
                {
                    //We don't want to merge parts in this processor, so check here if there is at least one other part that has to be merged in one of the teeth. For parts that must not be merged (implants!)
                    //look for possible input or output parts and if no one of these exists, take the processor with a lower priority
                    bool restrictionFound = false;
                    foreach (Tooth t in pm.Teeth)
                    {
                        if (t.GetPartByType(annoteringDirectiveParts) != null)
                        {
                            restrictionFound = true;
                            continue;
                        }
                        if (ReconstructionTypeCollection.Waxups.Contains(t.ReconstructionType))
                        {
                            continue;
                        }
                        restrictionFound |= (t.GetPartByType(ToothPartTypeCollection.Pontics.Join(ToothPartTypeCollection.AnatomicParts)) != null);
                    }
                    if (!restrictionFound)
                    {
                        if (priority == 0) priority = HighPriority;
                        continue;
                    }
                }

            }
            // The substructure case overrides any HighPriority set above.
            if (containsSubStructure)
            {
                priority = 0;
            }

            // With both merge-substructure settings on, the exact AllowSuprastructureProcessor
            // type in wizard mode drops to priority 0. This happens while abutment merges are
            // still pending among the jaw teeth of the first applicable tooth.
            if (Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged
                && Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst
                && allTeethInDentalProject != null && allTeethInDentalProject.Count > 0 && priority > 0)
            {
                Type atype = typeof(AllowSuprastructureProcessor);
                if (this.GetType() == atype)
                {

                    //Decision if there are further parts like connectors in the project that have to wait until the abutments are ready to avoid wrong tombstones or connectors in the neighbourhood of abutments.
                    if (CalculateApplicableTeethForWizard == true)
                    {
                        if (AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(allTeethInDentalProject[0].Jaw.Teeth))
                        {
                            priority = 0;
                        };
                    }
                }
            }


            return allTeethInDentalProject;
        }

        public override void FinalizeAction()
        {
            // When this call reports true, the finalize work is treated as done and nothing below
            // runs.
            if (TryRunFinalizeActionAvoidWindowsHangDetection())
            {
                return;
            }

            // An undo backup is stored before any waxup is computed.
            base.UndoActionStoreBackup(false);

            List<ToothPart> abutments = new List<ToothPart>();
            bool containsOneTeethPartsThatDependOnAnImplantTypeGenerateAbutment = false;
            // Builds one CalculateWaxup run per distinct preparation margin part. The overlap flag
            // is set when a tooth of a newly seen part is also among the teeth of a part already
            // collected, and the flag keeps the runs sequential.
            foreach (Tooth t in this.ApplicableTeeth)
            {
                ToothPart abutment = t[ToothPartType.PreparationMargin];
                if (abutment != null && !abutments.Contains(abutment))
                {
                    foreach (ToothPart tp in abutments)
                    {
                        if (tp.Teeth.Contains(t))
                        {
                            containsOneTeethPartsThatDependOnAnImplantTypeGenerateAbutment = true;
                            break;
                        }
                    }
                    abutments.Add(abutment);
                }

            }

            CurrentResults.Clear();
            // Threads are used only when the setting is on, there are at least two parts and no
            // tooth is shared between parts; a single shared bridge margin part therefore always
            // runs on this thread.
            if (Config.ApplicationSettings.WaxupProcessorUseMultithreading && abutments.Count > 1 && !containsOneTeethPartsThatDependOnAnImplantTypeGenerateAbutment)
            {
                IProcessor.RunOnObjects(abutments, new ParameterizedThreadStart(LaunchCalculateWaxup));
            }
            else
            {
                foreach (var activeAbutments in abutments)
                {
                    List<ToothPart> cw = CalculateWaxup(activeAbutments);
                    // Cancellation is checked after each run: the result of the finished run is
                    // discarded and the remaining parts are skipped.
                    if (WatchDog is { CancellationPending: true })
                    {
                        break;
                    }
                    if (cw != null)
                    {
                        if (cw.Count > 0)
                        {
                            // The lock matches LaunchCalculateWaxup, which appends to the same
                            // list from worker threads.
                            Monitor.Enter(CurrentResults);
                            try
                            {
                                CurrentResults.AddRange(cw);
                            }
                            finally
                            {
                                Monitor.Exit(CurrentResults);
                            }
                        }
                    }
                }
            }
            // A cancelled run ends without the no-results error.
            if (WatchDog is { CancellationPending: true })
            {
                return;
            }
            // The generic no-results error is added only if ProcessorException exists and holds no
            // error yet, so it never joins a more specific error from a run.
            if (CurrentResults.Count == 0 && ProcessorException != null && !ProcessorException.Error)
            {
                ProcessorException.AddError("CalculatedWaxupNoResults");
            }
        }

        /// <summary>
        /// Backing field of WatchDog. While it is null, no cancellation is seen, because every
        /// check uses a pattern that is false for null.
        /// </summary>
        public AsyncOperationWatchDog _watchDog = null;
        public virtual AsyncOperationWatchDog WatchDog
        {
            get
            { return _watchDog; }
            set
            {
                _watchDog = value;
            }
        }

        // called by threads to calculate a waxup and add the result to the shared results under a lock
        public List<ToothPart> CurrentResults = null;
        /// <summary>
        /// Worker-thread entry for FinalizeAction; the argument is a preparation margin part, cast
        /// with as.
        /// </summary>
        public void LaunchCalculateWaxup(object o)
        {
            // Returns before any work when cancellation is already pending, and drops results that
            // finish after cancellation.
            if (WatchDog is { CancellationPending: true })
            {
                return;
            }

            try
            {
                List<ToothPart> cw = CalculateWaxup(o as ToothPart);
                if (WatchDog is { CancellationPending: true })
                {
                    return;
                }
                if (cw != null)
                {
                    if (cw.Count > 0)
                    {
                        Monitor.Enter(CurrentResults);
                        try
                        {
                            CurrentResults.AddRange(cw);
                        }
                        finally
                        {
                            Monitor.Exit(CurrentResults);
                        }
                    }
                }
            }
            catch (UserBreakException)
            {
            }
            catch (ToothProcessorException e)
            {
                // A user break ends this run silently. A processor error is collected into
                // ProcessorException, which is read once into a local.
                ToothProcessorException processorException = ProcessorException;
                if (processorException != null)
                {
                    processorException.AddErrorException(e);
                }
            }
            catch (Exception ex)
            {
                // Any other failure cancels the watchdog so the other runs stop at their next
                // check, reports the crash wrapped with context, and records it as a processor
                // error.
                if (WatchDog != null)
                {
                    WatchDog.CancelAsync();
                }
                ErrorReporting.HandleException(new Exception("CalculateWaxup crash", ex));
                if (ProcessorException != null)
                {
                    ProcessorException.AddErrorException(ex);
                }
            }
        }

        public virtual void DoNonInteractivePrepareAndFinalizeAction()
        {
            // The order matters: prepare, then update, then finalize, which reads ApplicableTeeth
            // and runs the calculation.
            PrepareAction();
            UpdateAction();
            FinalizeAction();
        }

        public virtual bool PrepareBeforeAsync()
        {
            // The cross-tooth preparation consistency check runs only when the heuristic setting
            // exceeds 1, and its result decides whether processing continues; otherwise it always
            // continues.
            if (Config.ApplicationSettings.PreparationMarginHeuristicToothNumberCheck > 1)
            {
                return PreparationMarginProcessor.CheckPreparationsAreConsistentWithOtherTeethAndShowMessage(this.ApplicableTeeth, false);
            }
            else
            {
                return true;
            }
        }

        public virtual bool FinalizeAfterAsync()
        {
            // No post-processing is needed, so this always succeeds.
            return true;
        }

        /// <summary>
        /// same as <see cref="ResnapWaxup(ToothPart, List{Tooth}, AsyncOperationWatchDog)"/>, but using a single tooth instead of a list of teeth.
        /// </summary>
        /// <param name="waxup">waxup to perform re-snap operation on</param>
        /// <param name="restrictSnapToThisTooth">limits operation only to this tooth</param>
        /// <param name="watchDog">calculation thread monitoring watchdog</param>
        /// <returns>a list of teeth that are affected</returns>
        public static List<Tooth> ResnapWaxup(ToothPart waxup, Tooth restrictSnapToThisTooth, AsyncOperationWatchDog watchDog)
        {
            // A null tooth becomes a null list rather than an empty one, leaving the scope to the
            // list overload.
            List<Tooth> teethToReevaluate = new List<Tooth>();
            if (restrictSnapToThisTooth != null)
            {
                teethToReevaluate.Add(restrictSnapToThisTooth);
            }
            else
            {
                teethToReevaluate = null;
            }
            return ResnapWaxup(waxup, teethToReevaluate, watchDog);
        }

        /// <summary>
        /// finds vertices in a mesh that are estimated as bottom vertices based on the occlusal plane, then marks them with a label.
        /// </summary>
        public static unsafe int MarkVerticesInWaxupThatAreEstimatedAsBottomVertices(ToothPart waxup, AsyncOperationWatchDog wd)
        {
            // The jaw transformation is applied to the mesh before the insertion axis and the raw
            // mesh pointer are taken, so marking runs on the transformed mesh and writes the
            // TempFeature5 label.
            waxup.ApplyTransformationToMeshUsingJawMatrix();
            Vec3 axisInsertion = Tooth.AxisInsertionForBridge(waxup);
            IMesh* mesh = (IMesh*)waxup.GetMesh();
            return MarkVerticesInWaxupThatAreEstimatedAsBottomVertices(waxup.Teeth, mesh, axisInsertion, FeatureLabel.TempFeature5, wd);
        }

        protected override void Dispose(bool disposing)
        {
            // Results are cleared inside try so that the base Dispose in finally still runs if
            // clearing throws.
            try
            {
                if (CurrentResults != null)
                {
                    CurrentResults.Clear();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
