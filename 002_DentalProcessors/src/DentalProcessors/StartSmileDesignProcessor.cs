/*
 * Decides whether the smile-design start step is offered for a jaw and at which wizard priority,
 * and declares the tooth-part types it reads and changes. GetForbiddenParts and GetApplicableTeeth
 * each guard themselves with a one-time dongle check; its outcome is kept in a static field shared
 * by every instance. GetApplicableTeeth then checks the jaw with IsSmileDesignApplicable and
 * ToothGroupingIsNotWizardCompatible, which relies on ContainsMultipleToothGroups, and applies the
 * base filter. A chain of settings and per-tooth tests follows, each of which can lower the
 * priority to 0. Returning an empty list instead removes the step entirely, while a priority of 0
 * keeps the teeth. GetModifiedParts also serves to detect parts this processor has already
 * handled.
 */
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;
using DentalHelperLib;
using static DentalData.Config;
using DentalBaseDotNet;
using TPT = DentalData.ToothPartType;

namespace DentalProcessors
{
    /// <summary>
    /// SmileDesign
    /// </summary>
    [ProcessorIsCompatibleWithSmileDesignOpen]
    [ProcessorTypeMightNotExistInOlderVersions]
    public class StartSmileDesignProcessor : IProcessor
    {
        /// <summary>
        /// Per-method check state: 0 means not checked, 1 means started or failed, 2 means passed.
        /// Being static, one outcome serves all instances for the life of the process.
        /// </summary>
        private static int s_forbiddenPartsDongleCheckState;
        private static int s_applicableTeethDongleCheckState;

        /// <summary>
        /// Standard constructor
        /// </summary>
        public StartSmileDesignProcessor()
        {
            ControlTypeName = "DentalProcessorControls.StartSmileDesignProcessorControl";
            JawMovementAllowed = false;
            // Same module ID that both dongle checks below pass to DongleActivatorCheckSyncT.
            m_DongleModuleID = 35;
            ForceContinueWithOtherJawInWizardIfNotDoneYetAndApplicable = false;
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Overridden.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // The state is set to 1 before checking. On failure it is never advanced, so the first
            // failure returns All and every later call also returns All without checking again.
            // After a pass, every call returns None.
            if (s_forbiddenPartsDongleCheckState == 0)
            {
                s_forbiddenPartsDongleCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(35, 0))
                {
                    Module1.OnDongleCheckFailed();
                    GC.KeepAlive(this);
                    return ToothPartTypeCollection.All;
                }
                s_forbiddenPartsDongleCheckState = 2;
            }
            else if (s_forbiddenPartsDongleCheckState == 1)
            {
                GC.KeepAlive(this);
                return ToothPartTypeCollection.All;
            }

            GC.KeepAlive(this);
            return ToothPartTypeCollection.None;
        }

        /// <summary>
        /// Overridden
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetInputParts()
        {
            ToothPartTypeCollection res = ToothPartTypeCollection.ScanDataOfJaw;
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        /// <returns></returns>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            GC.KeepAlive(this);
            return ReconstructionTypeCollection.SmileDesignCompatible;
        }

        /// <summary>
        /// Overridden.
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // All tooth-model types plus the design proposal, Fdi and jaw scan data. The
            // modified-part check in GetApplicableTeeth searches teeth for these same types.
            ToothPartTypeCollection res = ToothPartTypeCollection.ToothModelToothPartTypes;
            res.Add(TPT.IotRestorationDesignProposal);
            res.Add(TPT.Fdi);
            res = res.Join(ToothPartTypeCollection.ScanDataOfJaw);

