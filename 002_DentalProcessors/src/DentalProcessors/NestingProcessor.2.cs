/*
 * Collects the tooth parts that can be nested from the applicable teeth and asks the user about
 * conflicting or unsaved parts. It then hands each part, or each set of prosthetic teeth, to the
 * reconstruction methods. While doing so it can free memory by moving large scan meshes of other
 * parts into an undo/redo control, and it restores them during disposal. The static members load
 * the material block library on a background thread. InitMaterialBlockLibraryInBackground starts
 * the preamble thread, which runs one step on the WPF dispatcher, creates prototypes and then
 * queues the final step there. WaitForMaterialBlockLibraryInBackground blocks until all of this
 * has happened, running any step still pending itself, then publishes g_MaterialBlockLibrary and
 * runs the stored callback; static nullable flags coordinate the thread, the dispatcher and the
 * waiter.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace DentalProcessors
{
    public partial class NestingProcessor
        : IProcessor
    {
        /// <summary>
        /// Set to true by AddReconstructions; DentalDisposeNested_gcallowed reports cleanup
        /// exceptions only once this is true.
        /// </summary>
        [System.NonSerialized]
        public static bool NestingProcessorWasReallyUsed = false;

        /// <summary>
        /// DentalDisposeNested_gcallowed only clears this reference; it does not dispose it.
        /// </summary>
        [field: NonSerialized]
        public IDisposable m_NestingGUI = null;

        /// <summary>
        /// Disposed and cleared by DentalDisposeNested_gcallowed. When the nesting queue is not in
        /// use and this is null, AddReconstructions cannot run in mode true.
        /// </summary>
        [field: NonSerialized]
        public IDisposable m_NestingObject = null;

        /// <summary>
        /// Disposed and cleared during cleanup. When the nesting queue is not in use, the
        /// reconstruction methods need this or m_NestingQueue to be non-null.
        /// </summary>
        [field: NonSerialized]
        public IDisposable m_TemporaryNestingQueue = null;

        /// <summary>
        /// Only cleared, not disposed, by DentalDisposeNested_gcallowed.
        /// </summary>
        [field: NonSerialized]
        public IDisposable m_NestingQueue = null;

        /// <summary>
        /// Only cleared, not disposed, by DentalDisposeNested_gcallowed.
        /// </summary>
        [field: NonSerialized]
        public IDisposable m_MaterialBlockLibrary = null;

        /// <summary>
        /// When true, AddReconstructions skips the dialogs of
        /// CheckMergedPartsProcessorUsedForAllIfNotAskUser and nests every part found.
        /// </summary>
        public bool m_CheckMergedPartsProcessorUsedForAllIfNotAskUserDisabled = false;
        public bool m_NestingTemp = false;
        public bool? ForNestingQueueProcessorOnly = null;

        /// <summary>
        /// When non-null, large scan meshes of parts are stored in this control and cleared to save
        /// RAM. UndoNestingPageCADMeshesToIncreaseRAM undoes every stored action, disposes the
        /// control and sets it back to null.
        /// </summary>
        public UndoRedoControlInformation NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation = null;

        /// <summary>
        /// Library used for queue status queries. WaitForMaterialBlockLibraryInBackground assigns
        /// it from the loading instance, and a non-null value stops
        /// InitMaterialBlockLibraryInBackground from starting a second load.
        /// </summary>
        public static MaterialBlockLibrary g_MaterialBlockLibrary;

        /// <summary>
        /// If set, WaitForMaterialBlockLibraryInBackground also waits for this queue's asynchronous
        /// loading to finish.
        /// </summary>
        public static NestingQueue g_NestingQueue;

        /// <summary>
        /// Callback stored by InitMaterialBlockLibraryInBackground.
        /// WaitForMaterialBlockLibraryInBackground takes it, clears it and invokes it, so each
        /// stored callback runs at most once.
        /// </summary>
        protected static Action g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
        /// <summary>
        /// Library instance being loaded. WaitForMaterialBlockLibraryInBackground waits for its
        /// asynchronous loading and then copies it into g_MaterialBlockLibrary; a non-null value
        /// also blocks a new start.
        /// </summary>
        protected static MaterialBlockLibrary g_MaterialBlockLibraryLoadingInBackground;
        /// <summary>
        /// A non-null thread blocks a second start, and the waiter uses its IsAlive state.
        /// </summary>
        protected static Thread g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = null;
        /// <summary>
        /// Any value, true or false, makes InitMaterialBlockLibraryInBackground return without
        /// starting a thread.
        /// </summary>
        protected static bool? g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted = null;
        /// <summary>
        /// Set to false when the preamble starts and to true just before the final step is queued
        /// on the dispatcher. The waiter uses it to decide whether to run that step itself.
        /// </summary>
        protected static bool? g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = null;
        /// <summary>
        /// Pending dispatcher call of the final step. The waiter aborts it before running the step
        /// directly, so a still-queued call does not run as well.
        /// </summary>
        protected static System.Windows.Threading.DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = null;
        /// <summary>
        /// Pending dispatcher call of the main-thread step. The preamble thread blocks on it, and
        /// the waiter runs the step itself and aborts this call when it is not yet completed.
        /// </summary>
        protected static System.Windows.Threading.DispatcherOperation g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = null;
        /// <summary>
        /// Checked so that the final step is run directly only when it has not already completed.
        /// </summary>
        protected static bool? g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone = null;
        /// <summary>
        /// False from just before the thread starts until the preamble has queued the final step or
        /// has left by any path.
        /// </summary>
        protected static bool? g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = null;
        protected static NestingQueue g_NestingQueueLoadingInBackground;
        /// <summary>
        /// Set to true by the RunWorkerCompleted handler of the nesting queue background load.
        /// </summary>
        protected static bool? g_NestingQueueLoadingInBackgroundInvokeDone = null;

        /// <summary>
        /// Accepting this processor does not mark the jaw's scene as needing to be saved.
        /// </summary>
        public override bool SetJawNeedSaveSceneFlagAfterAccept => false;

        /// <summary>
        /// Nests the parts found on ApplicableTeeth and returns every reconstruction created. The
        /// parameter is passed on, except that it becomes false when it was null and there is no
        /// nesting object without a queue; an empty list comes back when the dialogs are cancelled
        /// or leave no part. When the hibernation control is set, the meshes of other jaw parts are
        /// moved out before and after reconstruction.
        /// </summary>
        public List<Reconstruction> AddReconstructions(bool? enqueue_only_or_nest_only_without_queue)
        {
            NestingProcessor.NestingProcessorWasReallyUsed = true;
            // With the queue deactivated there must be a current nesting object; without one, mode
            // true cannot work and throws, while null or false is forced to false.
            if (!NestingQueueProcessor.UseNestingQueue())
            {
                if (m_NestingObject == null)
                {
                    if (enqueue_only_or_nest_only_without_queue != true)
                    {
                        enqueue_only_or_nest_only_without_queue = false;
                    }
                    else
                    {
                        throw new Exception("Missing current nesting (queue deactivated)");
                    }
                }
            }
            List<Reconstruction> list = new List<Reconstruction>();
            // StartLocationInfo is passed so that a part the user clicked directly can still be
            // included even when its material matches the 3D-print regex.
            List<ToothPart> list2 = NestingProcessor.FindPossiblePartsForNesting(ApplicableTeeth, null, this.StartLocationInfo);
            // The dialogs return null on cancel; a null or empty result ends the call with the
            // empty list and nothing is reconstructed.
            if (!m_CheckMergedPartsProcessorUsedForAllIfNotAskUserDisabled)
            {
                List<ToothPart> list3 = CheckMergedPartsProcessorUsedForAllIfNotAskUser(list2);
                if (list3 != null && list3.Count > 0)
                {
                    list2 = list3;
                }
                else
                {
                    GC.KeepAlive(this);
                    return list;
                }
            }
            // Distinct teeth that carry the selected parts. Single-tooth parts on these teeth that
            // are not scan data are kept in memory during the first hibernation pass.
            DentalData.ToothList toothList = new DentalData.ToothList();
            foreach (ToothPart item in list2)
            {
                foreach (Tooth tooth in item.Teeth)
                {
                    if (!toothList.Contains(tooth))
                        toothList.Add(tooth);
                }
            }
            // First pass: unselected parts are handed to NestingPageCADMeshesToIncreaseRAM before
            // reconstruction. For example, a one-tooth non-scan part on a selected tooth is
            // skipped, while a scan part on that tooth or a part spanning two teeth is passed on.
            if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
            {
                Jaw jaw = GetJaw();
                if (jaw != null)
                {
                    using (HourGlassHolder hourGlassHolder = new HourGlassHolder())
                    {
                        foreach (ToothPart allPart in jaw.AllParts)
                        {
                            if (!list2.Contains(allPart))
                            {
                                if ((allPart.Teeth.Count <= 1) && (!ToothPartTypeCollection.ScanDataAll.Contains(allPart.PartType) && toothList.Contains(allPart.Tooth)))
                                {
                                    continue;
                                }
                                NestingPageCADMeshesToIncreaseRAM(allPart);
                            }
                        }
                    }
                }
            }
            list.AddRange(AddReconstructionsSeparatly(list2, enqueue_only_or_nest_only_without_queue));
            // Second pass after reconstruction: now every unselected part, including those skipped
            // before and any new ones, is passed on. Parts already stored are ignored there
            // through HasPart.
            if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
            {
                Jaw jaw2 = GetJaw();
                if (jaw2 != null)
                {
                    using (HourGlassHolder hourGlassHolder2 = new HourGlassHolder())
                    {
                        foreach (ToothPart allPart2 in jaw2.AllParts)
                        {
                            if (!list2.Contains(allPart2))
                            {
                                NestingPageCADMeshesToIncreaseRAM(allPart2);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Reconstructs each part on its own, and prosthetic teeth that lack merged parts as sets;
        /// a null list gives an empty result. Duplicate entries in parts are reconstructed once,
        /// because list2 records the parts already handled. Prosthetic teeth are never passed to
        /// AddReconstruction here; they are nested only as sets, and only when
        /// TotalProsthesisNestingLoadProstheticTeeth is on.
        /// </summary>
        public List<Reconstruction> AddReconstructionsSeparatly(
            List<ToothPart> parts,
            bool? enqueue_only_or_nest_only_without_queue)
        {
            List<Reconstruction> list = new List<Reconstruction>();
            if (parts == null)
            {
                return list;
            }
            if (!NestingQueueProcessor.UseNestingQueue())
            {
                // Same rule as in AddReconstructions, but it checks the queue objects instead of
                // the nesting object.
                if (m_TemporaryNestingQueue == null && m_NestingQueue == null)
                {
                    if (enqueue_only_or_nest_only_without_queue != true)
                    {
                        enqueue_only_or_nest_only_without_queue = false;
                    }
                    else
                    {
                        throw new Exception("Missing current nesting (queue deactivated)");
                    }
                }
            }
            List<ToothPart> list2 = new List<ToothPart>();
            List<ToothPart> list3 = new List<ToothPart>();
            foreach (ToothPart toothPart in parts)
            {
                // A prosthetic tooth qualifies when it has no tooth, or when its tooth has neither
                // a merged bridge or waxup part of that collection nor a MergedCrownsAndAppliances
                // part.
                if (toothPart.PartType == ToothPartType.ProstheticTooth && (toothPart.Tooth == null || toothPart.Tooth.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances) == null && toothPart.Tooth[ToothPartType.MergedCrownsAndAppliances] == null))
                {
                    if (!list3.Contains(toothPart))
                    {
                        list3.Add(toothPart);
                    }
                }
            }
            // flag is the mode for the prosthetic sets. When such teeth exist and the mode is not
            // true, every part switches to true. The sets follow only when
            // NestingTotalProsthesisToothSetMaterialBlockEnqueueOnlyFixup has no value. Example:
            // caller passes null and the setting is unset, so both become true; with the setting
            // set, the parts get true and the sets keep null.
            bool? flag = enqueue_only_or_nest_only_without_queue;
            if (list3.Count > 0)
            {
                if (enqueue_only_or_nest_only_without_queue != true)
                {
                    enqueue_only_or_nest_only_without_queue = true;
                    if (!DentalData.Config.ApplicationSettings.NestingTotalProsthesisToothSetMaterialBlockEnqueueOnlyFixup.HasValue)
                    {
                        flag = enqueue_only_or_nest_only_without_queue;
                    }
                }
            }
            using (HourGlassHolder hourGlassHolder = new HourGlassHolder())
            {
                foreach (ToothPart tp in parts)
                {
                    // Prosthetic teeth are left out here whatever their merged state; the
                    // qualifying ones are handled as sets below.
                    if (!list2.Contains(tp) && tp.PartType != ToothPartType.ProstheticTooth)
                    {
                        list.AddRange(AddReconstruction(tp, enqueue_only_or_nest_only_without_queue));
                        if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
                        {
                            NestingPageCADMeshesToIncreaseRAM(tp);
                        }
                        list2.Add(tp);
                    }
                }
                // Sets are created only when the setting allows prosthetic teeth at all, and then
                // their meshes may be paged out like the other parts.
                if (list3.Count > 0 && DentalData.Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeeth)
                {
                    list.AddRange(AddProstheticTeethReconstructionSets(list3, flag));
                    if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
                    {
                        foreach (ToothPart tp2 in list3)
                        {
                            NestingPageCADMeshesToIncreaseRAM(tp2);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Single-part overload with forceUsePart set to false.
        /// </summary>
        public List<Reconstruction> AddReconstruction(
            ToothPart part,
            bool? enqueue_only_or_nest_only_without_queue)
        {
            return AddReconstruction(part, enqueue_only_or_nest_only_without_queue, false);
        }

        public List<Reconstruction> AddReconstruction(
            ToothPart part,
            bool? enqueue_only_or_nest_only_without_queue,
            bool forceUsePart)
        {
            // Unlike the list variants, this throws whenever the queue is deactivated and neither
            // queue object exists, whatever the mode.
            if (!NestingQueueProcessor.UseNestingQueue())
            {
                if (m_TemporaryNestingQueue == null && m_NestingQueue == null)
                {
                    throw new Exception("Missing current nesting (queue deactivated)");
                }
            }
            List<ToothPart> parts = new List<ToothPart>
            {
                part
            };
            GC.KeepAlive(this);
            // Wraps the part in a one-element list, so a single part is treated as a merged group
            // of one.
            return AddReconstructionsAsOneSingleMergedPart(parts, enqueue_only_or_nest_only_without_queue, forceUsePart);
        }

        /// <summary>
        /// The flag is set only after every assignment succeeds. If one throws, the finally block
        /// releases the base object with Dispose(true) before the exception propagates.
        /// </summary>
        public NestingProcessor()
        {
            bool flag = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.NestingProcessorControl";
                ModifiesOnlyOnePart = true;
                m_DongleModuleID = 3;
                JawMovementAllowed = false;
                m_NestingTemp = false;
                AllowZeroToothNumber = true;
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Ignores activatedModules and returns the nesting support reported by DentalProcessorDLL.
        /// </summary>
        public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules)
        {
            bool? result = DentalProcessorDLL.NestingSupported;
            GC.KeepAlive(this);
            return result;
        }

        private void DentalDisposeNested_Dispose()
        {
            DentalDisposeNested_gcallowed();
        }

        /// <summary>
        /// Disposes the temporary queue and the nesting object, clears the other references and
        /// restores hibernated meshes. Exceptions in this sequence are reported only if
        /// AddReconstructions was ever called, and are otherwise swallowed.
        /// </summary>
        private void DentalDisposeNested_gcallowed()
        {
            try
            {
                if (m_TemporaryNestingQueue != null)
                {
                    m_TemporaryNestingQueue.Dispose();
                }
                m_TemporaryNestingQueue = null;
                m_NestingQueue = null;
                if (m_NestingObject != null)
                {
                    m_NestingObject.Dispose();
                }
                m_NestingObject = null;
                m_MaterialBlockLibrary = null;
                m_NestingGUI = null;
                UndoNestingPageCADMeshesToIncreaseRAM();
            }
            catch (Exception ex)
            {
                if (NestingProcessor.NestingProcessorWasReallyUsed)
                {
                    ErrorReporting.HandleException(ex, false);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Builds the set of nestable part types and then collects, tooth by tooth, the parts of
        /// those types that pass the filters. The set starts with merged bridges or waxups,
        /// framework, metacoping, scanbody, the model builder results (unless disabled), the
        /// prosthetic and model framework types, splint scan and the parts saved without merging.
        /// Types switched off in the settings are then removed. A part shared by several teeth is
        /// added once, in the order of first appearance.
        /// </summary>
        public static List<ToothPart> FindPossiblePartsForNesting(List<Tooth> ApplicableTeeth, List<ToothPartType> restrictToThesePartTypes, ObjectPartInfo startLocationInfo)
        {
            List<ToothPart> list = new List<ToothPart>();
            ToothPartTypeCollection other = ToothPartTypeCollection.MergedBridgesOrWaxups.Join(ToothPartType.Framework).Join(ToothPartType.Metacoping).Join(ToothPartType.ImplantScanbody);
            ToothPartTypeCollection c = other.Join(DentalData.Config.ApplicationSettings.NestingModelCreatorPartsDisabled ? new ToothPartTypeCollection() : ToothPartTypeCollection.ModelBuilderResults).Join(new ToothPartTypeCollection(new ToothPartType[] { ToothPartType.ProstheticBase, ToothPartType.ProstheticTooth, ToothPartType.ModelFramework, ToothPartType.ModelFrameworkMonoblock })).Join(ToothPartType.SplintScan);
            // The copy is a separate collection, so the AddRange and Remove calls below change
            // only it and not c.
            ToothPartTypeCollection toothPartTypeCollection = new ToothPartTypeCollection(c);
            toothPartTypeCollection.AddRange(ToothPartTypeCollection.PartsThatAreSavedWithoutMerging);
            toothPartTypeCollection.RemoveDuplictates();
            if (!DentalData.Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeeth)
            {
                toothPartTypeCollection.Remove(ToothPartType.ProstheticTooth);
            }
            if (!DentalData.Config.ApplicationSettings.TotalProsthesisNestingLoadBase)
            {
                toothPartTypeCollection.Remove(ToothPartType.ProstheticBaseMonoblock);
                toothPartTypeCollection.Remove(ToothPartType.ProstheticBase);
            }
            if (!DentalData.Config.ApplicationSettings.TotalProsthesisNestingLoadMonoblock)
            {
                toothPartTypeCollection.Remove(ToothPartType.ModelFramework);
                toothPartTypeCollection.Remove(ToothPartType.ModelFrameworkMonoblock);
            }
            foreach (Tooth tooth in ApplicableTeeth)
            {
                // Copied per tooth so that adding Pontic for one tooth does not carry over to the
                // next.
                ToothPartTypeCollection toothPartTypeCollection2 = new ToothPartTypeCollection();
                toothPartTypeCollection2.AddRange(toothPartTypeCollection);
                if (tooth[ToothPartType.Pontic] != null && !toothPartTypeCollection2.Contains(ToothPartType.Pontic) && (DentalData.Config.ApplicationSettings.NestingLoadMergedPontics || (DentalData.Config.ApplicationSettings.NestingLoadMergedPonticsWhenAdaptedProstheticBaseExists && tooth[ToothPartType.ProstheticBase] != null)))
                {
                    toothPartTypeCollection2.Add(ToothPartType.Pontic);
                }
                foreach (ToothPart toothPart in tooth.GetAllPartsByType(toothPartTypeCollection2))
                {
                    // Part filters: not yet listed; in restrictToThesePartTypes when given. A
                    // prosthetic base must have metadata whose first sub-object type string equals
                    // its own type, when the base production setting demands it. A prosthetic
                    // tooth is kept only when its tooth has no merged crowns part and no merged
                    // bridge or waxup part.
                    if (toothPart != null && !list.Contains(toothPart) && (restrictToThesePartTypes == null || restrictToThesePartTypes.Contains(toothPart.PartType)) && (toothPart.PartType != ToothPartType.ProstheticBase && toothPart.PartType != ToothPartType.ProstheticBaseMonoblock || !DentalData.Config.ApplicationSettings.TotalProsthesisDisableProstheticBaseProductionWhenMergedMetaDataDoesNotExist || toothPart.GetMeshData_String("SubObject_TypeString_0") == toothPart.PartType.ToString()) && (toothPart.PartType != ToothPartType.ProstheticTooth || tooth[ToothPartType.MergedCrownsAndAppliances] == null && tooth.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxupsExcludingSubstructuresAndOtherAppliances) == null))
                    {
                        string material = toothPart.Material;
                        // The material check runs only for a non-blank material, with the
                        // never-enqueue setting on and a non-blank regex.
                        if (!string.IsNullOrWhiteSpace(material) && DentalData.Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex && !string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.Material3DPrintRegex))
                        {
                            bool? flag = DentalData.Config.ApplicationSettings.IsMaterial3DPrintRegexMatch(material);
                            // A null regex result counts as no match and keeps the part. A match
                            // drops it unless the exception setting is on and the click location's
                            // viewer object is this very part.
                            if (flag.GetValueOrDefault() && (!DentalData.Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegexUnlessClickedDirectly || startLocationInfo == null || !object.ReferenceEquals(startLocationInfo.ViewerObject, toothPart)))
                            {
                                continue;
                            }
                        }
                        list.Add(toothPart);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// With no click location, parts matching the 3D-print regex are always dropped when the
        /// never-enqueue setting is on.
        /// </summary>
        public static List<ToothPart> FindPossiblePartsForNesting(List<Tooth> ApplicableTeeth, List<ToothPartType> restrictToThesePartTypes)
        {
            return NestingProcessor.FindPossiblePartsForNesting(ApplicableTeeth, restrictToThesePartTypes, null);
        }

        public static List<ToothPart> FindPossiblePartsForNesting(List<Tooth> ApplicableTeeth)
        {
            return NestingProcessor.FindPossiblePartsForNesting(ApplicableTeeth, null);
        }

        public static bool ForceNesting => DentalData.Config.ApplicationSettings.ForceNesting;

        /// <summary>
        /// Accepts every part type as input but reports no modified parts, since nesting does not
        /// change the parts.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection all = ToothPartTypeCollection.All;
            GC.KeepAlive(this);
            return all;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            ToothPartTypeCollection none = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return none;
        }

        public override void FinalizeActionForTooth(Tooth t)
        {
        }

        /// <summary>
        /// Returns the parts to nest, or null when the user cancels a dialog; a null input is
        /// returned as it is. One pass sets flags and builds the name lists of unsaved parts. Then
        /// up to three dialogs follow: model framework versus prosthetic base, thimble substructure
        /// versus thimble crowns, and a warning about unsaved parts. Unsaved parts stay in the
        /// returned list when the user confirms the warning.
        /// </summary>
        public static List<ToothPart> CheckMergedPartsProcessorUsedForAllIfNotAskUser(List<ToothPart> parts)
        {
            if (parts == null)
            {
                return parts;
            }
            List<ToothPart> list = new List<ToothPart>(parts);
            string text = null;
            string text2 = null;
            string text3 = null;
            bool flag = false;
            bool flag2 = false;
            bool flag3 = false;
            bool flag4 = false;
            bool flag5 = false;
            foreach (ToothPart toothPart in parts)
            {
                if (toothPart.PartType == ToothPartType.SplintScan)
                {
                    // A splint scan counts as unsaved when it has at most one sub-object (a
                    // missing count reads as 0) or was never merged. It is named in the warning
                    // and gets no further checks.
                    if (toothPart.GetMeshData_Int("SubObject_Count").GetValueOrDefault() <= 1 || toothPart.GetProcessorsUsedCount(typeof(MergePartsProcessor)) == 0)
                    {
                        if (text == null)
                        {
                            text = "";
                        }
                        text = text + toothPart.Name + Environment.NewLine;
                        continue;
                    }
                }
                // Model frameworks only collect their names for the monoblock note; they skip the
                // saved-file check.
                if (toothPart.PartType == ToothPartType.ModelFramework || toothPart.PartType == ToothPartType.ModelFrameworkMonoblock)
                {
                    flag3 = true;
                    text3 = text3 + toothPart.Name + Environment.NewLine;
                }
                else
                {
                    if (toothPart.PartType == ToothPartType.ThimbleCrown)
                    {
                        flag2 = true;
                    }
                    else if ((toothPart.PartType == ToothPartType.Framework || ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(toothPart.PartType)) && toothPart.Tooth != null)
                    {
                        // flag becomes true once any framework or merged bridge or waxup sits on a
                        // tooth that has a retention element, and it stays true.
                        flag = (toothPart.Tooth[ToothPartType.RetentionElement] != null || flag);
                    }
                    if (toothPart.PartType == ToothPartType.ProstheticBase || toothPart.PartType == ToothPartType.ProstheticBaseMonoblock)
                    {
                        flag4 = true;
                    }
                    // A part counts as saved when it has a real file name (not empty and not
                    // "uninitialized_string") and is a metacoping or model builder result, or has
                    // been through the merge or bridge split processor. flag5 records a saved
                    // prosthetic base.
                    if (!string.IsNullOrEmpty(toothPart.FileName) && string.CompareOrdinal(toothPart.FileName, "uninitialized_string") != 0 && (toothPart.PartType == ToothPartType.Metacoping || ToothPartTypeCollection.ModelBuilderResults.Contains(toothPart.PartType) || toothPart.GetProcessorsUsed(typeof(MergePartsProcessor)) || toothPart.GetProcessorsUsed(typeof(BridgeSplitProcessor))))
                    {
                        if (toothPart.PartType == ToothPartType.ProstheticBase || toothPart.PartType == ToothPartType.ProstheticBaseMonoblock)
                        {
                            flag5 = true;
                        }
                        continue;
                    }
                    // Unsaved parts whose production saving is disabled are not reported. Unsaved
                    // bases are listed separately in text2.
                    if (!toothPart.SaveFileForProductionDisabledForThisPart)
                    {
                        if (text == null)
                        {
                            text = "";
                        }
                        if (toothPart.PartType == ToothPartType.ProstheticBase || toothPart.PartType == ToothPartType.ProstheticBaseMonoblock)
                        {
                            flag4 = true;
                            text2 = text2 + toothPart.Name + Environment.NewLine;
                        }
                        else
                        {
                            text = text + toothPart.Name + Environment.NewLine;
                        }
                    }
                }
            }
            // Asked only when both a model framework and a prosthetic base are present. With a
            // saved base a fourth choice, IgnoreMonoblock at index 2, appears. Cancel is index 3
            // with the saved base and index 2 without it, and a negative or cancel result returns
            // null.
            if (flag3 && flag4)
            {
                int num;
                if (flag5)
                {
                    string[] buttons = new string[]
                    {
                        "FullDentureMonoblockNestingQuestion.Yes",
                        "FullDentureMonoblockNestingQuestion.No",
                        "FullDentureMonoblockNestingQuestion.IgnoreMonoblock",
                        "FullDentureMonoblockNestingQuestion.Cancel"
                    };
                    const string FullDentureMonoblockNestingQuestionKey = "FullDentureMonoblockNestingQuestion";
                    num = MultiMessageBox.Show(ConfigBase.Translation["FullDentureMonoblockNestingQuestion.Title"], FullDentureMonoblockNestingQuestionKey, null, buttons);
                    if (num < 0 || num > 2)
                    {
                        return null;
                    }
                }
                else
                {
                    string[] buttons2 = new string[]
                    {
                        "FullDentureMonoblockNestingQuestion.Yes",
                        "FullDentureMonoblockNestingQuestion.No",
                        "FullDentureMonoblockNestingQuestion.Cancel"
                    };
                    const string FullDentureMonoblockNestingQuestionKey = "FullDentureMonoblockNestingQuestion";
                    num = MultiMessageBox.Show(ConfigBase.Translation["FullDentureMonoblockNestingQuestion.Title"], FullDentureMonoblockNestingQuestionKey, null, buttons2);
                    if (num < 0 || num >= 2)
                    {
                        return null;
                    }
                }
                // Yes (0) returns only the model frameworks at once, skipping the thimble dialog
                // and the unsaved-parts warning.
                if (num == 0)
                {
                    list.Clear();
                    foreach (ToothPart toothPart2 in parts)
                    {
                        if (toothPart2.PartType == ToothPartType.ModelFramework || toothPart2.PartType == ToothPartType.ModelFrameworkMonoblock)
                        {
                            list.Add(toothPart2);
                        }
                    }
                    return list;
                }
                // IgnoreMonoblock (2) keeps everything except the model frameworks; No (1) keeps
                // the list unchanged.
                if (num == 2)
                {
                    list.Clear();
                    foreach (ToothPart toothPart3 in parts)
                    {
                        if (toothPart3.PartType != ToothPartType.ModelFramework && toothPart3.PartType != ToothPartType.ModelFrameworkMonoblock)
                        {
                            list.Add(toothPart3);
                        }
                    }
                }
            }
            // Asked when a thimble crown and a framework or merged bridge or waxup with a
            // retention element are both present. 0 keeps both, 1 drops thimble crowns, 2 keeps
            // only thimble crowns, and Cancel (3) or a negative result returns null.
            if (flag && flag2)
            {
                string[] buttons3 = new string[]
                {
                    "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.Both",
                    "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.OnlyThimbleSubstructure",
                    "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.OnlyThimbleCrowns",
                    "Cancel"
                };
                const string ThimbleQuestionKey = "NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion";
                int num3 = MultiMessageBox.Show(ConfigBase.Translation["NestingMergedThimbleSubstructureAndThimbleCrownsExistQuestion.Title"], ThimbleQuestionKey, null, buttons3);
                if (num3 < 0 || num3 > 2)
                {
                    return null;
                }
                if (num3 == 1 || num3 == 2)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if ((list[i].PartType == ToothPartType.ThimbleCrown && num3 == 1) || (list[i].PartType != ToothPartType.ThimbleCrown && num3 == 2))
                        {
                            // Stepping i back makes the next loop pass look at the element that
                            // moved into the removed slot.
                            list.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
            // With no unsaved part there is no warning and the list is returned directly.
            if (text == null && text2 == null)
            {
                return list;
            }
            // Unsaved bases are listed after the other unsaved parts.
            if (text == null)
            {
                text = text2;
            }
            else
            {
                text = text + text2;
            }
            const string Colon = ":";
            const string NotSavedKey = "NestingDoesNotWorkForPartsThatWereNotSaved";
            string text4 = ConfigBase.Translation[NotSavedKey]
                + Colon
                + Environment.NewLine
                + text;
            // When model frameworks are present, a note and their names are appended to the
            // warning.
            if (flag3)
            {
                const string MonoblockNotSavedNoteKey = "FullDentureMonoblockNestingDoesNotWorkForPartsThatWereNotSavedNote";
                text4 = text4 + Environment.NewLine
                    + ConfigBase.Translation[MonoblockNotSavedNoteKey]
                    + Environment.NewLine
                    + text3;
            }
            const string TitleKey = "DentalProcessors.NestingProcessor.Title";
            // Cancel returns null; OK returns the list, including the unsaved parts that were
            // named.
            if (MessageBoxResult.Cancel == SolverenMessageBox.Show(text4, ConfigBase.Translation[TitleKey], MessageBoxButton.OKCancel))
            {
                return null;
            }
            return list;
        }

        /// <summary>
        /// Keeps the base result, but drops a positive priority to 0 when the teeth exist and none
        /// of them has a nestable part. Zero or negative priorities are left as they are.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (priority > 0 && applicableTeeth != null && applicableTeeth.Count > 0 && NestingProcessor.FindPossiblePartsForNesting(applicableTeeth).Count == 0)
            {
                priority = 0;
            }
            GC.KeepAlive(this);
            return applicableTeeth;
        }

        /// <summary>
        /// Moves a part's mesh into the hibernation control and clears it from the part. This
        /// happens only for parts of exactly type ToothPart (not subclasses) with a scan-data type
        /// that are not stored yet and have more than 1000 triangles; for example, 1001 triangles
        /// are stored and 1000 are not. Without the control, or with a null part, nothing happens.
        /// </summary>
        public void NestingPageCADMeshesToIncreaseRAM(ToothPart tp)
        {
            UndoRedoControlInformation undoRedoControlInformation = NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation;
            if (undoRedoControlInformation != null && tp != null)
            {
                AdditionalVertexDataFlags? additionalVertexDataFlagsToStore = undoRedoControlInformation.AdditionalVertexDataFlagsToStore;
                // The first call sets the stored vertex data to tangents and colours when no flags
                // were chosen, so these are kept along with the mesh.
                if (!additionalVertexDataFlagsToStore.HasValue)
                {
                    NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.AdditionalVertexDataFlagsToStore = AdditionalVertexDataFlags.Tangents | AdditionalVertexDataFlags.Colors;
                }
                if (tp.TriangleCount > 1000 && tp.GetType() == typeof(ToothPart) && !NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.HasPart(tp) && ToothPartTypeCollection.ScanData.Contains(tp.PartType))
                {
                    NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.AddPart(tp, true);
                    tp.ClearMesh();
                    tp.ClearMeshData();
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Undoes stored actions until UndoAction returns false, which puts the hibernated meshes
        /// back into their parts. It then disposes the control and sets it to null, so further
        /// paging calls do nothing.
        /// </summary>
        public void UndoNestingPageCADMeshesToIncreaseRAM()
        {
            if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
            {
                using HourGlassHolder hourGlassHolder = new HourGlassHolder();
                while (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.UndoAction(false))
                {
                }
                if (NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation != null)
                {
                    NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation.Dispose();
                }
                NestingPageCADMeshesToIncreaseRAM_UndoRedoControlForHibernation = null;
            }
        }

        /// <summary>
        /// Returns true only when it has started the preamble thread. It returns false when a
        /// library exists or is loading, on hard shutdown, when nesting in CAD is unsupported, or
        /// when a completion state or a preamble thread already exists.
        /// </summary>
        public static bool InitMaterialBlockLibraryInBackground(Action doThisWhenFinished)
        {
            bool flag = false;
            if (NestingProcessor.g_MaterialBlockLibrary != null)
            {
                return flag;
            }
            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground != null)
            {
                return flag;
            }
            if (DentalConfig.ConfigBase.HasHardShutdownStarted)
            {
                return flag;
            }
            if (!DentalProcessorDLL.NestingInCADSupported)
            {
                return flag;
            }
            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_RunWorkerCompleted.HasValue)
            {
                return flag;
            }
            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null)
            {
                return flag;
            }
            if (DentalConfig.ConfigBase.HasHardShutdownStarted)
            {
                return flag;
            }
            // The callback is not run by the thread; WaitForMaterialBlockLibraryInBackground
            // invokes it.
            NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = doThisWhenFinished;
            NestingProcessor.g_MaterialBlockLibraryLoadingInBackgroundPreambleThread = new Thread(new ThreadStart(NestingProcessor.MaterialBlockLibraryLoadingInBackground_Preamble))
            {
                IsBackground = true
            };
            // Set to false before Start so that a waiter never sees a thread that has not yet run
            // as finished.
            NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = false;
            NestingProcessor.g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.Start();
            return true;
        }

        /// <summary>
        /// Blocks until the background load has finished, then publishes the library and runs the
        /// stored callback. It can be called when no load was started; then it only waits on
        /// existing objects and runs any stored callback.
        /// </summary>
        public static void WaitForMaterialBlockLibraryInBackground()
        {
            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackgroundPreambleThread != null && NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true && NestingProcessor.g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
            {
                using (HourGlassHolder hourGlassHolder = new HourGlassHolder())
                {
                    if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone != true)
                    {
                        while (true)
                        {
                            Thread.Sleep(100);
                            // The main-thread step is queued at ApplicationIdle. If this method
                            // runs on the dispatcher thread, the call could not run while this
                            // thread sleeps here, and the preamble thread would wait on it
                            // forever. So the step runs here, and the abort lets that Wait return.
                            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation != null && NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Status != DispatcherOperationStatus.Completed)
                            {
                                NestingProcessor.MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread();
                                NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Abort();
                            }
                            if (!NestingProcessor.g_MaterialBlockLibraryLoadingInBackgroundPreambleThread.IsAlive)
                            {
                                break;
                            }
                            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone == true)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // The final step was queued but has not finished; the queued call is aborted and the
            // step runs here so that the library exists before it is published.
            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvoked == true && NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
            {
                try
                {
                    NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation?.Abort();
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex, true);
                }
                if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvokedDone != true)
                {
                    NestingProcessor.MaterialBlockLibraryLoadingInBackground_Final();
                }
            }
            // The library is published only after its own asynchronous loading is over.
            if (NestingProcessor.g_MaterialBlockLibraryLoadingInBackground != null)
            {
                NestingProcessor.g_MaterialBlockLibraryLoadingInBackground.WaitLoadingAsyncToFinishIfRunning();
                NestingProcessor.g_MaterialBlockLibrary = NestingProcessor.g_MaterialBlockLibraryLoadingInBackground;
            }
            if (NestingProcessor.g_NestingQueue != null)
            {
                NestingProcessor.g_NestingQueue.WaitLoadingAsyncToFinishIfRunning();
            }
            // The callback is cleared before it is invoked, so a nested call to this method does
            // not run it again.
            Action action = NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished;
            NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_doThisWhenFinished = null;
            if (action != null)
            {
                action();
            }
        }

        public static string MaterialBlockLibraryPrototype => DentalData.Config.ApplicationSettings.MaterialBlockLibraryPrototypeDir;

        /// <summary>
        /// Null for a blank setting. Otherwise it strips trailing slashes and backslashes, writes
        /// the trimmed value back into the setting and returns it; for example "lib/" becomes
        /// "lib".
        /// </summary>
        public static string MaterialBlockLibraryPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir))
                {
                    return null;
                }
                DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir = DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir.TrimEnd(new char[]
                {
                    '\\',
                    '/'
                });
                return DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir;
            }
        }

        /// <summary>
        /// Same trimming and write-back as MaterialBlockLibraryPath, applied to the nesting queue
        /// directory.
        /// </summary>
        public static string NestingQueuePath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.NestingQueueDir))
                {
                    return null;
                }
                DentalData.Config.ApplicationSettings.NestingQueueDir = DentalData.Config.ApplicationSettings.NestingQueueDir.TrimEnd(new char[]
                {
                    '\\',
                    '/'
                });
                return DentalData.Config.ApplicationSettings.NestingQueueDir;
            }
        }

        /// <summary>
        /// Runs on the preamble thread. It works only when no hard shutdown has started, no library
        /// exists, and the application dispatcher is alive; otherwise it just marks itself done.
        /// The finally block sets PreambleThreadDone on every exit, including early returns and
        /// failures.
        /// </summary>
        protected static void MaterialBlockLibraryLoadingInBackground_Preamble()
        {
            try
            {
                NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = false;
                if (!DentalConfig.ConfigBase.HasHardShutdownStarted && !(NestingProcessor.g_MaterialBlockLibrary != null) && !(Application.Current == null) && Application.Current.Dispatcher != null && !Application.Current.Dispatcher.HasShutdownStarted)
                {
                    try
                    {
                        using (DentalGUIHelper.HourGlassHolder hourGlassHolder = new DentalGUIHelper.HourGlassHolder())
                        {
                            // A failure here ends the preamble. It is reported only when no hard
                            // shutdown has started.
                            DentalNesting.Nesting.InitStatic();
                        }
                    }
                    catch (Exception exception)
                    {
                        if (DentalConfig.ConfigBase.HasHardShutdownStarted)
                        {
                            return;
                        }
                        ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble NestingInitStatic crash", exception));
                        return;
                    }
                    try
                    {
                        RunCNCProcess.InitStatic();
                        Nesting.InitBlankLibraryAndMachineDescriptors();
                        // The main-thread step is queued at idle priority, and this thread blocks
                        // until it completes or the waiter aborts it.
                        NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation = Application.Current.Dispatcher.BeginInvoke(new Action(NestingProcessor.MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread), DispatcherPriority.ApplicationIdle);
                        NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreliminaryInvokeOperation.Wait();
                        try
                        {
                            AsyncOperationWatchDog asyncOperationWatchDog = new AsyncOperationWatchDog();
                            // A prototype failure is reported but does not stop the load; the
                            // final step is still queued.
                            MaterialBlockLibrary.CreatePrototypes(NestingProcessor.MaterialBlockLibraryPrototype, false, asyncOperationWatchDog, true);
                        }
                        catch (Exception exception2)
                        {
                            ErrorReporting.HandleException(new Exception("NestingProcessor could not CreatePrototypes", exception2));
                        }
                        // Both flags are set before BeginInvoke, so a waiter sees that the final
                        // step is pending from this point on.
                        NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvoked = true;
                        NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;
                        NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_FinalInvokeOperation = Application.Current.Dispatcher.BeginInvoke(new Action(NestingProcessor.MaterialBlockLibraryLoadingInBackground_Final), DispatcherPriority.ApplicationIdle);
                        return;
                    }
                    catch (Exception exception3)
                    {
                        if (DentalConfig.ConfigBase.HasHardShutdownStarted)
                        {
                            return;
                        }
                        DentalConfig.ErrorReporting.HandleException(new Exception("MaterialBlockLibraryLoadingInBackground_Preamble crash", exception3));
                        return;
                    }
                }
            }
            finally
            {
                NestingProcessor.g_MaterialBlockLibraryLoadingInBackground_PreambleThreadDone = true;
            }
        }

        /// <summary>
        /// Reads the static tempNesting on the dispatcher thread and discards the value, under an
        /// hourglass cursor.
        /// </summary>
        protected static void MaterialBlockLibraryLoadingInBackground_Preamble_MustRunOnMainThread()
        {
            using (HourGlassHolder hourGlassHolder = new HourGlassHolder())
            {
                _ = DentalNesting.MaterialBlockLibraryEntry.tempNesting;
            }
        }

        /// <summary>
        /// Completion handler of the background nesting queue load; it ignores the event arguments
        /// and only records completion.
        /// </summary>
        protected static void MaterialBlockLibraryLoadingInBackground_RunWorkerCompletedNestingQueue(object sender, RunWorkerCompletedEventArgs e)
        {
            NestingProcessor.g_NestingQueueLoadingInBackgroundInvokeDone = true;
        }

        /// <summary>
        /// Lets the library answer the status of a queue entry. Without an entry or a library, it
        /// reports NotQueued with a null value.
        /// </summary>
        protected static KeyValuePair<NestingQueueEntryStatus, object> _OnNestingQueueEntryStatusQueryHandler(NestingQueueEntry ne)
        {
            if (ne != null && NestingProcessor.g_MaterialBlockLibrary != null)
            {
                return NestingProcessor.g_MaterialBlockLibrary.NestingQueueEntryStatusQuery(ne);
            }
            return new KeyValuePair<NestingQueueEntryStatus, object>(NestingQueueEntryStatus.NotQueued, null);
        }

        /// <summary>
        /// With disposing true, the return inside try still runs the finally, so base.Dispose(true)
        /// runs once and the second block is skipped. With false, the same cleanup runs and
        /// base.Dispose(false) follows.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DentalDisposeNested_Dispose();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.DentalDisposeNested_gcallowed();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
