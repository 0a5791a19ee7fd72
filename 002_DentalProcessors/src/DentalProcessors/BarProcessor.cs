/*
 * Defines the bar design step for a dental restoration: which tooth parts it reads, which it
 * changes directly or indirectly, and which parts or reconstruction types rule it out.
 * GetApplicableTeeth screens each candidate tooth for a usable pillar or reconstruction-line part
 * and works out the priority the step is offered with. For bar designs in the wizard workflow it
 * asks a lazily created MergePartsToWaxupProcessor first. Bar edit interfaces are gathered from
 * the BAR parts of the applicable teeth. FinalizeAction removes pillar parts and temporary
 * attachments from them. Attachments kept back for cancel survive removal until DestructorHelper
 * disposes any that no tooth still holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using static DentalData.Config;
using DentalBaseDotNet;
using DentalServices;
using DentalHelperLib;
using DentalProcessors.Models.Interface;

#pragma warning disable 649, 0169, CA1416

namespace DentalProcessors
{
    public partial class BarProcessor : IProcessor
    {
        #region (Fields)

        public DefinePlaneInSpaceInformation m_DefinePlaneInSpaceInformationOcclusal = null;

        /// <summary>
        /// Created in the constructor and disposed in DestructorHelper.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation = null;
        public BarLibrary barLibrary = null;

        public double m_resolution = 0.2;
        /// <summary>
        /// Created on first need in GetApplicableTeeth to test the wizard workflow, then reused by
        /// later calls until DestructorHelper disposes it.
        /// </summary>
        protected MergePartsToWaxupProcessor m_MergePartsToWaxupProcessorForCheckingWorkflow;

        protected readonly List<Tooth> _ApplicableTeethWithBarInterfacesAfterPrepareAction = new List<Tooth>();
        protected bool? _InvalidBridgeConnectorFlagsForBarQuestion;
        #endregion

        public BarProcessor()
        {
            // If any assignment below throws, the finally block still runs base disposal, so a
            // half-built processor does not stay undisposed.
            bool constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.BarProcessorControl";

                ModifiesOnlyOnePart = false;

                this.MultithreadAction = false;

                // The same value is passed to the dongle check in GetForbiddenReconstructionType.
                m_DongleModuleID = 8;

                m_resolution = 0.2;
                m_UndoRedoControlInformation = new UndoRedoControlInformation();
                JawMovementAllowed = false;

                constructed = true;
            }
            finally
            {
                if (!constructed) { base.Dispose(true); }
            }
        }

        #region "Destructor"
        /// <summary>
        /// Explicit disposal and finalization both run DestructorHelper. Base disposal sits in a
        /// finally block, so it runs with the matching flag even if the helper throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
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
                    DestructorHelper();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManagedResources()
        {
            DestructorHelper();
        }

        private void DestructorHelper()
        {
            if (m_UndoRedoControlInformation != null) { m_UndoRedoControlInformation.Dispose(); }
            m_UndoRedoControlInformation = null;

            barLibrary = null;

            // Backed-up attachments still held by a tooth (Teeth.Count above zero) are left to
            // that tooth. Only detached, not yet disposed ones are disposed here.
            if (_OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel != null)
            {
                foreach (ToothPart tp in _OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel)
                {
                    if (!tp.IsDisposedViewerObject && tp.Teeth.Count == 0) { tp?.Dispose(); }
                }
            }
            _OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel = null;

            m_MergePartsToWaxupProcessorForCheckingWorkflow?.Dispose();
            m_MergePartsToWaxupProcessorForCheckingWorkflow = null;
        }
        #endregion
        #region (Properties)

        /// <summary>
        /// Names every construction parameter the bar step may change: attachment and resolution
        /// settings, plus the bar thickness, side settings, top and bottom distance limits,
        /// undercut and split-at-end parameters.
        /// </summary>
        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            List<ConstructionParam> constParam = new List<ConstructionParam>();
            constParam.Add(ConstructionParam.ATTACHMENTS);
            constParam.Add(ConstructionParam.RESOLUTION);

            constParam.Add(ConstructionParam.BAR_MIN_THICKNESS);
            constParam.Add(ConstructionParam.BAR_SETTINGS_OCCL);
            constParam.Add(ConstructionParam.BAR_SETTINGS_BUCCAL);
            constParam.Add(ConstructionParam.BAR_SETTINGS_LINGUAL);
            constParam.Add(ConstructionParam.BAR_TOP_DISTANCE_MIN);
            constParam.Add(ConstructionParam.BAR_BOTTOM_DISTANCE_MIN);
            constParam.Add(ConstructionParam.BAR_TOP_DISTANCE_MAX);
            constParam.Add(ConstructionParam.BAR_BOTTOM_DISTANCE);
            constParam.Add(ConstructionParam.BAR_TOP_BOTTOM_DIFFERENCE);
            constParam.Add(ConstructionParam.BAR_UNDERCUTS_APPLY);

            constParam.Add(ConstructionParam.BAR_TO_BE_SPLIT_ON_PROCESSOR_END);

            return new ConstructionParamCollection(constParam.ToArray());
        }

        /// <summary>
        /// Parts written directly: attachments, the three bar variants and every part type in
        /// BarAttachedParts.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            var l = new ToothPartTypeCollection(
                            ToothPartType.ATTACHMENT, ToothPartType.BAR, ToothPartType.BAR_TRANSPARENT,
                            ToothPartType.BAR_NEGATIVE);
            l = l.Join(ToothPartTypeCollection.BarAttachedParts);
            // GC.KeepAlive keeps the processor reachable until the return, so a finalizer cannot
            // run DestructorHelper while the method is still using the instance.
            GC.KeepAlive(this);
            return l;
        }

        /// <summary>
        /// Parts that change as a consequence of the bar step, such as merged and static
        /// constructions, partial waxup phases, temporary attachments and ceramic pontics.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection(
                            ToothPartType.MERGED_CONSTRUCTION, ToothPartType.STATIC_CONSTRUCTION,
                            ToothPartType.MERGED_BRIDGE_STRUCTURE_WITH_ATTACHMENT_AREA, ToothPartType.STATIC_BRIDGE_WITH_PREPARATION_MARGINS,
                            ToothPartType.WAXUP_PARTIAL_PHASE1_WHITE, ToothPartType.WAXUP_PARTIAL_PHASE2,
                            ToothPartType.WAXUP_PARTIAL_PHASE1_BLUE, ToothPartType.MERGED_CONSTRUCTION_TREATMENT_ONLY,
                            ToothPartType.ATTACHMENTS_TEMP,
                            ToothPartType.PONTIC_CERAMIC);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            // Bottom parts are accepted only when either bottom-related setting is on. The blue
            // and white first-phase waxups need both pillarless bar design and waxup bottoms to be
            // allowed.
            ToothPartTypeCollection l = new ToothPartTypeCollection(ToothPartType.INLAY_ONLAY, ToothPartType.WAXUP_PARTIAL_PHASE1_GREEN, ToothPartType.MERGED_BRIDGE, ToothPartType.MERGED_BRIDGE_WITH_PREPARATION_MARGINS, ToothPartType.WAXUP_PARTIAL_CROWN, ToothPartType.CROWN);
            l = l.Join(ToothPartTypeCollection.Pontics);
            if (ApplicationSettings.WaxupBottomAllowOnBarDesign || ApplicationSettings.BarDesignAlreadyAllowWithToothBottomsOnly)
            {
                l.Add(ToothPartType.WAXUP_PARTIAL_BOTTOM);
                l.Add(ToothPartType.CROWN_BOTTOM);
            }
            if (ApplicationSettings.BarDesignWithoutPillarTeeth && ApplicationSettings.WaxupBottomAllowOnBarDesign)
            {
                l.Add(ToothPartType.WAXUP_PARTIAL_PHASE1_BLUE);
                l.Add(ToothPartType.WAXUP_PARTIAL_PHASE1_WHITE);
            }
            GC.KeepAlive(this);
            return l;
        }

        /// <summary>
        /// Picks the anatomic shape in order of preference: partial waxup crown, then static
        /// bridge, then crown. Returns null when the tooth has none of them.
        /// </summary>
        public ToothPart GetAnatomicPart(Tooth t)
        {
            if (t == null) { return null; }
            var part = t[ToothPartType.WAXUP_PARTIAL_CROWN];
            if (part == null) { part = t[ToothPartType.STATIC_BRIDGE]; }
            if (part == null) { part = t[ToothPartType.CROWN]; }
            GC.KeepAlive(this);
            return part;
        }

        public ToothPart GetPillarPart(Tooth t)
        {
            if (t == null) { return null; }
            ToothPart part = GetPartForInput(t);
            // A non-crown input part is the pillar itself. When the input is a crown, or there is
            // no input, the code falls through to the bottom-part lookup below.
            if (part != null && part.PartType != ToothPartType.CROWN)
            {
                // an anatomic or pontic input part is a single crown and cannot serve as pillar
                if (ToothPartTypeCollection.WaxupsAnatomicFirstIncludingMerged.Contains(part.PartType) || ToothPartTypeCollection.Pontics.Contains(part.PartType)) { GC.KeepAlive(this); return null; }
                else return part;
            }

            // fall back on bar design pillar if no other can be used
            part = null;
            if (part == null)
            {
                // Fallback order: partial waxup bottom first, then the static bridge structure
                // with attachment area. Returns null if neither exists.
                part = t[ToothPartType.WAXUP_PARTIAL_BOTTOM];
                if (part == null) { part = t[ToothPartType.STATIC_BRIDGE_STRUCTURE_WITH_ATTACHMENT_AREA]; }
            }
            GC.KeepAlive(this);
            return part;
        }
        #endregion

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            // When the dongle check fails, every reconstruction type is forbidden and the step is
            // never offered.
            if (!Module1.DongleActivatorCheckSyncT(8, 0))
            {
                return ReconstructionTypeCollection.All;
            }

            GC.KeepAlive(this);
            return null; //keine verbotenen reconstruction lines
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Unless bar design is allowed for any reconstruction type, a bridge holder surface
            // also blocks the step, on top of merged bridges or waxups.
            if (!ApplicationSettings.BarDesignModeForAnyReconstructionTypeAllowed) { 
                ToothPartTypeCollection l = new ToothPartTypeCollection(ToothPartType.BRIDGE_HOLDER_SURFACE); l = l.Join(ToothPartTypeCollection.MergedBridgesOrWaxups); GC.KeepAlive(this); return l; } 
            else { ToothPartTypeCollection l = ToothPartTypeCollection.MergedBridgesOrWaxups; GC.KeepAlive(this); return l; }
        }
        #region (Methods)

        /// <summary>
        /// Pillar parts are removed from every bar interface before the temporary attachment part
        /// of each applicable tooth is removed and disposed.
        /// </summary>
        public override void FinalizeAction()
        {
            foreach (BarEditInterface barEditInterface in this.BarEditInterfaces)
            {
                // This removes all pillar parts from being displayed afterwards.
                barEditInterface.IsEditEnabled = false;
                barEditInterface.RemovePillarParts();
            }
            ;
            foreach (Tooth t in ApplicableTeeth)
            {
                if (t[ToothPartType.ATTACHMENTS_TEMP] != null) { t[ToothPartType.ATTACHMENTS_TEMP].RemovePart(); t[ToothPartType.ATTACHMENTS_TEMP].Dispose(); };
            };
            GC.KeepAlive(this);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> localAaplicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // if base.GetApplicableTeeth returns null, we cannot return null because it will break the processor manager interface in terms of allowance indication, so return an empty list

            if (localAaplicableTeeth == null) { return new List<Tooth>(); }
                  
            foreach (Tooth t in tryTeeth)
            {
                // Adds crown-on-merged teeth from the try list that the base method left out, as
                // long as they carry no forbidden part and are not already in the list.
                if (!ReconstructionTypeCollection.HealthyToothOrPreviouslyReconstructedTooth.Contains(t.ReconstructionType) && t.ReconstructionType == ReconstructionType.CROWN_ON_MERGED && t.GetPartByType(this.GetForbiddenParts()) == null && !(localAaplicableTeeth.Contains(t))) { localAaplicableTeeth.Add(t); }
            }

            List<Tooth> accordingBarPriorityTeeth = null;
            int localPriority = 0;

            // Priority starts at zero and ends as the highest per-tooth priority. Any branch below
            // that sets it back to zero only holds if no later tooth raises it again.
            priority = 0;

            int pillarTeethCount = 0;
            int commonReconstructionLineTeethCount = 0;
            int i = 0;
            // Teeth without an input part are skipped but stay in the list. Each
            // RemoveAt(teethIndex--) steps the index back, so the element that moves into the
            // freed slot is still checked.
            for (int teethIndex = 0; teethIndex < localAaplicableTeeth.Count; teethIndex++)
            {
                Tooth currentCheckedTooth = localAaplicableTeeth[teethIndex];
                int currentToothPriority = 0;
                ToothPart inputToothPart = this.GetPartForInput(currentCheckedTooth);
                if (inputToothPart == null)
                {
                    continue;
                }
                int easyHigherPriority = HighPriority;
                bool hasWhiteWaxupPart = currentCheckedTooth[ToothPartType.WAXUP_PARTIAL_PHASE1_WHITE] != null;
                
                // A bottom-only input expected as plain structure earns no priority boost, unless
                // a white waxup exists and waxup bottoms are allowed.
                if (ApplicationSettings.WaxupBottomAllowOnBarDesign || ApplicationSettings.BarDesignAlreadyAllowWithToothBottomsOnly)
                {
                    // 72494 - offer bar design to tooth, also if waxup contains the bottom and design is being applied to the tooth bottom.
                    if (inputToothPart.PartType == ToothPartType.WAXUP_PARTIAL_BOTTOM || inputToothPart.PartType == ToothPartType.CROWN_BOTTOM)
                    {
                        if (!hasWhiteWaxupPart || !ApplicationSettings.WaxupBottomAllowOnBarDesign)
                        {
                            //if the input part is the bottom, we do not want to give a higher priority because the input structure is expected to be only the bottom and no pillar
                            easyHigherPriority = 0;
                            priority = 0;
                        }
                    }
                }                

                // Implant teeth need a crown bottom for IMPLANT and a partial waxup bottom for the
                // other types. IMPLANT_ABUTMENT also needs a merged bridge with margins and a
                // crown bottom. Teeth that pass count as pillars.
                if (currentCheckedTooth.ImplantType != 0 && currentCheckedTooth.ImplantType != ImplantType.NONE)
                {
                    if (currentCheckedTooth.ImplantType == ImplantType.IMPLANT)
                    {
                        if (currentCheckedTooth[ToothPartType.CROWN_BOTTOM] == null)
                        {
                            localAaplicableTeeth.RemoveAt(teethIndex--);
                            continue;
                        }
                    }
                    else if (currentCheckedTooth[ToothPartType.WAXUP_PARTIAL_BOTTOM] == null)
                    {
                        localAaplicableTeeth.RemoveAt(teethIndex--);
                        continue;
                    }
                    if (currentCheckedTooth.ImplantType == ImplantType.IMPLANT_ABUTMENT)
                    {
                        if (currentCheckedTooth[ToothPartType.MERGED_BRIDGE_WITH_PREPARATION_MARGINS] == null || currentCheckedTooth[ToothPartType.CROWN_BOTTOM] == null)
                        {
                            localAaplicableTeeth.RemoveAt(teethIndex--);
                            continue;
                        }
                    }
                    pillarTeethCount++;
                }
                else
                {
                    // A natural tooth with no crown type or crown, static bridge, abutment or
                    // adapted part is dropped, unless pillarless bar design and waxup bottoms are
                    // both enabled.
                    if (currentCheckedTooth.ReconstructionType != ReconstructionType.CROWN && 
                        currentCheckedTooth[ToothPartType.CROWN] == null && 
                        currentCheckedTooth[ToothPartType.STATIC_BRIDGE] == null && 
                        currentCheckedTooth[ToothPartType.ABUTMENT] == null &&
                        currentCheckedTooth.GetPartByType(ToothPartTypeCollection.Adapted) == null)
                    {
                        if (!ApplicationSettings.BarDesignWithoutPillarTeeth || !ApplicationSettings.WaxupBottomAllowOnBarDesign || GetPartForInput(currentCheckedTooth) == null)
                        {
                            localAaplicableTeeth.RemoveAt(teethIndex--);
                            continue;
                        }
                    }

                    if (currentCheckedTooth.ReconstructionType == ReconstructionType.CROWN_ON_MERGED)
                    {
                        // With a crown bottom, an input other than inlay/onlay, merged bridge with
                        // margins or green waxup zeroes the priority. One of those three that is
                        // not an adapted type removes the tooth. Otherwise the tooth counts as a
                        // pillar.
                        if (currentCheckedTooth[ToothPartType.CROWN_BOTTOM] != null)
                        {
                            if (inputToothPart.PartType != ToothPartType.INLAY_ONLAY &&
                                inputToothPart.PartType != ToothPartType.MERGED_BRIDGE_WITH_PREPARATION_MARGINS &&
                                inputToothPart.PartType != ToothPartType.WAXUP_PARTIAL_PHASE1_GREEN)
                            {
                                priority = 0;
                            }
                            else if (!ToothPartTypeCollection.Adapted.Contains(inputToothPart.PartType))
                            {
                                localAaplicableTeeth.RemoveAt(teethIndex--);
                                continue;
                            }
                            pillarTeethCount++;
                        }
                    }
                    else if (currentCheckedTooth[ToothPartType.CROWN_BOTTOM] != null)
                    {
                        // Any other tooth with a crown bottom is a pillar. For onlay-like
                        // reconstruction types the priority is zeroed unless the input is the
                        // inlay/onlay part.
                        if (currentCheckedTooth.ReconstructionType == ReconstructionType.ONLAY_OF_INLAY_OR_ONLAY_OF_ONLAY ||
                            currentCheckedTooth.ReconstructionType == ReconstructionType.FULL_LAY ||
                            currentCheckedTooth.ReconstructionType == ReconstructionType.ONLAY)
                        {
                            if (inputToothPart.PartType != ToothPartType.INLAY_ONLAY)
                            {
                                priority = 0;
                            }
                        }
                        pillarTeethCount++;
                    }
                }
                bool hasAttachment = currentCheckedTooth[ToothPartType.ATTACHMENT] != null;
                // Crown-on-merged and merged-bridge pontic teeth belong to the common
                // reconstruction line. They raise the priority only while no attachment is on them
                // yet.
                if (currentCheckedTooth.ReconstructionType == ReconstructionType.CROWN_ON_MERGED)
                {
                    commonReconstructionLineTeethCount++;

                    if (!hasAttachment) { currentToothPriority = easyHigherPriority; }
                }
                else if (currentCheckedTooth.ReconstructionType == ReconstructionType.PONTIC_OF_MERGED_BRIDGE)
                {
                    commonReconstructionLineTeethCount++;

                    if (!hasAttachment) { currentToothPriority = easyHigherPriority; }
                }
                else if (BarDesignHelper.IsBarDesignAllowed(currentCheckedTooth))
                {
                    if (BarDesignHelper.IsBarDesignInWizard(currentCheckedTooth))
                    {
                        if (m_MergePartsToWaxupProcessorForCheckingWorkflow == null) { m_MergePartsToWaxupProcessorForCheckingWorkflow = new MergePartsToWaxupProcessor(); }

                        // Built once per call. The try teeth are asked first; if that gives no
                        // teeth or no positive priority, the screened local list is tried. A null
                        // answer becomes an empty list so the checks below need no null test.
                        if (accordingBarPriorityTeeth == null) {
                            accordingBarPriorityTeeth = m_MergePartsToWaxupProcessorForCheckingWorkflow.GetApplicableTeeth(tryTeeth, ref localPriority);
                            if (accordingBarPriorityTeeth == null || accordingBarPriorityTeeth.Count == 0 || localPriority <= 0) { accordingBarPriorityTeeth = m_MergePartsToWaxupProcessorForCheckingWorkflow.GetApplicableTeeth(localAaplicableTeeth, ref localPriority); }

                            if (accordingBarPriorityTeeth == null) { 
                                accordingBarPriorityTeeth = new List<Tooth>(); 
                            }
                        }

                        // When the merge-to-waxup step claims the teeth with positive priority,
                        // the tooth only increments i. Otherwise it joins the common line with the
                        // wizard priority setting, or HighPriority, unless it already has an
                        // attachment.
                        if (accordingBarPriorityTeeth.Count != 0 && localPriority > 0)
                        {
                            i++;
                        }
                        else
                        {
                            commonReconstructionLineTeethCount++;
                            currentToothPriority = hasAttachment ? 0 : 
                                (ApplicationSettings.BarDesignModeForAnyReconstructionTypeWizardPriority ?? easyHigherPriority);
                        }                        
                    }
                    else
                    {
                        i++;
                    }
                }
                if (priority < currentToothPriority)
                {
                    priority = currentToothPriority;
                }
            }

            // With pillars present: any common-line tooth returns the list with the computed
            // priority. With none, i decides: zero gives an empty result, anything else gives the
            // list at priority zero.
            if (pillarTeethCount != 0)
            {
                if (commonReconstructionLineTeethCount != 0)
                {
                    return localAaplicableTeeth;
                }

                if (i == 0)
                {
                    return new List<Tooth>();
                }

                priority = 0;

                return localAaplicableTeeth;
            }

            // Without pillars, the step is offered only in pillarless mode. Any implant tooth, or
            // a natural tooth that is neither crown-on-merged nor a pontic type, rejects the whole
            // set. Pontic teeth without bar design allowed are left out.
            if (ApplicationSettings.BarDesignWithoutPillarTeeth &&
                (commonReconstructionLineTeethCount > 0 || i > 0))
            {
                // we add teeth along with an eventual waxup part but without becoming a pillar part
                List<Tooth> applicableTeeth = new List<Tooth>();
                for (int teethIndex = 0; teethIndex < localAaplicableTeeth.Count; teethIndex++)
                {
                    Tooth currentTooth = localAaplicableTeeth[teethIndex];
                    if (currentTooth.ImplantType == ImplantType.NONE)
                    {
                        if (currentTooth.ReconstructionType != ReconstructionType.CROWN_ON_MERGED &&
                            !ReconstructionTypeCollection.PonticsOrWaxupPontic.Contains(currentTooth.ReconstructionType))
                        {
                            return new List<Tooth>();
                        }
                        if (currentTooth.ReconstructionType == ReconstructionType.CROWN_ON_MERGED || BarDesignHelper.IsBarDesignAllowed(currentTooth))
                        {
                            applicableTeeth.Add(currentTooth);
                        }
                    }
                    else
                    {
                        return new List<Tooth>();
                    }
                }
                localAaplicableTeeth = applicableTeeth;

                // The entry test guarantees common-line teeth or i above zero, so the priority is
                // zeroed only when there are no common-line teeth.
                if (commonReconstructionLineTeethCount > 0 || i <= 0)
                {
                    return localAaplicableTeeth;
                }
                priority = 0;

                return localAaplicableTeeth;
            }
            else
            {
                return new List<Tooth>();
            }
        }

        public BarEditInterface BarEditInterfaceCurrentOrNull
        {
            // Returns the first interface flagged as the last UI bar interface, or null.
            get { foreach (BarEditInterface barEditInterface in this.BarEditInterfaces) { if (barEditInterface.IsLastUIBarInterface) { GC.KeepAlive(this); return barEditInterface; } } return null; }
        }

        public BarEditInterface BarEditInterfaceCurrentOrFirst
        {
            // Falls back to the first collected interface. BarEditInterfaces always builds a new
            // list, so only an empty list yields null here.
            get { BarEditInterface result = BarEditInterfaceCurrentOrNull; if (result != null) { return result; } if (this.BarEditInterfaces != null && this.BarEditInterfaces.Count > 0) { BarEditInterface result_1 = this.BarEditInterfaces[0]; GC.KeepAlive(this); return result_1; } GC.KeepAlive(this); return null; }
        }

        public List<BarEditInterface> BarEditInterfaceCurrentOrAll
        {
            get
            {
                // Returns just the current interface when one is flagged, otherwise every
                // collected interface.
                BarEditInterface BarEditInterfaceCurrentOrNull = this.BarEditInterfaceCurrentOrNull;
                if (BarEditInterfaceCurrentOrNull == null)
                {
                    return this.BarEditInterfaces;
                }
                List<BarEditInterface> list = new List<BarEditInterface>();
                list.Add(BarEditInterfaceCurrentOrNull);
                GC.KeepAlive(this);
                return list;
            }
        }

        public List<BarEditInterface> BarEditInterfaces
        {
            get
            {
                // One bar can span several teeth, so duplicates are dropped. Interfaces keep the
                // order of the first tooth they appear on.
                List<BarEditInterface> list = new List<BarEditInterface>();
                foreach (Tooth t in ApplicableTeeth)
                {
                    BarEditInterface barEditInterface = t[ToothPartType.BAR] as BarEditInterface;
                    if (barEditInterface != null && !list.Contains(barEditInterface))
                    {
                        list.Add(barEditInterface);
                    }
                }
                GC.KeepAlive(this);
                return list;
            }
        }

        #region (Backup for Cancel)

        // feature to restore formerly deleted attachments upon cancel processing at the end
        protected List<ToothPart> _OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel = null;

        /// <summary>
        /// Returns false only for a live part held in the cancel backup, so it stays available to
        /// restore. Every other part, including null, may be removed.
        /// </summary>
        public bool AllowRemovePartFromToothBackup(ToothPart tp)
        {
            if (tp != null && !tp.IsDisposedViewerObject && _OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel != null && _OldAttachmentsInSceneThatShouldNotBeDisposedRightNowDueToBackupCancel.Contains(tp)) { GC.KeepAlive(this); return false; } return true;
        }
        #endregion

        #region Helpers        
        public static bool IsSplitDentureBar(ToothPart tp) { return BarDesignHelper.IsSplitDentureBar(tp); }
        public static bool BarSplitDentureGeometryModeIgnoresPillars(BarSplitDentureGeometryMode m)
        {
            // NotOverridden is first replaced by the default mode from the settings. Pillars are
            // ignored when the bar shape is ignored, when the global setting says so, or for
            // either shape-with-attachments mode.
            if (m == BarSplitDentureGeometryMode.NotOverridden) { m = (BarSplitDentureGeometryMode)ApplicationSettings.BarSplitDentureDesignGeometryModeDefault; } return BarSplitDentureGeometryModeIgnoresBarShape(m) || ApplicationSettings.BarSplitDentureAlwaysIgnoreBarPillars || m == BarSplitDentureGeometryMode.ReplicatePillarsWaxupAsBarShapeWithAttachments || m == BarSplitDentureGeometryMode.ReplicatePillarsOriginalAsBarShapeWithAttachments;
        }
        /// <summary>
        /// Only ReplicatePillarsOriginalAsAttachments ignores the bar shape. With it, pillars and
        /// attachments are also reported as ignored, because it is not one of the two modes that
        /// keep attachments.
        /// </summary>
        public static bool BarSplitDentureGeometryModeIgnoresBarShape(BarSplitDentureGeometryMode m) { if (m == BarSplitDentureGeometryMode.NotOverridden) { m = (BarSplitDentureGeometryMode)ApplicationSettings.BarSplitDentureDesignGeometryModeDefault; } return m == BarSplitDentureGeometryMode.ReplicatePillarsOriginalAsAttachments; }
        public static bool BarSplitDentureGeometryModeIgnoresAttachments(BarSplitDentureGeometryMode m) { if (m == BarSplitDentureGeometryMode.NotOverridden) { m = (BarSplitDentureGeometryMode)ApplicationSettings.BarSplitDentureDesignGeometryModeDefault; } return !(m == BarSplitDentureGeometryMode.ReplicatePillarsOriginalAsBarShapeWithAttachments || m == BarSplitDentureGeometryMode.ReplicatePillarsWaxupAsBarShapeWithAttachments); }
        public static FeatureLabel BarSplitDentureTopSurfaceFeatureLabel { get { return FeatureLabel.FULLMOUTH_BRIDGE_HOLDER; } }
        public static FeatureLabel BarSplitDentureBottomSurfaceFeatureLabel { get { return FeatureLabel.SPLIT_BAR_DENTURE_INTERNAL_SURFACE; } }
        #endregion
        #endregion
    }

}
