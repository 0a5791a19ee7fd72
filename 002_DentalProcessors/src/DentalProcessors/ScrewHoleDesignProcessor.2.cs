/*
 * Decides when the screw hole design step applies to a tooth and how urgently it should run, marks
 * the tooth parts it worked on, and reverses those marks on undo. IsApplicableTooth rejects single
 * teeth by implant type, reconstruction type and present parts. GetApplicableTeeth then refines
 * the base list, drops teeth that have no usable snap part, and sets priority to either
 * HighPriority or zero. FinalizeActionForTooth records each snap part's previous used count in
 * MyProcessorUsedBackup before marking it, and UndoAction restores those counts from that shared
 * dictionary. Both dispose paths clear the same dictionary.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalConfig;
using DentalNesting;
using DentalServices;
using DentalHelperLib;

namespace DentalProcessors
{
    /// <summary>
    /// Processor to design the screw hole.
    /// </summary>
    public class ScrewHoleDesignProcessor : IProcessor
    {
        /// <summary>
        /// Holds, for each part this processor marked as used, the used count for this processor
        /// type as it was before the first mark, so UndoAction can put it back; every access locks
        /// on the dictionary itself.
        /// </summary>
        private readonly Dictionary<ToothPart, int> MyProcessorUsedBackup;

        #region Constructor

        public ScrewHoleDesignProcessor()
        {
            // Created before the try block, so the field is already set if the settings below
            // throw and the catch path runs.
            MyProcessorUsedBackup = new Dictionary<ToothPart, int>();

            // If any setting below throws, the base class disposal runs first and the original
            // exception is then rethrown unchanged.
            try
            {
                // The control is named by its fully qualified type name as a plain string, so
                // renaming that control class does not update this value.
                ControlTypeName = "DentalProcessorControls.ScrewHoleDesignProcessorControl";

                // Select the overall default settings of the base class Processor and IProcessor
                this.MultithreadAction = true;

                this.JawMovementAllowed = false;

                // Same module number as the first argument of the licence check in
                // GetForbiddenParts.
                m_DongleModuleID = 2;
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        #endregion Constructor

        #region Multitasking

        private void DisposeManagedDirectly()
        {
            // Managed and unmanaged disposal do the same work here: both only clear
            // MyProcessorUsedBackup.
            DisposeUnmanagedFromAnyThread();
        }

        protected override void Dispose(bool disposing)
        {
            // Both branches clear the backup, and the finally blocks make sure base.Dispose still
            // runs if clearing throws.
            if (disposing)
            {
                try
                {
                    DisposeManagedDirectly();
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
                    DisposeUnmanagedFromAnyThread();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }

        }
        #endregion Multitasking

        #region IProcessor members

        /// <summary>
        /// Gibt die Teile zurück, die die Anwendung des Processors auf einen Zahn verhindern.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // CheckState works as a small state machine: 0 means not yet checked, 1 means a check
            // is in progress, 2 means it passed. The state is set to 1 before the synchronous
            // check, so a concurrent caller gets every part forbidden instead of starting a second
            // check. After a failed check the state stays 1, so every later call also returns All.
            if (DongleLicensing.CheckState == 0)
            {
                DongleLicensing.CheckState = 1;
                if (!DongleLicensing.DongleActivatorCheckSyncT(2, 0))
                {
                    DongleLicensing.OnDongleCheckFailed();
                    return ToothPartTypeCollection.All;
                }

                DongleLicensing.CheckState = 2;
            }
            else if (DongleLicensing.CheckState == 1) // Die Funktion wurde gerade im anderen Thread ausgeführt
            {
                return ToothPartTypeCollection.All;
            }

            // Once the check has passed, a tooth with an abutment bottom, an abutment coping top
            // or any merged part is excluded.
            return new ToothPartTypeCollection(ToothPartType.AxisAbutmentBottom, ToothPartType.AbutmentCopingTop).Join(ToothPartTypeCollection.MergedParts);
        }

        /// <summary>
        /// Gibt die Teile zurück, die erforderlich sind, damit der Processor dem Zahn hinzugefügt werden kann.
        /// </summary>
        /// <returns>Required Parts</returns>
        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.AnatomicWaxup,
                ToothPartType.ReducedPart,
                ToothPartType.AnatomicPart
                );
        }

        /// <summary>
		/// Gibt die Teile zurück, die verändert werden, wenn der Processor auf einen Zahn angewandt wird.
		/// </summary>
		/// <returns>Modified Parts</returns>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.ScrewHoleEditInterface,
                ToothPartType.MinThicknessMarker
                );
        }

        /// <summary>
		/// Gibt die Bauparameter zurück, die verändert werden, wenn der Processor auf einen Zahn angewandt wird.
		/// </summary>
		/// <returns>Modified Parameters</returns>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            return new ConstructionParamCollection(
                ConstructionParam.ScrewOffsetFromInsertionDirection,
                ConstructionParam.AttachmentMinThickness,
                ConstructionParam.NoScrewHoleDesign,
                ConstructionParam.ScrewHoleDesignMode,
                ConstructionParam.Separated_Coping_and_Cover_Screw_Holes
                );
        }

        /// <summary>
        /// Returns the teeth of the list tryTeeth where the processor is applicable.
        /// Within priority the priority of the processor [0..IProcessor.HighPriority] is stored.
        /// </summary>
        /// <param name="tryTeeth">The Teeth passed to this function.</param>
        /// <param name="priority">Returns the processor's priority advice</param>
        /// <returns>Returns the Teeth Where the Processor is applicable.</returns>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            // The base result is refined below. Whenever that list is non-empty, the priority the
            // base set is replaced by HighPriority or 0.
            var result = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (result != null && result.Count > 0)
            {
                // Holds teeth in a virtual gingiva context that have neither an implant grip
                // prosthesis nor an abutment part; only these are passed to
                // MergePartsToWaxupProcessor further down.
                var applicableTeethWithoutParts = new List<Tooth>();
                // A single kept tooth that still needs the design is enough to give the whole
                // processor high priority.
                bool shouldAdjust = false;
                for (int i = 0; i < result.Count; i++)
                {
                    var tempTooth = result[i];

                    // NaN is treated throughout as "no design mode set".
                    var screwHoleDesignMode = tempTooth.GetConstructionParam(ConstructionParam.ScrewHoleDesignMode, false);

                    ToothPart currentSnapPart = null;
                    // The tooth snaps to its reduced part, or failing that its anatomic part
                    // (waxups first in both cases), when it has no reduced thimble crown and any
                    // one of four things holds: either thimble setting is off, the mode is
                    // positive, or no pre-reduced thimble crown is loaded. Otherwise it snaps to
                    // the thimble crown. It gets no snap part at all if the disable setting is on
                    // and no edit interface exists yet, and such a tooth is removed at 555.
                    if (tempTooth[ToothPartType.ReducedThimbleCrown] == null &&
                        (!DentalData.Config.ApplicationSettings.ThimbleCrownDisableScrewChannelEditInterface ||
                        !DentalData.Config.ApplicationSettings.ThimbleCrownDisableScrewChannelEditInterfaceInAllCases ||
                        (!double.IsNaN(screwHoleDesignMode) && screwHoleDesignMode > 0) || LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(tempTooth) == null))
                    {
                        currentSnapPart = tempTooth.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                        if (currentSnapPart == null)
                        {
                            currentSnapPart = tempTooth.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                        }
                    }
                    else
                    {
                        currentSnapPart = tempTooth[ToothPartType.ThimbleCrown];
                        if (DentalData.Config.ApplicationSettings.ThimbleCrownDisableScrewChannelEditInterface && tempTooth[ToothPartType.ScrewHoleEditInterface] == null)
                        {
                            currentSnapPart = null;
                        }
                    }

                    var screwHoleChannelEditInterface = tempTooth[ToothPartType.ScrewHoleEditInterface] as DentalProcessors.ScrewHoleEditInterface;

                    bool dontInvokeThisProcessorWithoutParts = false;
                    bool dontInvokeUpOnThimbleCrownAndOnTeethWithProcessorsUsed = false;
                    bool forceInvoke = false;

                    // The mode rules apply only while the tooth has no edit interface yet and a
                    // nonzero mode is set.
                    if (screwHoleChannelEditInterface == null && !double.IsNaN(screwHoleDesignMode) && screwHoleDesignMode != 0)
                    {
                        try
                        {
                            // The cast truncates the fractional part, for example 2.7 becomes the
                            // enum member with value 2.
                            DentalData.ScrewHoleDesignMode screwMode = (DentalData.ScrewHoleDesignMode)screwHoleDesignMode;

                            switch (screwMode)
                            {
                                case ScrewHoleDesignMode.Parallel_Cylindrical:
                                case ScrewHoleDesignMode.Parallel_Conical:
                                    // Parallel modes are handled at 534: the tooth counts as
                                    // needing the design and skips the remaining checks.
                                    dontInvokeUpOnThimbleCrownAndOnTeethWithProcessorsUsed = true;
                                    break;

                                default:
                                    // NaN compares false with <= 0, so an unset maximum goes to
                                    // the else branch. When this condition is true, the tooth is
                                    // removed from the result at 555.
                                    if (screwMode == ScrewHoleDesignMode.SeparatedModels_of_Copying_Cylinders || tempTooth.GetConstructionParamMaximumOrNaN(ConstructionParam.NoScrewHoleDesign) <= 0)
                                    {
                                        dontInvokeThisProcessorWithoutParts = true;
                                    }
                                    else
                                    {
                                        // Since this branch needs a nonzero, non-NaN mode, the
                                        // second test only holds for a negative mode. For example,
                                        // mode -1 with NoScrewHoleDesign 0 sets forceInvoke.
                                        if (screwMode == ScrewHoleDesignMode.Automatic || (tempTooth.GetConstructionParam(ConstructionParam.NoScrewHoleDesign, false) <= 0 && screwHoleDesignMode <= 0))
                                        {
                                            forceInvoke = true;
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any flags set before the exception keep their values, and the tooth
                            // is still evaluated below.
                            ErrorReporting.HandleException(new Exception("Invalid ScrewHoleDesignMode " + screwHoleDesignMode, ex), true);
                        }
                    }

                    if (currentSnapPart != null && !dontInvokeThisProcessorWithoutParts)
                    {
                        // Only teeth whose design mode is Combined or higher, or that carry a
                        // virtual gingiva part, become merge candidates.
                        if (VirtualGingivaDesignHelper.GetDesignMode(tempTooth) >= DesignMode.Combined || tempTooth[ToothPartType.VirtualGingiva] != null)
                        {
                            if (tempTooth[ToothPartType.ImplantGripProsthesis] == null && tempTooth[ToothPartType.ImplantAbutment] == null)
                            {
                                bool toothWhoseScrewHoleEditInterfaceIsNotApplicableInteractively = false;

                                if (DentalData.Config.ApplicationSettings.ThimbleCrownAllowScrewChannelEditInterfaceInNonThimbleTeethThatHaveToBeMergedInSubstructure)
                                {
                                    ToothPart bridgePart = tempTooth[ToothPartType.BridgePart];
                                    if (bridgePart != null)
                                    {
                                        foreach (Tooth thimbleCrownTooth in bridgePart.Teeth)
                                        {
                                            // The && binds tighter than ||, so a bridge tooth
                                            // disqualifies this tooth if it has a thimble crown,
                                            // or if it has TransitionReverseEdge above 1 together
                                            // with a loaded pre-reduced thimble crown.
                                            if (thimbleCrownTooth[ToothPartType.ThimbleCrown] != null || thimbleCrownTooth.GetConstructionParamAsInteger(ConstructionParam.TransitionReverseEdge, 0) > 1 && LoadToothmodelProcessor.GetPrereducedThimbleCrownIfLoaded(thimbleCrownTooth) != null)
                                            {
                                                toothWhoseScrewHoleEditInterfaceIsNotApplicableInteractively = true;
                                            }
                                        }
                                    }
                                    
                                }

                                if (!toothWhoseScrewHoleEditInterfaceIsNotApplicableInteractively)
                                {
                                    applicableTeethWithoutParts.Add(tempTooth);
                                }

                            }
                        }

                        // A missing or empty interface in a parallel mode always needs the design,
                        // and the tooth stays in the result.
                        if ((screwHoleChannelEditInterface == null || screwHoleChannelEditInterface.TriangleCount == 0) && dontInvokeUpOnThimbleCrownAndOnTeethWithProcessorsUsed)
                        {
                            shouldAdjust = true;
                            continue;
                        }

                        if (screwHoleChannelEditInterface == null)
                        {
                            // GetProcessorsUsed reads the marks set in FinalizeActionForTooth, so
                            // a snap part this processor has already handled does not raise the
                            // priority again. A thimble crown snap part or forceInvoke also leaves
                            // shouldAdjust unchanged.
                            if (!currentSnapPart.GetProcessorsUsed(GetType()) && currentSnapPart.PartType != ToothPartType.ThimbleCrown && !forceInvoke)
                            {
                                shouldAdjust = true;
                            }
                        }
                        else if (screwHoleChannelEditInterface.TriangleCount == 0 || screwHoleChannelEditInterface.DoesScrewHoleEditInterfaceNeedUpdateAfterScrewAngulationChange)
                        {
                            //the screw hole direction has been changed by the user
                            shouldAdjust = true;
                        }
                    }
                    else
                    {
                        // Stepping i back keeps the loop on the element that has just shifted into
                        // slot i.
                        result.RemoveAt(i);
                        i--;
                    }
                }

                // If the merge processor finds any of the candidates applicable with a positive
                // priority, this processor drops to priority 0 so that merging comes first.
                if (shouldAdjust && applicableTeethWithoutParts.Count > 0)
                {
                    // The temporary processor is only queried and is disposed when the using block
                    // ends.
                    using (var mergePartsProcessor = new MergePartsToWaxupProcessor())
                    {
                        int mergePartsPriority = 0;
                        var mergePartsApplicableTeeth = mergePartsProcessor.GetApplicableTeeth(applicableTeethWithoutParts, ref mergePartsPriority);
                        if (mergePartsApplicableTeeth != null && mergePartsApplicableTeeth.Count > 0)
                        {
                            shouldAdjust = mergePartsPriority > 0 ? false : shouldAdjust;
                        }
                    }
                }

                if (shouldAdjust)
                {
                    // Priority is all-or-nothing: HighPriority or 0, whatever the base returned.
                    priority = HighPriority;
                }
                else
                {
                    priority = 0;
                }

                if (DentalData.Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged &&
                    DentalData.Config.ApplicationSettings.MergePartsSubStructureLikeAbutmentsOnlyFirst &&
                    result != null && result.Count > 0 && priority > 0)
                {
                    // A null wizard flag counts as false.
                    bool? calculateForWizard = CalculateApplicableTeethForWizard;
                    // With both merge-first settings on, the wizard calculation also holds this
                    // processor back while merging is still pending for the abutment itself on any
                    // tooth of the first result tooth's jaw.
                    if (calculateForWizard.GetValueOrDefault(false) && AllowSuprastructureProcessor.AreTeethWhereMergePartsIsStillPendingForAbutmentItself(result[0].Jaw.Teeth))
                    {
                        priority = 0;
                    }
                }

                return result;
            }
            // A null or empty base result is returned unchanged, with the priority the base set.
            return result;
        }

        /// <summary>
        /// Returns true if the processor can be applied to the tooth t. tryTeeth represents a list of teeth,
        /// for which it is checked if the processor can be applied to it.
        /// If the return value is null this means that the processor needs to inspect tryTeeth.
        /// toothPriority is a IN/OUT parameter. In most cases it can be left unchanged.
        /// If a processor knows each of his applicable teeth lets him be applied before other processors,
        /// it is possible to set toothPriority to ScrewHoleDesignProcessor.HighPriority.
        /// </summary>
        /// <param name="t">Tooth</param>
        /// <param name="tryTeeth">Teeth</param>
        /// <param name="toothPriority">Priority</param>
        /// <returns>Returns true if the processor can be applied to the tooth t. tryTeeth represents a list of teeth, for which it is checked if the processor can be applied to it. If the return value is null this means that the processor needs to inspect tryTeeth. </returns>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            // These rejections run before the base check, so the base never sees implant-free
            // teeth, custom abutments, partial dentures, implant abutments, veneering or removable
            // frameworks, or teeth lacking a reduced waxup or any anatomic or reduced part.
            if (t.ImplantType == ImplantType.CustomAbutment || t.ImplantType == ImplantType.None)
            {
                return false;
            }

            if (t.ReconstructionType == ReconstructionType.PartialDenture || t.ImplantType == ImplantType.ImplantAbutment)
            {
                return false;
            }

            if (t.ReconstructionType == ReconstructionType.VeneeringType || t.ReconstructionType == ReconstructionType.Removable_Framework)
            {
                return false;
            }

            if (t[ToothPartType.ReducedWaxup] == null)
            {
                return false;
            }


            if (t.GetPartByType(ToothPartTypeCollection.AnatomicParts) == null && t.GetPartByType(ToothPartTypeCollection.ReducedParts) == null)
            {
                return false;
            }

            bool? result = base.IsApplicableTooth(t, tryTeeth, ref toothPriority);

            // A null base result (meaning "inspect the list") counts as applicable here. Thimble
            // crown teeth get tooth priority 0 but stay applicable.
            if ((result ?? true) && t[ToothPartType.ThimbleCrown] != null)
            {
                toothPriority = 0;
            }

            // A tooth with an edit interface and no merged part is accepted even if the base said
            // no; a priority set to 0 at 642 still applies.
            if (t[ToothPartType.ScrewHoleEditInterface] != null && t.GetPartByType(ToothPartTypeCollection.MergedParts) == null)
            {
                return true;
            }

            return result;
        }

        #endregion IProcessor members

        #region Prepare Process

        /// <summary>
        /// Stores the prepare action call for logging purposes
        /// </summary>
        public override void PrepareAction()
        {
            // Only logs the call; no tooth is prepared here.
            LogPrepareActionCall();
        }
        #endregion

        #region Multithreading

        /// <summary>
        /// Clears the backup of the processor usage counts.
        /// </summary>
        void DisposeUnmanagedFromAnyThread()
        {
            // Reached from both dispose paths; the lock used by the other methods is not taken
            // here.
            MyProcessorUsedBackup.Clear();
        }

        /// <summary>
        /// Re-snaps an existing edit interface to the surface when the modified part has the same
        /// type as its current snap part, or when it has no snap part. Null arguments or a tooth
        /// without an interface do nothing.
        /// </summary>
        public static void ApplyScrewHoleDesignIfNeeded(Tooth t, ToothPart partThatWasModified)
        {
            if (t != null && partThatWasModified != null)
            {
                ScrewHoleEditInterface screwHoleEditInterface = t[ToothPartType.ScrewHoleEditInterface] as ScrewHoleEditInterface;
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
        /// Will be invoked after processor was executed, but before the result is pasted into the tooth.
        /// Change the teeth here e.g. undo the effects of ApplyForTooth function which affect the teeth.
        /// </summary>
        /// <param name="t">The tooth you are acting upon.</param>
        public override void FinalizeActionForTooth(Tooth t)
        {
            if (t != null)
            {
                // The lock serializes access to the shared backup, since the constructor enables
                // multithreaded action.
                lock (MyProcessorUsedBackup)
                {
                    // The same three snap candidates used in GetApplicableTeeth are marked, so
                    // later applicability checks treat them as already handled.
                    ToothPart currentSnapPart = t.GetPartByType(ToothPartTypeCollection.ReducedPartsWaxupsFirst);
                    if (currentSnapPart != null)
                    {
                        // Only the first count per part is stored, so repeated finalize calls keep
                        // the count seen before this processor first marked it.
                        if (!MyProcessorUsedBackup.ContainsKey(currentSnapPart))
                        {
                            MyProcessorUsedBackup[currentSnapPart] = currentSnapPart.GetProcessorsUsedCount(GetType());
                        }
                        currentSnapPart.SetProcessorsUsed(GetType());
                    }

                    currentSnapPart = t.GetPartByType(ToothPartTypeCollection.AnatomicPartsWaxupsFirst);
                    if (currentSnapPart != null)
                    {
                        if (!MyProcessorUsedBackup.ContainsKey(currentSnapPart))
                        {
                            MyProcessorUsedBackup[currentSnapPart] = currentSnapPart.GetProcessorsUsedCount(GetType());
                        }
                        currentSnapPart.SetProcessorsUsed(GetType());
                    }

                    currentSnapPart = t[ToothPartType.ThimbleCrown];
                    if (currentSnapPart != null)
                    {
                        if (!MyProcessorUsedBackup.ContainsKey(currentSnapPart))
                        {
                            MyProcessorUsedBackup[currentSnapPart] = currentSnapPart.GetProcessorsUsedCount(GetType());
                        }
                        currentSnapPart.SetProcessorsUsed(GetType());
                    }

                }

                // The edit interface is marked but not backed up, so UndoAction does not restore
                // its mark.
                ToothPart screwPart = t[ToothPartType.ScrewHoleEditInterface];
                if (screwPart != null)
                {
                    screwPart.SetProcessorsUsed(GetType());
                }
                // The old marker is removed and a new one is built, with the processor's recorded
                // exception passed to the maker.
                t.RemovePartByType(ToothPartType.MinThicknessMarker);
                MinThicknessMarkerMaker.MakeMarker(t, base.ProcessorException);
            }
        }

        /// <summary>
        /// Will be invoked if the user selects the undo function
        /// </summary>
        public override void UndoAction()
        {
            lock (MyProcessorUsedBackup)
            {
                try
                {
                    // A count of 0 or less means the part had no mark from this processor before,
                    // so the mark is cleared; otherwise the earlier count is written back. Parts
                    // whose viewer object has been disposed are skipped.
                    foreach (ToothPart part in MyProcessorUsedBackup.Keys)
                    {
                        if (part.IsDisposedViewerObject)
                        {
                            continue;
                        }

                        int userCount = MyProcessorUsedBackup[part];
                        if (userCount <= 0)
                        {
                            part.ClearProcessorsUsed(GetType());
                        }
                        else
                        {
                            part.SetProcessorsUsedCount(GetType(), userCount);
                        }

                    }
                }
                finally
                {
                    // Cleared even if restoring throws, so a second undo restores nothing.
                    MyProcessorUsedBackup.Clear();
                }
            }
            // The base undo runs after the lock has been released.
            base.UndoAction();
        }

        #endregion Multithreading
    }
}
