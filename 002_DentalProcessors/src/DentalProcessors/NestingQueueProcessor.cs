/*
 * Sends reconstruction parts to a nesting queue by driving a NestingProcessor in queue-only mode,
 * either through this processor's FinalizeAction or through the static Enqueue. Enqueue first
 * needs a configured queue directory and queue support from DentalProcessorDLL. Without that
 * support, GetForbiddenReconstructionType forbids every reconstruction type. After a successful
 * enqueue, each affected part is flagged with this processor type and its current change time is
 * stored as mesh data. GetApplicableTeeth reads these back and raises priority only when some
 * nestable part is new or has changed since it was queued.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DentalProcessors {
    public class NestingQueueProcessor : IProcessor {
        public override bool SetJawNeedSaveSceneFlagAfterAccept {
            get { return false; }
        }

        /// <summary>
        /// Standard-Konstruktor
        /// </summary>
        public NestingQueueProcessor() {
            ControlTypeName = null;
            ModifiesOnlyOnePart = true;
            AllowZeroToothNumber = true;
            m_DongleModuleID = 39;
            JawMovementAllowed = false;
        }

        /// <summary>
        /// Created on the first Enqueue call that gets past part filtering and reused by every
        /// later call; its nesting object is cleared after each attempt.
        /// </summary>
        private static NestingProcessor _NestingProcessorForQueue;
        /// <summary>
        /// True only when a non-blank queue directory is set and the DLL reports support; any
        /// exception counts as false.
        /// </summary>
        public static bool UseNestingQueue() {
            try {
                if (String.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.NestingQueueDir)) {
                    return false;
                }
                bool valid = DentalProcessorDLL.NestingQueueSupported;
                // Clearing the directory makes later calls stop at the blank-directory check
                // without asking the DLL again.
                if (!valid) {
                    string empty = "";
                    DentalData.Config.ApplicationSettings.NestingQueueDir = empty;
                }
                return valid;
            }
            catch (Exception) {
                return false;
            }

        }

        /// <summary>
        /// Checks if the current processor can be used in the current environment
        /// </summary> 
        public override bool? DongleModuleCheckDirect(HashSet<int> activatedModules) {
            //check if the nesting queue is supported
            bool toBeActivated = DentalProcessorDLL.NestingQueueSupported;
            // The result depends on queue support alone; GetForbiddenReconstructionType calls this
            // with null.
            return toBeActivated;
        }

        /// <summary>
        /// Returns early when the queue is off or the part list is null or empty.
        /// </summary>
        public static void Enqueue(List<ToothPart> parts, string materialRegExOrNullForAll) {
            if (!UseNestingQueue())
                return;
            if (parts == null || parts.Count == 0)
                return;
            Regex reg = null;
            if (materialRegExOrNullForAll != null && materialRegExOrNullForAll != "") {
                try {
                    // An invalid pattern is reported and leaves reg null, so every material is
                    // then accepted.
                    reg = new Regex(materialRegExOrNullForAll);
                }
                catch (Exception exp) {
                    SolverenMessageBox.Show("Invalid RegEx:" + materialRegExOrNullForAll + " (exc:" + exp + ")");
                }
            }
            List<Tooth> teeth = new List<Tooth>();
            List<Tooth> resultTeeth = new List<Tooth>();
            // The distinct teeth of all input parts are collected here only to ask which parts can
            // be nested at all.
            foreach (ToothPart part in parts) {
                foreach (Tooth tooth in part.Teeth) {
                    if (!resultTeeth.Contains(tooth))
                        resultTeeth.Add(tooth);
                }
            }
            List<ToothPart> possibleParts = NestingProcessor.FindPossiblePartsForNesting(resultTeeth, null, null);
            List<ToothPart> resultParts = new List<ToothPart>();
            foreach (ToothPart part in parts) {
                if (resultParts.Contains(part))
                    continue;
                if (!possibleParts.Contains(part))
                    continue;
                if (reg != null) {
                    try {
                        string mat = part.Material;
                        // Only a non-blank material that fails the pattern skips the part. For
                        // example, with the pattern ^Zr, Zirconia is kept, PMMA is skipped and a
                        // blank material is kept.
                        if (mat != null && mat.Trim().Length > 0 && !reg.Match(mat).Success)
                            continue;
                    }
                    catch (Exception exp) {
                        SolverenMessageBox.Show("Invalid RegEx:" + materialRegExOrNullForAll + " (exc:" + exp + ")");
                    }
                }
                // Teeth are gathered before the merged-part substitution below, so a part skipped
                // there still contributes its teeth to processor.Teeth.
                foreach (Tooth tooth in part.Teeth) {
                    if (!teeth.Contains(tooth))
                        teeth.Add(tooth);
                }
                // Merged parts and custom bridges are queued as they are. A single-tooth
                // reconstruction is replaced by its tooth's merged bridge or waxup, or else by any
                // merged part. Every other part is dropped.
                if (!ToothPartTypeCollection.MergedParts.Contains(part.PartType)
                    //hack for custom bridges
                    && part.PartType != ToothPartType.CustomBridge
                    ) {
                    if (part.Teeth.Count == 1 && ToothPartTypeCollection.Reconstructions.Contains(part.PartType)) {
                        ToothPart mergedPart = part.Tooth.GetPartByType(ToothPartTypeCollection.MergedBridgesOrWaxups);
                        if (mergedPart == null) {
                            mergedPart = part.Tooth.GetPartByType(ToothPartTypeCollection.MergedParts);
                            // A reconstruction with no merged part on its tooth is not queued.
                            if (mergedPart == null)
                                continue;
                        }
                        // Several single-tooth parts on one tooth map to the same merged part,
                        // which is added only once.
                        if (!resultParts.Contains(mergedPart))
                            resultParts.Add(mergedPart);
                    }
                }
                else {
                    resultParts.Add(part);
                }
            }

            if (resultParts.Count == 0) {
                return;
            }
            //instanciate the processor on first use
            if (_NestingProcessorForQueue == null) {
                _NestingProcessorForQueue = new NestingProcessor();
                _NestingProcessorForQueue.ForNestingQueueProcessorOnly = true;
            }
            // A null or empty result from this check ends the call without enqueuing anything.
            List<ToothPart> checkedParts = NestingProcessor.CheckMergedPartsProcessorUsedForAllIfNotAskUser(resultParts);
            if (checkedParts == null || checkedParts.Count == 0) {
                return;
            }
            try {
                var processor = _NestingProcessorForQueue;
                processor.Teeth = teeth;
                // Each checked part becomes its own reconstruction. A null or empty result is
                // reported as a failure and no part is flagged.
                var tempres = processor.AddReconstructionsSeparatly(checkedParts, true);
                if (tempres == null || tempres.Count == 0) {
                    String msg = DentalConfig.ConfigBase.Translation["Nesting.EnqueueFailed"];
                    SolverenMessageBox.Show(msg);
                    return;
                }

                //Save a flag that the processor was used here
                foreach (var part in checkedParts) {
                    // Flag and change time are written for every part once the enqueue succeeded.
                    // GetApplicableTeeth compares this time with LastChangedTimeInMs to see
                    // whether a part changed since.
                    part.SetProcessorsUsed(typeof(NestingQueueProcessor));
                    long curTime = (long)part.LastChangedTimeInMs;
                    part.SetMeshData_Int64("NestingQueueProcessorLastChangeTime", curTime);
                }
            }
            finally {
                // Runs whether enqueuing succeeded, failed or threw, so the shared processor
                // starts the next call with a cleared nesting object.
                var nesting = _NestingProcessorForQueue.m_NestingObject as Nesting;
                nesting?.Clear(true);
            }
        }


        /// <summary>
        /// Returns the reconstructiontypes for the resulting reconstruction
        /// </summary>
        public override ReconstructionTypeCollection GetForbiddenReconstructionType() {
            //Without nesting queue support all reconstructions are forbidden
            if (!(DongleModuleCheckDirect(null) ?? false)) {
                // With queue support, null is returned instead.
                return ReconstructionTypeCollection.All;
            }
            return null;
        }

        /// <summary>
        /// Returns the types of parts needed as input for overall tests
        /// </summary>
        public override ToothPartTypeCollection GetInputParts() {
            // Accepts merged parts, custom bridges, model-builder results and the None type.
            ToothPartTypeCollection result = ToothPartTypeCollection.MergedParts.Join(
                                                                new ToothPartTypeCollection(ToothPartType.CustomBridge))
                                                                .Join(ToothPartTypeCollection.ModelBuilderResults)
                                                                .Join(ToothPartType.None);
            return result;
        }

        /// <summary>
        /// Returns the ToothParts that will be modified or generated
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts() {
            // No part type is modified; only flags and change times are written as mesh data.
            ToothPartTypeCollection result = ToothPartTypeCollection.None;
            return result;
        }

        public override void FinalizeAction() {
            //Perform action individually for the choosen parts
            using (NestingProcessor processor = new NestingProcessor()) {
                // A fresh processor is created for each call and disposed by the using block,
                // unlike the shared instance used by Enqueue.
                processor.ForNestingQueueProcessorOnly = true;
                processor.Teeth = Teeth;
                processor.StartLocationInfo = StartLocationInfo;
                var location = StartLocationInfo;
                // Nestable parts are looked up first; if there are none, the method returns
                // without showing any message.
                var Parts = NestingProcessor.FindPossiblePartsForNesting(processor.Teeth, null, location);
                if (Parts == null || 0==Parts.Count) {
                    //no parts -> exit method
                    return;
                }
                List<Reconstruction> newRecons = processor.AddReconstructions(true);
                if (newRecons != null && newRecons.Count > 0) {
                    string recList = "";
                    foreach (Reconstruction recon in newRecons) {
                        // Each new reconstruction's display file name goes on its own line of the
                        // success message.
                        recList += recon.SaveFileNameForDisplay + System.Environment.NewLine;
                    }
                    SolverenMessageBox.Show(ConfigBase.Translation["Nesting.EnqueueSucessfullyToFollowingFile"] + System.Environment.NewLine + recList);
                    //mark that the processor was used here
                    foreach (var part in Parts) {
                        // Every part found above is marked, not only those in the new
                        // reconstructions, with the same flag and time that Enqueue writes.
                        part.SetProcessorsUsed(GetType());
                        long curTime = (long)part.LastChangedTimeInMs;
                        part.SetMeshData_Int64("NestingQueueProcessorLastChangeTime", curTime);
                    }

                }
                else {
                    SolverenMessageBox.Show(ConfigBase.Translation["Nesting.EnqueueFailed"]);
                }
            }
        }
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority) {
            var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (teeth != null && teeth.Count > 0) {
                var possibleParts = NestingProcessor.FindPossiblePartsForNesting(teeth, null, StartLocationInfo);
                // No nestable parts means no applicable teeth.
                if (possibleParts.Count == 0)
                    return new List<Tooth>();
                //all parts already queued and unchanged -> no priority
                priority = 0;
                // Priority starts at 0 and becomes HighPriority as soon as one part lacks the flag
                // or its stored time differs. For example, a stored 1000 against a current
                // LastChangedTimeInMs of 1500 raises it. A missing stored time reads as -2.
                foreach (var part in possibleParts) {
                    if (!part.GetProcessorsUsed(this.GetType()) ||
                         (part.GetMeshData_Int64("NestingQueueProcessorLastChangeTime") ?? -2) != (long)part.LastChangedTimeInMs) {
                        //raise priority if one part is not yet queued or changed since
                        priority = HighPriority;
                        break;
                    }
                }
            }

            // When the base call returns null or no teeth, the priority stays as the base call set
            // it.
            return teeth;
        }
    }

}
