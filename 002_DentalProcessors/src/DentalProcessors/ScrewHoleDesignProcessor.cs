/*
 * Decides, for each candidate tooth, whether the screw-hole channel step still has to run, and
 * records which tooth parts the step has marked so those marks can be undone. GetApplicableTeeth
 * narrows the base result tooth by tooth, using construction parameters, application settings and
 * the parts present. It sets priority to HighPriority only when some tooth still needs work and no
 * merge step is due first. FinalizeActionForTooth marks parts as used by this processor and saves
 * each part's earlier count once in MyProcessorUsedBackup. UndoAction writes those counts back and
 * empties the map, and Dispose also empties it; every access to the map takes a lock on the map
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DentalData;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class ScrewHoleDesignProcessor : IProcessor
    {
        /// <summary>
        /// Maps each part this processor has marked to its processor-used count from before the
        /// first mark. An entry is written only once per part until the map is cleared, so repeated
        /// finalizing keeps the oldest count.
        /// </summary>
        readonly Dictionary<ToothPart, int> MyProcessorUsedBackup = new Dictionary<ToothPart, int>();

        public ScrewHoleDesignProcessor()
        {
            ControlTypeName = "DentalProcessorControls.ScrewHoleDesignProcessorControl";
            this.MultithreadAction = true;
            this.JawMovementAllowed = false;
            // Module identifier passed to the dongle check in GetForbiddenParts.
            this.m_DongleModuleID = 2;
        }


        /// <summary>
        /// On the first call while hardware loading is pending, the dongle check runs once. A
        /// failed check, or a state already marked missing, forbids every part type, which keeps
        /// this processor from applying.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            if (DentalData.DongleHelper.DongleStatus == DentalData.DongleHelper.DongleStatusEnum.PendingLoadingHardware)
            {
                // The status is set to HardwareMissing before the check, so a check that fails or
                // throws leaves it missing, and later calls return All without checking again.
                DentalData.DongleHelper.DongleStatus = DentalData.DongleHelper.DongleStatusEnum.HardwareMissing;
                if (!DentalData.DongleHelper.DongleActivatorCheckSyncT(this.m_DongleModuleID, 0))
                {
                    DentalData.DongleHelper.ReportHardwareMissing();
                    return ToothPartTypeCollection.All;
                }
                DentalData.DongleHelper.DongleStatus = DentalData.DongleHelper.DongleStatusEnum.OK;
            }
            else if (DentalData.DongleHelper.DongleStatus == DentalData.DongleHelper.DongleStatusEnum.HardwareMissing)
            {
                return ToothPartTypeCollection.All;
            }
            // Once the dongle is fine, a tooth that already has a socket, bottom parts or any
            // merged part is excluded.
            return new ToothPartTypeCollection(ToothPartType.TCAbutmentSocket, ToothPartType.BottomParts).Join(ToothPartTypeCollection.MergedParts);
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.FullOrUnfinishedParts, ToothPartType.GingivaMargin, ToothPartType.AxisParams);
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.ScrewHoleChannelEditInterface, ToothPartType.ImplantModification);
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection
                (
                ConstructionParam.TCUndercutDesignModeParam,
                    ConstructionParam.TCScrewAngulationAllowedParam
                    , ConstructionParam.TCReducedModelGapThicknessParam, ConstructionParam.TCScrewHoleDesignModeParam, ConstructionParam.TCScrewAngulationOcclusalSideTargetParam
                );
        }

        /// <summary>
        /// Starts from the base list and removes in place every tooth that has no part to carry the
        /// channel or is screw-hole-only. It also decides whether any remaining tooth still needs
        /// the step; the list is returned even when priority ends up 0.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            if (applicableTeeth != null && applicableTeeth.Count > 0)
            {
                List<Tooth> notApplicableTeethBecauseOfMerge = new List<Tooth>();
                bool teethNeedThisProcessor = false;
                for (int i = 0; i < applicableTeeth.Count; ++i)
                {
                    Tooth t = applicableTeeth[i];
                    // Read without a default; a NaN result means the mode is unset and is treated
                    // like 0 below.
                    double screwHolesDesignModeParam = t.GetConstructionParam(ConstructionParam.TCScrewHoleDesignModeParam, false);
                    ToothPart fullOrUnfinishedPart = null;
                    // A tooth without a thimble-crown abutment takes a reduced part (waxups
                    // first), or else an anatomic one. The else branch also applies when both
                    // disable settings are on, the mode is not positive and a prereduced thimble
                    // crown is loaded.
                    if (t[ToothPartType.TCAbutment] == null && (!Config.ApplicationSettings.ThimbleCrownDisableScrewChannelEditInterface || !Config.ApplicationSettings.ThimbleCrownDisableScrewChannelEditInterfaceInAllCases || (!double.IsNaN(screwHolesDesignModeParam) && screwHolesDesignModeParam > 0) || LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(t) == null))
                    {
                        fullOrUnfinishedPart = t.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                        if (fullOrUnfinishedPart == null)
                        {
                            fullOrUnfinishedPart = t.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                        }
                    }
                    else
                    {
                        // Otherwise the thimble preparation carries the channel, or nothing does
                        // when the setting disables the edit interface and the tooth has none yet.
                        fullOrUnfinishedPart = t[ToothPartType.TCAbutmentPreparation];
                        if (Config.ApplicationSettings.ThimbleCrownDisableScrewChannelEditInterface && t[ToothPartType.ScrewHoleChannelEditInterface] == null)
                        {
                            fullOrUnfinishedPart = null;
                        }
                    }

                    ScrewHoleEditInterface screwHoleEditInterface = t[ToothPartType.ScrewHoleChannelEditInterface] as ScrewHoleEditInterface;

                    bool screwHoleOnly = false;
                    bool teethNeedThisProcessorLocal = false;
                    bool disableIfBar = false;
                    if (screwHoleEditInterface == null)
                    {
                        // The mode is evaluated only when no edit interface exists yet; a NaN or
                        // zero mode goes to the bar check instead.
                        if (!Double.IsNaN(screwHolesDesignModeParam) && screwHolesDesignModeParam != 0)
                        {
                            try
                            {
                                // The double is truncated toward zero before the enum cast, so 1.9
                                // becomes 1. A value that matches no named mode does not throw
                                // here and falls into the default case.
                                DentalData.ScrewHoleDesignMode mode = (DentalData.ScrewHoleDesignMode)(int)screwHolesDesignModeParam;
                                switch (mode)
                                {
                                    case DentalData.ScrewHoleDesignMode.Channel:
                                    case DentalData.ScrewHoleDesignMode.ChannelAndNoIfClose:
                                        // The channel modes mark the tooth as needing the step,
                                        // which counts only if its edit interface is missing or
                                        // empty.
                                        teethNeedThisProcessorLocal = true; break;
                                    default:
                                        // ScrewHoleOnly, or a maximum gap thickness of zero or
                                        // below, makes the tooth screw-hole-only, which removes it
                                        // from the list. A NaN maximum makes the comparison false,
                                        // so the negation sends the tooth into the recess branch
                                        // instead.
                                        if (mode != DentalData.ScrewHoleDesignMode.ScrewHoleOnly && !(t.GetConstructionParamMaximumOrNaN(DentalData.ConstructionParam.TCReducedModelGapThicknessParam) <= 0))
                                        {
                                            // ScrewHoleAndRecess, or a non-positive gap thickness
                                            // together with a negative mode value, suppresses the
                                            // default need for a tooth without an edit interface.
                                            if (mode == DentalData.ScrewHoleDesignMode.ScrewHoleAndRecess || (t.GetConstructionParam(DentalData.ConstructionParam.TCReducedModelGapThicknessParam, false) <= 0 && screwHolesDesignModeParam <= 0))
                                            {
                                                disableIfBar = true;
                                            }
                                        }
                                        else
                                        {
                                            screwHoleOnly = true;
                                        }
                                        break;
                                }
                            }
                            catch (Exception excp)
                            {
                                // The raw parameter value is reported; the flags keep whatever was
                                // set before the exception, and the tooth is still evaluated
                                // below.
                                DentalConfig.ErrorReporting.HandleException(new Exception("Invalid ScrewHoleDesignMode " + screwHolesDesignModeParam, excp), true);
                            }
                        }
                        else
                        {
                            // With no mode set, bar reconstructions and bars in the wizard
                            // suppress the default need, but only when this setting is on.
                            if (Config.ApplicationSettings.BarDesignModeScrewHoleDesignAvoidIfInWizard)
                            {
                                if (ReconstructionTypeCollection.Bars.Contains(t.ReconstructionType) || DentalHelperLib.BarDesignHelper.IsBarDesignInWizardOrBarAlreadyExists(t))
                                {
                                    disableIfBar = true;
                                }
                            }
                        }
                    }
                    
                    // Teeth that have a carrier part and are not screw-hole-only stay in the list;
                    // every other tooth goes to the removal branch.
                    if (fullOrUnfinishedPart != null && !screwHoleOnly)
                    {
                        var design = VirtualGingivaDesignHelper.GetDesignMode(t);
                        // The >= test relies on the enum order of VirtualGingivaDesignMode. A
                        // tooth lacking both abutment-insertion parts is noted as waiting on a
                        // merge, unless the setting allows it and a tooth of its substructure is a
                        // thimble crown.
                        if (design >= DentalData.Config.VirtualGingivaDesignMode.VirtualGingivaInAnterior || t[ToothPartType.InsertionPoly] != null)
                        {
                            if (t[ToothPartType.AbutmentInsertionOrientation] == null && t[ToothPartType.AbutmentInsertionPreparation] == null)
                            {
                                bool mergedWithThimbleCrown = false;
                                if (Config.ApplicationSettings.ThimbleCrownAllowScrewChannelEditInterfaceInNonThimbleTeethThatHaveToBeMergedInSubstructure)
                                {
                                    ToothPart subStructure = t[ToothPartType.SubStructure];
                                    if (subStructure != null)
                                    {
                                        foreach (Tooth mergedTooth in subStructure.Teeth)
                                        {
                                            if (mergedTooth[ToothPartType.TCAbutmentPreparation] != null || (mergedTooth.GetConstructionParamAsInteger(ConstructionParam.TCPrereducedThimbleCrownModeParam, 0) > 1 && LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(mergedTooth) != null))
                                            {
                                                mergedWithThimbleCrown = true;
                                            }
                                        }
                                    }
                                }
                                if (!mergedWithThimbleCrown)
                                {
                                    notApplicableTeethBecauseOfMerge.Add(t);
                                }
                            }
                        }

                        // A channel mode creates a need only while the interface is missing or has
                        // no triangles.
                        if (screwHoleEditInterface == null || screwHoleEditInterface.TriangleCount == 0)
                        {
                            if (teethNeedThisProcessorLocal)
                            {
                                teethNeedThisProcessor = true;
                            }
                        }
                        if (screwHoleEditInterface == null)
                        {
                            // A tooth with no edit interface needs the step if its carrier part is
                            // not yet marked by this processor, is not a thimble preparation and
                            // is not suppressed by the bar rules.
                            if (!fullOrUnfinishedPart.GetProcessorsUsed(this.GetType()) && fullOrUnfinishedPart.PartType != DentalData.ToothPartType.TCAbutmentPreparation && !disableIfBar)
                            {
                                teethNeedThisProcessor = true;
                            }
                        }
                        else if (screwHoleEditInterface.TriangleCount == 0 || screwHoleEditInterface.DoesScrewHoleEditInterfaceNeedUpdateAfterScrewAngulationChange)
                        {
                            // An existing interface needs the step again when it is empty or
                            // flagged after a screw angulation change.
                            teethNeedThisProcessor = true;
                        }
                    }
                    else
                    {
                        // Decrementing i after RemoveAt keeps the loop on the tooth that shifted
                        // into slot i.
                        applicableTeeth.RemoveAt(i);
                        --i;
                    }
                }
                if (teethNeedThisProcessor)
                {
                    // If the teeth waiting on a merge would make MergePartsToWaxupProcessor run
                    // with positive priority, this step gives way by dropping its need. The
                    // temporary processor is disposed when the block ends.
                    if (notApplicableTeethBecauseOfMerge.Count > 0)
                    {
                        using MergePartsToWaxupProcessor proc = new MergePartsToWaxupProcessor();
                        int mergePriority = 0;
                        List<Tooth> list = proc.GetApplicableTeeth(notApplicableTeethBecauseOfMerge, ref mergePriority);
                        if (list != null && list.Count > 0 && mergePriority > 0)
                        {
                            teethNeedThisProcessor = false;
                        }
                    }
                }
                priority = teethNeedThisProcessor ? HighPriority : 0;

                // In the wizard, with both abutment-first merge settings on, priority is dropped
                // to 0 while any tooth in the first tooth's jaw still waits for its abutment
                // merge.
                if (Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged && Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst && applicableTeeth != null && applicableTeeth.Count > 0 && priority > 0)
                {
                    if (this.CalculateApplicableTeethForWizard == true && AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(applicableTeeth[0].Jaw.Teeth))
                    {
                        priority = 0;
                    }
                }

                return applicableTeeth;
            }

            return applicableTeeth;
        }

        /// <summary>
        /// Returns false to reject, true to accept, or null with priority 0. Teeth pass the first
        /// gates only with an AbutmentBase implant type, or with a None implant type and a
        /// back-only glided reconstruction.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            if (t.ImplantType != ImplantType.AbutmentBase && t.ImplantType != ImplantType.None)
            {
                return false;
            }
            if (t.ReconstructionType != ReconstructionType.Combination_BackOnlyGlidedWithBase && t.ImplantType != ImplantType.AbutmentBase)
            {
                return false;
            }

            // The other glided combination types return null with priority 0 when an edit
            // interface exists, and are rejected otherwise.
            if (t.ReconstructionType == ReconstructionType.Combination_LingualBackGlidedWithBase || t.ReconstructionType == ReconstructionType.Combination_GlidedWithBase)
            {
                if (t[ToothPartType.ScrewHoleChannelEditInterface] != null)
                {
                    toothPriority = 0;
                    return null;
                }
                return false;
            }

            if (t[ToothPartType.Abutment] == null)
            {
                return false;
            }

            if (t.GetPartByType(ToothPartTypeCollection.AnatomicParts) == null && t.GetPartByType(ToothPartTypeCollection.ReducedParts) == null)
            {
                return false;
            }
            var val = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);
            if (val != false)
            {
                // A thimble preparation keeps the tooth but zeroes its priority whenever the base
                // did not reject it.
                if (t[ToothPartType.TCAbutmentPreparation] != null)
                {
                    toothPriority = 0;
                }
            }
            // An existing edit interface on a tooth with no merged part overrides the base answer
            // with true, keeping any priority set above.
            if (t[ToothPartType.ScrewHoleChannelEditInterface] != null)
            {
                if (t.GetPartByType(ToothPartTypeCollection.MergedParts) == null)
                {
                    return true;
                }
            }
            return val;
        }


        public override void PrepareAction()
        {
            base.LogPrepareActionCall();
        }

        /// <summary>
        /// Resnaps the edit interface after a part changes, but only when the interface has no snap
        /// part or snaps to a part of the changed part's type. A null tooth or part does nothing.
        /// </summary>
        public static void ApplyScrewHoleDesignIfNeeded(Tooth t, ToothPart partThatWasModified)
        {
            if (t != null && partThatWasModified != null)
            {
                ScrewHoleEditInterface screwHoleEditInterface = t[ToothPartType.ScrewHoleChannelEditInterface] as ScrewHoleEditInterface;
                if (screwHoleEditInterface != null)
                {
                    ToothPart currentSnapPart = screwHoleEditInterface.CurrentSnapPart;
                    if (currentSnapPart == null || currentSnapPart.PartType == partThatWasModified.PartType)
                    {
                        screwHoleEditInterface.UpdateSnapToSurface();
                    }
                }
            }
        }

        /// <summary>
        /// Marks the reduced, anatomic and thimble-preparation parts as used by this processor,
        /// each after saving its earlier count if the part is not already in the backup map.
        /// </summary>
        public override void FinalizeActionForTooth(Tooth t)
        {
            if (t != null)
            {
                lock (MyProcessorUsedBackup)
                {
                    ToothPart tcAbutmentPreparationPart = t.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                    if (tcAbutmentPreparationPart != null)
                    {
                        if (!MyProcessorUsedBackup.ContainsKey(tcAbutmentPreparationPart))
                        {
                            MyProcessorUsedBackup[tcAbutmentPreparationPart] = (int)tcAbutmentPreparationPart.GetProcessorsUsedCount(this.GetType());
                        }
                        tcAbutmentPreparationPart.SetProcessorsUsed(this.GetType());
                    }
                    ToothPart tcAbutmentPart = t.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                    if (tcAbutmentPart != null)
                    {
                        if (!MyProcessorUsedBackup.ContainsKey(tcAbutmentPart))
                        {
                            MyProcessorUsedBackup[tcAbutmentPart] = (int)tcAbutmentPart.GetProcessorsUsedCount(this.GetType());
                        }
                        tcAbutmentPart.SetProcessorsUsed(this.GetType());
                    }
                    ToothPart thimblePreparationPart = t[ToothPartType.TCAbutmentPreparation];
                    if (thimblePreparationPart != null)
                    {
                        if (!MyProcessorUsedBackup.ContainsKey(thimblePreparationPart))
                        {
                            MyProcessorUsedBackup[thimblePreparationPart] = (int)thimblePreparationPart.GetProcessorsUsedCount(this.GetType());
                        }
                        thimblePreparationPart.SetProcessorsUsed(this.GetType());
                    }
                }

                // The edit interface is marked without an entry in the backup map, so UndoAction
                // does not restore its count.
                ToothPart tcScrewHoleEditInterface = t[ToothPartType.ScrewHoleChannelEditInterface];

                if (tcScrewHoleEditInterface != null)
                {
                    tcScrewHoleEditInterface.SetProcessorsUsed(this.GetType());
                }
                // Any ImplantModification part is removed from the tooth, after which the
                // thickness marker is made with the processor's ProcessorException.
                t.RemovePartByType(ToothPartType.ImplantModification);

                MinThicknessMarkerMaker.MakeMarker(t, ProcessorException);
            }
        }

        /// <summary>
        /// Restores each backed-up part that is not disposed: a saved count of zero or below clears
        /// the mark, and a positive count is written back as is, so 2 restores 2.
        /// </summary>
        public override void UndoAction()
        {
            lock (MyProcessorUsedBackup)
            {
                try
                {
                    foreach (ToothPart part in MyProcessorUsedBackup.Keys)
                    {
                        if (!part.IsDisposedViewerObject)
                        {
                            int count = MyProcessorUsedBackup[part];
                            if (count <= 0)
                            {
                                part.ClearProcessorsUsed(this.GetType());
                            }
                            else
                            {
                                part.SetProcessorsUsedCount(this.GetType(), count);
                            }
                        }
                    }
                }
                finally
                {
                    // Clearing in finally empties the map even if a restore throws, so a later
                    // finalize saves fresh counts; base.UndoAction runs after the lock is
                    // released.
                    MyProcessorUsedBackup.Clear();
                }
            }

            base.UndoAction();

        }


        /// <summary>
        /// Both paths empty the backup map before base disposal, and finally makes base.Dispose run
        /// even if clearing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OnDispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    OnUnDispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        private void OnDispose()
        {
            OnUnDispose();
        }
        private void OnUnDispose()
        {
            this.MyProcessorUsedBackup.Clear();
        }
    }

}