            GC.KeepAlive(this);
            return res;
        }

        /// <summary>
        /// Overridden
        /// </summary>
        /// <returns></returns>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            // Fitted construction and the ortho-plan restorative tooth models can change as a
            // consequence of this step.
            ToothPartTypeCollection directOut = new ToothPartTypeCollection(TPT.FittedConstruction);
            directOut.AddRange(ToothPartTypeCollection.OrthoPlanRestorativeToothModels);

            GC.KeepAlive(this);
            return directOut;
        }

        /// <summary>
        /// does required part types and jaw for SD seem to be available in principle. 
        /// </summary>
        /// <param name="jaw"></param>
        /// <returns></returns>
        public static bool IsSmileDesignApplicable(Jaw jaw)
        {
            // A null jaw, or one with no teeth, cannot use smile design.
            if (jaw == null || jaw.Teeth == null || jaw.Teeth.Count == 0)
            {
                return false;
            }
            // Unless photo-only use is allowed, at least one Scan part with triangles is required;
            // having the part type without any mesh data is not enough.
            if (!ApplicationSettings.SmileDesignEnabledAllowPhotoOnly)
            {
                if (!jaw.AllPartTypes.Contains(TPT.Scan))
                {
                    return false;
                }

                var bestScan = jaw.AllPartsOfType(TPT.Scan).Find(p => p.TriangleCount > 0);
                if (bestScan == null)
                {
                    return false;
                }
            }
            // Every tooth must pass. A zero tooth number, a multidie tooth or an unknown jaw side
            // rejects the whole jaw, and prosthetic teeth also depend on the settings below.
            foreach (Tooth t in jaw.Teeth)
            {
                if (t.ToothNumber == 0)
                {
                    return false;
                }
                if (t.IsMultidie == true)
                {
                    return false;
                }
                if (t.IsUpper == null)
                {
                    return false;
                }
                if (t.ReconstructionType == ReconstructionType.ProstheticTooth)
                {
                    if (!ApplicationSettings.SmileDesignEnabledForProstheticTooth)
                    {
                        return false;
                    }
                    else if (!ApplicationSettings.SmileDesignEnabledForDuplicateDentures && (bool)ProstheticToothSet.UseDuplicateDentureToothWorkflow(t))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// checks if the teeth groups that need SD adaptation make any sense together for the SD "Start" step
        /// </summary>
        /// <param name="jaw"></param>
        /// <returns></returns>
        public static bool ToothGroupingIsNotWizardCompatible(Jaw jaw)
        {
            // A null jaw is reported as compatible, so this check alone never drops the step for
            // it.
            if (jaw == null)
            {
                return false;
            }
            // The grouping rule applies only with the single-group setting on and outside
            // planning, exo-ortho and smile-design-only modes.
            if (ApplicationSettings.SmileDesignShowInWizardOnlyIfSingleGroup)
            {
                if (!ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode && !ApplicationSettings.ExoOrthoMode && !jaw.SmileDesignOnlyModeRequested)
                {
                    List<Tooth> teethPcd = jaw.AllTeethOfTypes(ReconstructionTypeCollection.SmileDesignCompatible, false);
                    List<Tooth> teethMsr = jaw.AllTeethOfTypes(ReconstructionTypeCollection.SmileDesignCompatible, true);
                    // With no smile-design-compatible teeth in either list, there is nothing to
                    // group.
                    if (teethPcd.Count == 0 && teethMsr.Count == 0)
                    {
                        return false;
                    }
                    // The list built with the flag set to true takes precedence; the flag-false
                    // list is only checked for gaps when the first list is empty.
                    if (teethMsr.Count > 0)
                    {
                        if (ContainsMultipleToothGroups(teethMsr))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (ContainsMultipleToothGroups(teethPcd))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// just a helper for ToothGroupingIsNotWizardCompatible
        /// </summary>
        /// <param name="teeth"></param>
        /// <returns></returns>
        public static bool ContainsMultipleToothGroups(List<Tooth> teeth)
        {
            // Sorts a copy so the caller's list keeps its order; zero or one tooth is always a
            // single group.
            List<Tooth> internalTlist = new List<Tooth>(teeth);
            if (internalTlist.Count <= 1)
            {
                return false;
            }
            // After sorting along the jaw, any adjacent pair that are not neighbors splits the
            // teeth into groups. For example, sorted teeth A, B, D where B and D are not neighbors
            // return true at the pair B, D.
            ToothSorter.SortTeethAlongJaw(internalTlist);
            for (int i = 1; i < internalTlist.Count; i++)
            {
                Tooth neighborLeft = internalTlist[i - 1];
                Tooth neighborRight = internalTlist[i];
                if (!neighborLeft.IsNeighbor(neighborRight, true))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Overridden. Filters the teeth this processor supports and sets the wizard priority.
        /// </summary>
        /// <param name="tryTeeth">teeth, which might be supported. This user selected teeth in the GUI are filtered using the teeth constraints.</param>
        /// <returns></returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // Same one-time check as in GetForbiddenParts, but a failure here yields an empty list
            // instead of forbidding all parts.
            if (s_applicableTeethDongleCheckState == 0)
            {
                s_applicableTeethDongleCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(35, 0))
                {
                    Module1.OnDongleCheckFailed();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                s_applicableTeethDongleCheckState = 2;
            }
            else if (s_applicableTeethDongleCheckState == 1)
            {
                return new List<Tooth>();
            }

            if (!ApplicationSettings.SmileDesignEnabled)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }


            // An empty list is returned as given. The list must not be null, and the jaw of the
            // first tooth is taken as the jaw for all of them.
            if (tryTeeth.Count == 0)
            {
                GC.KeepAlive(this);
                return tryTeeth;
            }

            var jaw = tryTeeth[0].Jaw;
            if (!IsSmileDesignApplicable(jaw))
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // A forced show returns at HighPriority straight away, skipping the grouping check and
            // every priority reduction below.
            if (applicableTeeth != null && applicableTeeth.Count > 0 && jaw.SmileDesignForceShowInWizard == true)
            {
                priority = HighPriority;
                return applicableTeeth;
            }

            if (ToothGroupingIsNotWizardCompatible(jaw))
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }


            // alwaysAllowed is true in planning or exo-ortho mode with the always-allow setting, or in
            // smile-design-only mode. It skips the implant and restorative-copy checks below.
            int alwaysAllowedLevel = 0;

            // Level 1 is set only when the always-allow setting is on and planning or exo-ortho
            // mode is active.
            if (ApplicationSettings.PreoperativeRestorativeTreatmentAlwaysAllowStartSmileCreator)
            {
                if (ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode || ApplicationSettings.ExoOrthoMode)
                {
                    alwaysAllowedLevel = 1;
                }
            }

            bool alwaysAllowed = alwaysAllowedLevel > 0;

            if (jaw.SmileDesignOnlyModeRequested)
            {
                alwaysAllowed = true;
            }

            // Per-tooth checks stop at the first tooth that brings the priority to 0.
            foreach (Tooth t in applicableTeeth)
            {
                if (priority == 0)
                {
                    break; ////for the next teeth, this does not matter anymore
                }

                if (alwaysAllowed == false && t.ReconstructionType == ReconstructionType.Implant && !ApplicationSettings.SmileDesignAllowImplantPlanningTooth)
                {
                    priority = 0;
                }

                // If any part of a type this step modifies was already processed by this processor
                // type, the step counts as done.
                bool processorUsedForAllModifiedPart = t.GetPartsOfTypes(GetModifiedParts()).Any(e => e.GetProcessorsUsedCount(GetType()) > 0);
                if (processorUsedForAllModifiedPart)
                {
                    priority = 0;
                    break;
                }

                if (priority == 0)
                {
                    break; ////for the next teeth, this does not matter anymore
                }

                if (alwaysAllowed == false)
                {
                    // Each adapted, pontic, merged or anatomic part must qualify. The
                    // restorative-copies setting must be on, the part must be untouched by this
                    // processor, and it must be a tooth model, removable tooth model or precision
                    // attachment type.
                    foreach (ToothPart tp in t.GetPartsOfTypes(
                        ToothPartTypeCollection.Adapted
                            .Join(ToothPartTypeCollection.Pontics)
                            .Join(ToothPartTypeCollection.MergedParts)
                            .Join(ToothPartTypeCollection.AnatomicPartsWaxupsFirst)))
                    {
                        if (!ApplicationSettings.SmileDesignShowInWizardAfterMultiToothSegmentationRestorativeCopies || tp.GetProcessorsUsed(GetType())
                            || (tp.PartType != TPT.ToothModel && tp.PartType != TPT.RestorativeRemovableToothModel && tp.PartType != TPT.PrecisionAttachment && tp.PartType != TPT.PrecisionAttachmentRemovable))
                        {
                            priority = 0;
                            break;
                        }

                        // A missing or non-positive marker counts as unmarked. An unmarked part
                        // passes only when imported teeth are allowed and the project-reader
                        // marker is positive.
                        int? imported = tp.GetMeshData_Int("ToothModelCopiedFromSegmentedTooth");
                        if (imported == null || imported <= 0)
                        {
                            if (!ApplicationSettings.SmileDesignShowInWizardWithImportedTeeth)
                            {
                                priority = 0;
                                break;
                            }

                            int? generated = tp.GetMeshData_Int("ToothModelLoadedByDentalProjectFileReader");
                            if (generated == null || generated <= 0)
                            {
                                priority = 0;
                                break;
                            }
                        }
                    }

                    // With the waxup setting on, an upper incisor without a scanned waxup blocks
                    // the wizard priority.
                    if (t.IsUpper == true && t.ToothTermilogy == Tooth.ToothTerminology.Incisors && !t.ContainsPartType(TPT.ScannedWaxup) && ApplicationSettings.SmileDesignShowInWizardOnlyWithIncisorWaxupScan)
                    {
                        priority = 0;
                        break;
                    }

                }
            }

            // A null SelectNextStepAllowShowSmileCreator falls back to exo-ortho or planning mode.
            // For example: null, planning mode on and the disable setting on give priority 0.
            if ((ApplicationSettings.SelectNextStepAllowShowSmileCreator ?? (ApplicationSettings.ExoOrthoMode || ApplicationSettings.PreoperativeRestorativeTreatmentPlanningMode)) && ApplicationSettings.SelectNextStepAllowShowSmileCreatorDisableWizardStep)
            {
                priority = 0;
            }

            // The incisor rules below are skipped in smile-design-only and exo-ortho modes.
            if (!jaw.SmileDesignOnlyModeRequested && !ApplicationSettings.ExoOrthoMode)
            {
                // At least one applicable incisor needs a mesial or distal neighbor with a
                // smile-design-compatible type; that neighbor need not be in the applicable list.
                if (alwaysAllowed == false && ApplicationSettings.SmileDesignShowInWizardOnlyWithIncisorNeighbor && ApplicationSettings.SmileDesignShowInWizardOnlyWithIncisor)
                {
                    bool hasCompatibleIncNeigh = false;
                    foreach (Tooth incCandidate in applicableTeeth)
                    {
                        if (incCandidate.ToothTermilogy != Tooth.ToothTerminology.Incisors)
                        {
                            continue;
                        }

                        if ((incCandidate.DistalNeighbor != null && ReconstructionTypeCollection.SmileDesignCompatible.Contains(incCandidate.DistalNeighbor.ReconstructionType))
                            || (incCandidate.MesialNeighbor != null && ReconstructionTypeCollection.SmileDesignCompatible.Contains(incCandidate.MesialNeighbor.ReconstructionType)))
                        {
                            hasCompatibleIncNeigh = true;
                            break;
                        }
                    }
                    if (hasCompatibleIncNeigh == false)
                    {
                        priority = 0;
                    }
                }

                if (priority > 0 && ApplicationSettings.SmileDesignShowInWizard == false)
                {
                    priority = 0;
                }


                // hasIncisor becomes true for any upper tooth, not only incisors. An upper incisor
                // is then required, otherwise a lower incisor. For example, an upper premolar with
                // a lower incisor finds no upper incisor and returns an empty list, whatever the
                // priority.
                if (ApplicationSettings.SmileDesignShowInWizardOnlyWithIncisor)
                {
                    bool hasIncisor = false;
                    foreach (Tooth incCandidate in applicableTeeth)
                    {
                        if (incCandidate.IsUpper == true)
                        {
                            hasIncisor = true;
                        }
                    }
                    foreach (Tooth incCandidateTest in applicableTeeth)
                    {
                        if (((hasIncisor == true) ? incCandidateTest.IsUpper : incCandidateTest.IsLower) == true && incCandidateTest.ToothTermilogy == Tooth.ToothTerminology.Incisors)
                        {
                            GC.KeepAlive(this);
                            return applicableTeeth;
                        }
                    }
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
            }



            GC.KeepAlive(this);
            return applicableTeeth;
        }

    }
}
