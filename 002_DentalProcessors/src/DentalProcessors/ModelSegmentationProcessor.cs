/*
 * Decides which jaw's teeth the model segmentation step works on and what priority to report for
 * them. It also holds the state its control works with: the cut controller, the jaw scans, the
 * base plate and pin parts, and the parts that must not be cut. GetApplicableTeeth splits the base
 * result by jaw and drops a jaw with a tooth not done by the model implant step or lacking its
 * required gingiva parts. It then
 * returns the first jaw whose first tooth still has no model builder results, trying upper first
 * unless only the lower jaw has reconstructions. Cut methods forward to _cutController, and
 * TreatAsStump and GetActivePartsToNotCut both read PreparationsAsStumps from
 * m_modelBuilderSettings to decide which prepared teeth keep their parts.
 */
namespace DentalProcessors
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using DentalBase;
    using DentalBaseDotNet;
    using DentalData;
    using DentalHelperLib;
    using DentalNesting;
    using DentalProcessors.Models.Interface;
    using System.Drawing;

    public partial class ModelSegmentationProcessor : IProcessor
    {
        /// <summary>
        /// Sets defaults inside a try whose finally calls base.Dispose(true) when constructed was never
        /// set, so a throw from any assignment disposes the base before the exception leaves the
        /// constructor.
        /// </summary>
        public ModelSegmentationProcessor()
        {
            m_lowerJawImplantCSGCurves = null;
            m_upperJawImplantCSGCurves = null;
            // constructed becomes true only after the last assignment, which makes it the marker the
            // finally block tests.
            var constructed = false;
            try
            {
                ControlTypeName = "DentalProcessorControls.ModelSegmentationProcessorControl";
                JawMovementAllowed = false;
                this.m_DongleModuleID = 0x12;
                this.pin_selection_backup = IntPtr.Zero;
                this.m_modelBuilderSettings = null;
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

        private void ReleaseResources()
        {
            // Both Dispose paths reach aykh: through this method when disposing, directly when
            // finalizing.
            aykh();
        }

        public override ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.OnPositions, ReconstructionType.FullRestoration, ReconstructionType.Onlays, ReconstructionType.Inlays);
        }

        /// <summary>
        /// Works from the base result and narrows it to a single jaw. The out priority is
        /// HighPriority or 0 when a jaw is chosen by its missing results, 0 in the single-jaw
        /// fallback, and left as the base set it when an empty list comes back.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicable_teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // A null or empty base result is passed straight through, and priority keeps whatever
            // the base assigned.
            if ((applicable_teeth != null) && (applicable_teeth.Count != 0))
            {
                Jaw jaw = tryTeeth[0].Jaw;
                var modelBuilderSettings = jaw.ModelBuilderSettings;
                // Only plated-type settings go on, and a null alignment_is_invalid counts as valid
                // through GetValueOrDefault. Any other setting returns an empty list even when the
                // base found teeth.
                if ((modelBuilderSettings != null) && ((!modelBuilderSettings.alignment_is_invalid.GetValueOrDefault()) && modelBuilderSettings.IsPlatedType))
                {
                    List<Tooth> upper_applicable_teeth = new List<Tooth>();
                    List<Tooth> lowerr_applicable_teeth = new List<Tooth>();
                    var enumerator = applicable_teeth.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var tooth = enumerator.Current;
                        var isUpper = tooth.IsUpper;
                        // A tooth whose IsUpper is null goes into neither list, so it can never be
                        // returned from here.
                        if (isUpper.HasValue)
                        {
                            if (tooth.IsUpper.Value)
                            {
                                upper_applicable_teeth.Add(tooth);
                            }
                            else
                            {
                                lowerr_applicable_teeth.Add(tooth);
                            }
                        }
                    }
                    if (upper_applicable_teeth.Count != 0)
                    {
                        // Every upper tooth must be done by ModelImplantProcessor and have its
                        // gingiva shape parts; one that is not empties the list.
                        foreach (Tooth up_tooth in jaw.UpperTeeth)
                        {
                            if (ModelImplantProcessor.DoneOnTooth(up_tooth))
                            {
                                if (!ModelImplantProcessor.RequiredGingivaShapePartsPresent(up_tooth))
                                {
                                    upper_applicable_teeth = new List<Tooth>();
                                    break;
                                }
                                continue;
                            }
                            upper_applicable_teeth = new List<Tooth>();
                            break;
                        }
                    }
                    if (lowerr_applicable_teeth.Count != 0)
                    {
                        // The same check as for the upper jaw, applied to the lower teeth.
                        foreach (Tooth lower_tooth in jaw.LowerTeeth)
                        {
                            if (ModelImplantProcessor.DoneOnTooth(lower_tooth))
                            {
                                if (!ModelImplantProcessor.RequiredGingivaShapePartsPresent(lower_tooth))
                                {
                                    lowerr_applicable_teeth = new List<Tooth>();
                                    break;
                                }
                                continue;
                            }
                            lowerr_applicable_teeth = new List<Tooth>();
                            break;
                        }
                    }
                    // Picks the order in which jaws are tried: lower first only when the upper jaw
                    // has no reconstructions and the lower jaw has some, otherwise upper first. A
                    // jaw is chosen only if its first applicable tooth has no ModelBuilderResults
                    // part yet.
                    if (!jaw.HasReconstructionsInUpperJaw && jaw.HasReconstructionsInLowerJaw)
                    {
                        if (lowerr_applicable_teeth.Count > 0)
                        {
                            if (lowerr_applicable_teeth[0].GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null)
                            {
                                // Starts at HighPriority and drops to 0 unless
                                // ModelBuildingRequired is explicitly true; a null value counts as
                                // not required.
                                priority = HighPriority;
                                var modelBuildingRequired = jaw.ModelBuildingRequired;
                                if (!(modelBuildingRequired.HasValue && modelBuildingRequired.GetValueOrDefault()))
                                {
                                    priority = 0;
                                }
                                // The GC.KeepAlive calls throughout only keep this instance
                                // reachable until that point; they do not affect the returned list
                                // or priority.
                                GC.KeepAlive(this);
                                return lowerr_applicable_teeth;
                            }
                        }
                        if ((upper_applicable_teeth.Count > 0) && (upper_applicable_teeth[0].GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null))
                        {
                            priority = HighPriority;
                            var modelBuildingRequired = jaw.ModelBuildingRequired;
                            if (!(modelBuildingRequired.HasValue && modelBuildingRequired.GetValueOrDefault()))
                            {
                                priority = 0;
                            }
                            GC.KeepAlive(this);
                            return upper_applicable_teeth;
                        }
                    }
                    else
                    {
                        if (upper_applicable_teeth.Count > 0)
                        {
                            if (upper_applicable_teeth[0].GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null)
                            {
                                priority = HighPriority;
                                var modelBuildingRequired = jaw.ModelBuildingRequired;
                                if (!(modelBuildingRequired.HasValue && modelBuildingRequired.GetValueOrDefault()))
                                {
                                    priority = 0;
                                }
                                GC.KeepAlive(this);
                                return upper_applicable_teeth;
                            }
                        }
                        if (lowerr_applicable_teeth.Count > 0)
                        {
                            if (lowerr_applicable_teeth[0].GetPartByType(ToothPartTypeCollection.ModelBuilderResults) == null)
                            {
                                priority = HighPriority;
                                var modelBuildingRequired = jaw.ModelBuildingRequired;
                                if (!(modelBuildingRequired.HasValue && modelBuildingRequired.GetValueOrDefault()))
                                {
                                    priority = 0;
                                }
                                GC.KeepAlive(this);
                                return lowerr_applicable_teeth;
                            }
                        }
                    }
                    // Reached when no jaw was chosen above, for example because both first teeth
                    // already have results. Exactly one non-empty jaw is returned with priority 0.
                    // Example: upper list has one tooth with results and lower list is empty, so
                    // the upper list comes back with priority 0. When both lists are non-empty or
                    // both empty, an empty list is returned.
                    if ((upper_applicable_teeth.Count > 0) && (lowerr_applicable_teeth.Count == 0))
                    {
                        priority = 0;
                        GC.KeepAlive(this);
                        return upper_applicable_teeth;
                    }
                    if ((lowerr_applicable_teeth.Count > 0) && (upper_applicable_teeth.Count == 0))
                    {
                        priority = 0;
                        GC.KeepAlive(this);
                        return lowerr_applicable_teeth;
                    }
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
            GC.KeepAlive(this);
            return applicable_teeth;
        }

        /// <summary>
        /// Uses the jaw side of the first applicable tooth, treating a null IsUpper as upper. It
        /// reruns GetApplicableTeeth over all of that side's teeth, discards the priority, and
        /// registers each returned tooth through AddPossiblyApplicableTooth.
        /// </summary>
        public void AddPossiblyApplicableTeeth()
        {
            // With no applicable teeth there is no side to choose, so nothing is added.
            if (ApplicableTeeth.Count < 1)
            {
                GC.KeepAlive(this);
            }
            else
            {
                var applicable_tooth = ApplicableTeeth[0];
                var isUpper = applicable_tooth.IsUpper;
                List<Tooth> teeth;
                if (isUpper.GetValueOrDefault(true))
                {
                    teeth = applicable_tooth.Jaw.UpperTeeth;
                }
                else
                {
                    teeth = applicable_tooth.Jaw.LowerTeeth;
                }
                var priority = 0;
                var applicable_teeth_to_add = GetApplicableTeeth(teeth, ref priority);
                foreach (Tooth add_tooth in applicable_teeth_to_add)
                {
                    AddPossiblyApplicableTooth(add_tooth);
                }
            }
        }

        public override ToothPartTypeCollection GetRequiredParts()
        {
            return new ToothPartTypeCollection(ToothPartType.JawScanFine);
        }

        public override ToothPartTypeCollection GetInputParts()
        {
            var ret = ToothPartTypeCollection.ModelBuilderInputParts;
            GC.KeepAlive(this);
            return ret;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        {
            var ret = ConstructionParamCollection.ModelBuilderParams;
            GC.KeepAlive(this);
            return ret;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            var ret = ToothPartTypeCollection.ModelBuilderResults;
            GC.KeepAlive(this);
            return ret;
        }

        public override void UndoAction()
        {
            // The printer preset is restored before the base undo runs.
            RestoreSelectedPrinterPreset();
            base.UndoAction();
        }

        /// <summary>
        /// Requires _cutController to be set; only ClearCuts and RemoveHCut check it for null. The
        /// same holds for RemoveCut, ContainsCut and SetOuterCut.
        /// </summary>
        public void SetCut(int tooth1, int tooth2)
        {
            _cutController.SetCut(tooth1, tooth2);
            GC.KeepAlive(this);
        }

        public void RemoveCut(int tooth1, int tooth2)
        {
            _cutController.RemoveCut(tooth1, tooth2);
            GC.KeepAlive(this);
        }

        public void ClearCuts()
        {
            // With no cut controller, clearing does nothing instead of failing.
            if (_cutController != null)
            {
                _cutController.ClearCuts();
            }
            GC.KeepAlive(this);
        }

        public void RemoveHCut(int tooth)
        {
            if (_cutController != null)
            {
                _cutController.RemoveHCut(tooth);
            }

            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ContainsCut(int tooth0, int tooth1)
        {
            var ret = _cutController.ContainsCut(tooth0, tooth1);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Resets every part in m_partsToNotCut to its type's default color and opacity, which
        /// requires that list to be non-null.
        /// </summary>
        public void Undo_validity_visualization()
        {
            var cutsinside_part_enumerator = m_partsToNotCut.GetEnumerator();
            while (cutsinside_part_enumerator.MoveNext())
            {
                var part = cutsinside_part_enumerator.Current;
                part.SetColorAndOpacityByType();
            }

            GC.KeepAlive(this);
        }

        public void SetOuterCut(int minNotMissingToothExtendedNumber, int maxNotMissingToothExtendedNumber, [MarshalAs(UnmanagedType.U1)] bool setMaxCut)
        {
            // The jaw scans are passed along, so the outer cut is placed against the current
            // m_jaw_scans.
            _cutController.SetOuterCut(minNotMissingToothExtendedNumber,
              maxNotMissingToothExtendedNumber,
              setMaxCut,
              m_jaw_scans);
            GC.KeepAlive(this);
        }

        public ToothPartTypeCollection GetVisiblePartTypes()
        {
            // Combines the model builder input and helper parts with five more part types.
            var ret = ToothPartTypeCollection.ModelBuilderInputParts.Join(ToothPartTypeCollection.ModelBuilderHelperParts).Join(ToothPartType.ApplicationSite).Join(ToothPartType.ModelBuilderPreparation).Join(ToothPartType.StockPreparationCoronaFreeBase).Join(ToothPartType.ModelBuilderBasePlateFixationPins).Join(ToothPartType.ModelImplantBasePlateFixationPins);
            GC.KeepAlive(this);
            return ret;
        }

        public bool WorkOnLowerJaw
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_workingOnLowerJaw;
            }
        }

        public bool AreAllCutsValid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_all_cuts_are_valid;
            }
        }

        public List<Tooth> ApplicableTeethForCurrentJaw
        {
            get
            {
                return m_applicableTeethForCurrentJaw;
            }
        }

        public AsyncOperationWatchDog WatchDog
        {
            get
            {
                return m_WatchDog;
            }
        }

        public JawCutPlacementController CutController
        {
            get
            {
                return _cutController;
            }
        }

        /// <summary>
        /// Attaches the first jaw scan and the base plate part to the tooth, and the pins part only
        /// when one exists. m_jaw_scans must hold at least one entry, and a null tooth adds
        /// nothing.
        /// </summary>
        public void MakeApplicable(Tooth t)
        {
            if (t != null)
            {
                t.AddPart(m_jaw_scans[0]);
                t.AddPart(m_base_plate_tp);
                var base_plate_pins_part = m_base_plate_pins_tp;
                if (base_plate_pins_part != null)
                {
                    t.AddPart(base_plate_pins_part);
                }
            }
            GC.KeepAlive(this);
        }

        public List<ModelBuilderSettings.ModelImplantBoundaries> LowerJawImplantCSGCurves
        {
            get
            {
                return m_lowerJawImplantCSGCurves;
            }
        }

        public List<ModelBuilderSettings.ModelImplantBoundaries> UpperJawImplantCSGCurves
        {
            get
            {
                return m_upperJawImplantCSGCurves;
            }
        }

        public bool ModelExists
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_modelExists;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                m_modelExists = value;
            }
        }

        public override bool? GetAutoAcceptOnWizardClose()
        {
            // Always returns a value, so closing the wizard accepts the step exactly when
            // ModelExists is true.
            var ret = new bool?(ModelExists);
            return ret;
        }

        public override void GetFavoredDisfavoredNextProcessors(out Type favoredProcessor, out Type disfavoredProcessor, List<IIProcessor> lastProcessors)
        {
            // The choice is fixed and does not depend on lastProcessors.
            favoredProcessor = typeof(SelectNextStepProcessor);
            disfavoredProcessor = typeof(MergePartsProcessor);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// True only when the tooth has an application site and its number is in PreparationsAsStumps.
        /// Example: with the list [11, 21], tooth 21 with that part gives true, tooth 12 gives
        /// false, and tooth 21 without the part gives false. m_modelBuilderSettings must be set
        /// whenever such a part exists.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool TreatAsStump(Tooth t)
        {
            if ((t != null) && (t[ToothPartType.ApplicationSite] != null))
            {
                var preparationsAsStumps = m_modelBuilderSettings.PreparationsAsStumps;
                if ((preparationsAsStumps != null) && preparationsAsStumps.Contains(t.ToothNumber))
                {
                    return true;
                }

                GC.KeepAlive(this);
                return false;
            }

            GC.KeepAlive(this);
            return false;
        }

        /// <summary>
        /// Application sites are kept only when their tooth number is listed in PreparationsAsStumps;
        /// every other part in m_partsToNotCut is always kept.
        /// </summary>
        internal List<ToothPart> GetActivePartsToNotCut()
        {
            var ret = new List<ToothPart>();
            List<int> treat_preps_as_stumps = null;
            // The stump list is read only when a first jaw scan with a jaw exists. Otherwise it
            // stays null, and every application site is left out of the result.
            if ((m_jaw_scans != null) && (m_jaw_scans.Count != 0) && (m_jaw_scans[0].Jaw != null))
            {
                treat_preps_as_stumps = m_modelBuilderSettings.PreparationsAsStumps;
            }

            var parts_enumerator = m_partsToNotCut.GetEnumerator();
            while (parts_enumerator.MoveNext())
            {
                var part = parts_enumerator.Current;
                if (part.PartType == ToothPartType.ApplicationSite)
                {
                    if ((treat_preps_as_stumps != null) && treat_preps_as_stumps.Contains(part.Tooth.ToothNumber))
                    {
                        ret.Add(part);
                    }
                }
                else
                {
                    ret.Add(part);
                }
            }

            GC.KeepAlive(this);
            return ret;
        }

        #region Compatibility for Models OLD SEGMENTATION
        /// <summary>
        /// Maps the V2 base plate to the mixed one as soon as any tooth has a part of one of the types
        /// from TypesThatResultInMixedPlate. Any other type, or null teeth, is returned unchanged, and
        /// an empty list of teeth also leaves the V2 plate unchanged.
        /// </summary>
        internal static ToothPartType AdjustModelPartTypeToMixed(ToothPartType partType, List<Tooth> teeth)
        {
            if ((partType == ToothPartType.ModelBuilderBasePlateV2) && (teeth != null))
            {
                var modelResults_parts = TypesThatResultInMixedPlate();
                var jaw_tooth_enumerator = teeth.GetEnumerator();
                while (jaw_tooth_enumerator.MoveNext())
                {
                    var jaw_tooth = jaw_tooth_enumerator.Current;
                    if (jaw_tooth.GetPartByType(modelResults_parts) != null)
                    {
                        return ToothPartType.ModelBuilderBasePlateMixed;
                    }
                }
            }

            return partType;
        }

        internal static ToothPartTypeCollection TypesThatResultInMixedPlate()
        {
            // A new collection is built on every call, so callers may join onto it without
            // affecting others.
            var modelResults_parts = new ToothPartTypeCollection(ToothPartType.ModelBuilderPreparation, ToothPartType.ModelBuilderAntagonistTeeth, ToothPartType.ModelBuilderBaseStructurePinsOnlyMargin, ToothPartType.ModelBuilderBaseStructure);
            return modelResults_parts;
        }
        #endregion

        #region Dispose Parent Classes
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // On the finalizer path, the return inside the try still runs the finally, so
            // base.Dispose(false) follows aykh even if aykh throws.
            if (!disposing)
            {
                try
                {
                    aykh();
                    return;
                }
                finally
                {
                    base.Dispose(false);
                }
            }

            try
            {
                // The finally makes base.Dispose(true) run even when releasing this class's
                // resources throws.
                ReleaseResources();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        #endregion
        internal static float m_rectangleSize = 10f;
        internal static float m_rotationControlRadius = 0.03f;
        private bool m_modelExists;
        internal AsyncOperationWatchDog m_WatchDog;
        /// <summary>
        /// Parts that cuts must avoid; GetActivePartsToNotCut filters its application sites through
        /// the stump settings.
        /// </summary>
        internal List<ToothPart> m_partsToNotCut;
        internal Dictionary<int, ViewerObject> m_marginMeshs;
        internal List<ModelBuilderSettings.ModelImplantBoundaries> m_lowerJawImplantCSGCurves;
        internal List<ModelBuilderSettings.ModelImplantBoundaries> m_upperJawImplantCSGCurves;
        internal bool m_all_cuts_are_valid;
        internal ToothPart m_base_plate_tp;
        internal ToothPart m_base_plate_pins_tp;
        /// <summary>
        /// Entry 0 is the scan attached by MakeApplicable, and its Jaw decides whether the stump
        /// list is consulted.
        /// </summary>
        internal List<ToothPart> m_jaw_scans;
        internal bool m_workingOnLowerJaw;
        internal List<Tooth> m_applicableTeethForCurrentJaw;
        internal ModelBuilderSettings m_modelBuilderSettings;
        internal bool _specialCaseUpperJawOnly;
        internal Matrix4 _specialCaseUpperJawOnlyRotation;
        internal Color pinsNotSelectedColor;
        internal Color pinsForcedEnabledColor;
        internal Color pinsSelectedColor;
        internal Color pinsDisabledColor;
        /// <summary>
        /// Starts as IntPtr.Zero in the constructor.
        /// </summary>
        internal IntPtr pin_selection_backup;
        internal ModelSegmentationCutController _cutController;
    }
}
