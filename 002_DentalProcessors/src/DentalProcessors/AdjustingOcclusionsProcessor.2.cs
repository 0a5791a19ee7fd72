/*
 * Configures and gates a processor that adapts restoration parts of teeth to their antagonists,
 * statically and dynamically, and to their mesial and distal neighbors. Per-part distance
 * overrides are keyed by the part's viewer object ID and take precedence over the teeth's
 * construction parameters when desired distances are read; the Apply methods copy them into those
 * parameters. Eligibility starts in GetPartToModify, which an attached freeform processor can
 * narrow, then passes the approximal part-type check and the occlusion and neighbor executability
 * checks that GetApplicableTeeth combines. Around each adaptation, PreparareAdaptationBackup and
 * FinishAdaptationBackup share m_LastActionWasApproximal to refresh parts when the run switches
 * between approximal and non-approximal mode, store backups, handle minimum thickness and trigger
 * redraws.
 */
namespace DentalProcessors
{
    public partial class AdjustingOcclusionsProcessor : DentalHelperLib.IProcessor, IAdjustingOcclusionsProcessor, DentalHelperLib.IProcessorWithWatchDog
    {
        /// <summary>
        /// Stays null until the matching property assigns it, so callers can tell an option that
        /// was never set apart from an explicit false.
        /// </summary>
        private System.Nullable<bool> m_adaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors;
        /// <summary>
        /// Created in the constructor, so it is not null right after construction.
        /// </summary>
        public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation;
        /// <summary>
        /// Held weakly so attaching a freeform processor does not keep it alive; read through
        /// AttachedFreeformProcessorToRestrictPartToModify, which yields null once the target has
        /// been collected.
        /// </summary>
        public System.WeakReference<DentalHelperLib.IProcessor> _AttachedFreeformProcessorToRestrictPartToModify;
        /// <summary>
        /// Null until assigned through NoScandataAdaptationForTheseTeeth; no default list is
        /// created.
        /// </summary>
        private System.Collections.Generic.List<DentalData.Tooth> m_noScandataAdaptationForTheseTeeth;
        /// <summary>
        /// Assigned from outside; GetInputParts looks in it for the mesial and distal ortho
        /// freeform part types, and a null value simply skips that extension.
        /// </summary>
        public DentalData.ToothPartTypeCollection ModifiedPartTypesOfFreeformProcessor;
        private bool m_respectMinThicknessDuringCut;
        private bool m_dontCutBelowBottomBoundary;
        /// <summary>
        /// Passed to the multi-threaded minimum-thickness helpers in FinishAdaptationBackup; null
        /// unless set through WatchDog.
        /// </summary>
        private DentalBaseDotNet.AsyncOperationWatchDog m_watchDog;
        /// <summary>
        /// Part types that IsPossibleApproximalAdaptablePartType accepts without further checks.
        /// Built once in the constructor, so a later change of AdaptApproximalAlwaysAllowReduced
        /// does not affect an existing instance.
        /// </summary>
        private DentalData.ToothPartTypeCollection m_PossibleApproximalAdaptablePartTypesBase;
        /// <summary>
        /// The base set plus TotalProsthesisProstheticTooth: every type the approximal check can
        /// accept when settings and construction parameters are left aside.
        /// </summary>
        private DentalData.ToothPartTypeCollection m_PossibleApproximalAdaptablePartTypesAllPossibleIgnoringSettingsAndConstructionParams;
        
        /// <summary>
        /// ToothPartId - DistanceToAntagonist
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, double> overrideDistanceToAntagonistsForReducedParts;
        /// <summary>
        /// ToothPartId - DistanceToAntagonist
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, double> overrideDistanceToAntagonistsForAnatomicParts;
        /// <summary>
        /// ToothPartId - DistanceToAntagonist
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, double> overrideDistanceToAntagonistsDynamic;
        /// <summary>
        /// ToothPartId - DistanceToNeighbor
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, double> overrideDistanceToNeighbor;
        /// <summary>
        /// Whether restorations on the upper jaw are the ones adapted, kept apart for static and
        /// dynamic occlusion. Both start false and change through setAdaptRestorationsOnUpper,
        /// mostly from the occlusion executability check when it may set state.
        /// </summary>
        private bool adaptRestorationsOnUpperStatic;
        private bool adaptRestorationsOnUpperDynamic;
        /// <summary>
        /// Written only by the occlusion executability check when it may set state; forced to false
        /// whenever the jaw holds ModelTooth parts.
        /// </summary>
        private bool thereAreRestorationsOnBothJaws;
        /// <summary>
        /// Stays 0 until setPullApproximalDepthForCut stores a value.
        /// </summary>
        private double pullApproximalDepthForCut;
        /// <summary>
        /// Set to ActionTypes.Heroic in the constructor; setActionType and getActionType only store
        /// and return it.
        /// </summary>
        private ActionTypes action;
        /// <summary>
        /// Thresholds for cusps 1 to 5, one table per cusp, keyed by tooth number; filled by
        /// setParameters and read by getCuspThreshold, which returns 0 for a missing entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, double> cusp1_threshold;
        private readonly System.Collections.Generic.Dictionary<int, double> cusp2_threshold;
        private readonly System.Collections.Generic.Dictionary<int, double> cusp3_threshold;
        private readonly System.Collections.Generic.Dictionary<int, double> cusp4_threshold;
        private readonly System.Collections.Generic.Dictionary<int, double> cusp5_threshold;
        /// <summary>
        /// Per tooth number, the cusp number stored as requiring occlusion;
        /// getCuspWithRequiredOcclusion returns -1 for a tooth without an entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, int> cusp_withrequiredocclusion;
        
        private readonly System.Collections.Generic.List<int> ReconstructionOnAntagonistUsedForAdaptation;
        /// <summary>
        /// Mode of the last finished adaptation. Null before the first FinishAdaptationBackup; the
        /// null case is read with GetValueOrDefault(wasApproximal), so it counts as matching any
        /// mode and the first run never triggers the mode-switch refresh.
        /// </summary>
        private System.Nullable<bool> m_LastActionWasApproximal;
        /// <summary>
        /// Set by PreparareAdaptationBackup after a mode switch and cleared by
        /// FinishAdaptationBackup when it handles the switch, so backed-up parts are refreshed once
        /// per switch rather than on every preparation.
        /// </summary>
        private bool m_LastActionWasApproximalRefreshDone;
        /// <summary>
        /// Starts at 0 in the constructor; only stored and returned through ExcludedFeatureLabels.
        /// </summary>
        private int m_excludedFeatureLabels;
        private bool m_restrictToMergedPartsOnly;
        /// <summary>
        /// Defaults to true in the constructor, unlike the other boolean options, which start
        /// false.
        /// </summary>
        private bool m_doMillingCompensationForByteSplintInTransientArea;
        private unsafe DentalConstruction.NeighborToothSegmentation* tmpnts;
        private System.Collections.Generic.Dictionary<int, DentalData.Tooth[]> tmpActualTeethToProcess;
        private System.Collections.Generic.Dictionary<DentalData.Tooth, DentalData.ToothPart[]> blockedOutNeighbors;
        private System.Collections.Generic.Dictionary<DentalData.Tooth, DentalBaseDotNet.ViewerObject> extrudedMinThicknessOfNeighs;
        /// <summary>
        /// Null means disk adaptation is off; AdaptToDisks reports whether a list is set, and
        /// _adaptDisksUpper records the jaw passed with it.
        /// </summary>
        private System.Collections.Generic.List<DentalBaseDotNet.DiskCutterEditInterface> _adaptDisks;
        private bool _adaptDisksUpper;
        
        /// <summary>
        /// Sets the defaults and builds both approximal part-type sets. If anything in the try
        /// block throws, flag1 stays false and the finally block disposes the base before the
        /// exception leaves the constructor, so a half-built processor does not keep base
        /// resources.
        /// </summary>
        public AdjustingOcclusionsProcessor()
        {
            this.overrideDistanceToAntagonistsForReducedParts = new System.Collections.Generic.Dictionary<int, double>();
            this.overrideDistanceToAntagonistsForAnatomicParts = new System.Collections.Generic.Dictionary<int, double>();
            this.overrideDistanceToAntagonistsDynamic = new System.Collections.Generic.Dictionary<int, double>();
            this.overrideDistanceToNeighbor = new System.Collections.Generic.Dictionary<int, double>();
            this.cusp1_threshold = new System.Collections.Generic.Dictionary<int, double>();
            this.cusp2_threshold = new System.Collections.Generic.Dictionary<int, double>();
            this.cusp3_threshold = new System.Collections.Generic.Dictionary<int, double>();
            this.cusp4_threshold = new System.Collections.Generic.Dictionary<int, double>();
            this.cusp5_threshold = new System.Collections.Generic.Dictionary<int, double>();
            this.cusp_withrequiredocclusion = new System.Collections.Generic.Dictionary<int, int>();
            this.ReconstructionOnAntagonistUsedForAdaptation = new System.Collections.Generic.List<int>();
            bool flag1 = false;
            try
            {
                // The processor works on a single part per tooth; GetPartToModify picks that part.
                base.ModifiesOnlyOnePart = true;
                this.action = ActionTypes.Heroic;
                this.m_UndoRedoControlInformation = new DentalHelperLib.UndoRedoControlInformation();
                base.JawMovementAllowed = true;
                this.m_excludedFeatureLabels = 0;
                this.m_restrictToMergedPartsOnly = false;
                this.m_doMillingCompensationForByteSplintInTransientArea = true;

                // Types accepted for approximal adaptation in every configuration, before the
                // virtual preparation parts and the setting-dependent types are added.
                var tooTypes = new DentalData.ToothPartType[]
                {
                    DentalData.ToothPartType.Abutment,
                    DentalData.ToothPartType.EndosteaIm,
                    DentalData.ToothPartType.Pillar,
                    DentalData.ToothPartType.PillarBase,
                    DentalData.ToothPartType.Bridge,
                    DentalData.ToothPartType.VeneerCementSpace
                };
                var PossibleApproximalAdaptablePartTypesList = new DentalData.ToothPartTypeCollection(tooTypes);
                PossibleApproximalAdaptablePartTypesList.AddRange(DentalData.ToothPartTypeCollection.VirtualPreparationAdaptedToothModelParts);
                // Read once here. With the setting on, six reduced-style types are added,
                // TemporaryPart and OrthodonticPart among them; otherwise only those two join the
                // set.
                if (DentalData.Config.ApplicationSettings.AdaptApproximalAlwaysAllowReduced)
                {
                    var reducedPartTypes = new DentalData.ToothPartType[]
                    {
                        DentalData.ToothPartType.ReducedModel,
                        DentalData.ToothPartType.ReducedSet,
                        DentalData.ToothPartType.PreparationReduced,
                        DentalData.ToothPartType.VeneerReduced,
                        DentalData.ToothPartType.TemporaryPart,
                        DentalData.ToothPartType.OrthodonticPart
                    };
                    PossibleApproximalAdaptablePartTypesList.AddRange(new DentalData.ToothPartTypeCollection(reducedPartTypes));
                }
                else
                {
                    PossibleApproximalAdaptablePartTypesList.AddRange(new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.TemporaryPart, DentalData.ToothPartType.OrthodonticPart));
                }
                this.m_PossibleApproximalAdaptablePartTypesBase = PossibleApproximalAdaptablePartTypesList;
                // Same list plus TotalProsthesisProstheticTooth, which the base set leaves out
                // because IsPossibleApproximalAdaptablePartType runs extra checks for that type.
                this.m_PossibleApproximalAdaptablePartTypesAllPossibleIgnoringSettingsAndConstructionParams = new DentalData.ToothPartTypeCollection(PossibleApproximalAdaptablePartTypesList, DentalData.ToothPartType.TotalProsthesisProstheticTooth);
                System.GC.KeepAlive(this);
                flag1 = true;
            }
            finally
            {
                // Reached with flag1 false only when the setup above threw.
                if (!flag1)
                {
                    base.Dispose(true);
                }
            }
        }
        
        /// <summary>
        /// Also releases the unmanaged resources, so Dispose(true) frees both kinds through this
        /// single call.
        /// </summary>
        private void DisposeManagedResources()
        {
            this.ReleaseUnmanagedResources();
        }
        
        /// <summary>
        /// Stores or clears the reduced-part antagonist distance for one part, keyed by its viewer
        /// object ID. A null value removes the entry, a repeated value overwrites the earlier one,
        /// and a null part is ignored. Teeth parameters change only when
        /// ApplyOverrideDistanceToAntagonist runs; the getters read the entry directly.
        /// </summary>
        public virtual void OverrideDistanceToAntagonistForReducedParts(DentalData.ToothPart p, double? v)
        {
            if (p != null)
            {
                if (!v.HasValue)
                {
                    this.overrideDistanceToAntagonistsForReducedParts.Remove(p.ViewerObjectID);
                }
                else
                {
                    this.overrideDistanceToAntagonistsForReducedParts[p.ViewerObjectID] = v.Value;
                }
                System.GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Same as the reduced variant, but for the anatomic static distance;
        /// GetDesiredDistanceToAntagonistStatic and the dynamic fallback in
        /// ApplyOverrideDistanceToAntagonist read this table.
        /// </summary>
        public virtual void OverrideDistanceToAntagonistForAnatomicParts(DentalData.ToothPart p, double? v)
        {
            if (p != null)
            {
                if (!v.HasValue)
                {
                    this.overrideDistanceToAntagonistsForAnatomicParts.Remove(p.ViewerObjectID);
                }
                else
                {
                    this.overrideDistanceToAntagonistsForAnatomicParts[p.ViewerObjectID] = v.Value;
                }
                System.GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Same as the reduced variant, but for the dynamic antagonist distance, which
        /// ApplyOverrideDistanceToAntagonist writes into DistanceToAntagonistDynamic.
        /// </summary>
        public virtual void OverrideDistanceToAntagonistDynamic(DentalData.ToothPart p, double? v)
        {
            if (p != null)
            {
                if (!v.HasValue)
                {
                    this.overrideDistanceToAntagonistsDynamic.Remove(p.ViewerObjectID);
                }
                else
                {
                    this.overrideDistanceToAntagonistsDynamic[p.ViewerObjectID] = v.Value;
                }
                System.GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Copies the stored antagonist overrides into the construction parameters of every tooth
        /// covered by each part from GetAllPartsToModify(false). Parts without a matching entry
        /// keep their parameters. The dynamic and static modes use different tables and parameters,
        /// as traced below.
        /// </summary>
        public void ApplyOverrideDistanceToAntagonist([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool @dynamic)
        {
            bool flag = false;
            System.Collections.Generic.List<DentalData.ToothPart>.Enumerator enumerator = this.GetAllPartsToModify(false).GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    DentalData.ToothPart current = enumerator.Current;
                    double num;
                    // Dynamic mode: a dynamic override wins; without one, the anatomic static
                    // override is used as the dynamic distance.
                    if (@dynamic)
                    {
                        if (!this.overrideDistanceToAntagonistsDynamic.TryGetValue(current.ViewerObjectID, out num))
                        {
                            // A part with neither override is left unchanged.
                            if (!this.overrideDistanceToAntagonistsForAnatomicParts.TryGetValue(current.ViewerObjectID, out num))
                            {
                                continue;
                            }
                            // The computed distance is dropped; only the ref flag matters here,
                            // and when the call sets it the part is skipped instead of taking the
                            // anatomic fallback.
                            this.GetDesiredDistanceToAntagonistDynamic(current, ref flag);
                            if (flag)
                            {
                                continue;
                            }
                        }
                        double num2 = num;
                        System.Collections.Generic.List<DentalData.Tooth> teeth = current.Teeth;
                        base.SetCommonParameterForTeeth(teeth, DentalData.ConstructionParam.DistanceToAntagonistDynamic, num2);
                    }
                    else
                    {
                        // Cement-space-file inlays and freeform prosthetic teeth count as special:
                        // they are never treated as reduced, even when their part type is in
                        // ReducedParts, yet they take the reduced override and parameter.
                        bool isSpecialReconstruction = current.Tooth.ReconstructionType == DentalData.ReconstructionType.InlayViaCementSpaceFileImport || current.Tooth.ReconstructionType == DentalData.ReconstructionType.ProstheticToothFreeform;
                        bool isReduced = DentalData.ToothPartTypeCollection.ReducedParts.Contains(current.PartType) && !isSpecialReconstruction;
                        // Plain anatomic parts take the anatomic override into
                        // DistanceToAntagonist; reduced and special parts take the reduced
                        // override into DistanceToAntagonistReduced.
                        if (!isReduced && !isSpecialReconstruction)
                        {
                            if (this.overrideDistanceToAntagonistsForAnatomicParts.TryGetValue(current.ViewerObjectID, out num))
                            {
                                double num5 = num;
                                System.Collections.Generic.List<DentalData.Tooth> teeth3 = current.Teeth;
                                base.SetCommonParameterForTeeth(teeth3, DentalData.ConstructionParam.DistanceToAntagonist, num5);
                            }
                        }
                        else if (this.overrideDistanceToAntagonistsForReducedParts.TryGetValue(current.ViewerObjectID, out num))
                        {
                            double num4 = num;
                            System.Collections.Generic.List<DentalData.Tooth> teeth2 = current.Teeth;
                            base.SetCommonParameterForTeeth(teeth2, DentalData.ConstructionParam.DistanceToAntagonistReduced, num4);
                        }
                    }
                }
                while (enumerator.MoveNext());
            }
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Stores or clears the neighbor distance for one part, with the same null and overwrite
        /// rules as the antagonist overrides.
        /// </summary>
        public virtual void OverrideDistanceToNeighbor(DentalData.ToothPart p, double? v)
        {
            if (p != null)
            {
                if (!v.HasValue)
                {
                    this.overrideDistanceToNeighbor.Remove(p.ViewerObjectID);
                }
                else
                {
                    this.overrideDistanceToNeighbor[p.ViewerObjectID] = v.Value;
                }
                System.GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Copies each stored neighbor override into DistanceToNeighbor of all teeth the part
        /// covers; parts without an entry are left alone.
        /// </summary>
        public void ApplyOverrideDistanceToNeighbor()
        {
            System.Collections.Generic.List<DentalData.ToothPart>.Enumerator enumerator = this.GetAllPartsToModify(false).GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    DentalData.ToothPart current = enumerator.Current;
                    double num;
                    if (this.overrideDistanceToNeighbor.TryGetValue(current.ViewerObjectID, out num))
                    {
                        double num2 = num;
                        System.Collections.Generic.List<DentalData.Tooth> teeth = current.Teeth;
                        base.SetCommonParameterForTeeth(teeth, DentalData.ConstructionParam.DistanceToNeighbor, num2);
                    }
                }
                while (enumerator.MoveNext());
            }
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Resolves the static antagonist distance as a float. An override for the part wins;
        /// otherwise the result is the mean of a per-tooth value over p.Teeth. A null part or a
        /// part without Tooth yields 0.
        /// </summary>
        public virtual float GetDesiredDistanceToAntagonistStatic(DentalData.ToothPart p)
        {
            if (p != null && p.Tooth != null)
            {
                bool isSpecialReconstruction = p.Tooth.ReconstructionType == DentalData.ReconstructionType.InlayViaCementSpaceFileImport || p.Tooth.ReconstructionType == DentalData.ReconstructionType.ProstheticToothFreeform;
                bool isReduced = DentalData.ToothPartTypeCollection.ReducedParts.Contains(p.PartType) && !isSpecialReconstruction;
                float num5;
                // Reduced parts and special reconstructions check the reduced override first.
                if (isReduced || isSpecialReconstruction)
                {
                    if (this.overrideDistanceToAntagonistsForReducedParts.ContainsKey(p.ViewerObjectID))
                    {
                        num5 = (float)this.overrideDistanceToAntagonistsForReducedParts[p.ViewerObjectID];
                        System.GC.KeepAlive(this);
                        return num5;
                    }
                }
                // Anatomic parts and special reconstructions then check the anatomic override, so
                // a special reconstruction without a reduced override falls through to its
                // anatomic one.
                if (!isReduced)
                {
                    if (this.overrideDistanceToAntagonistsForAnatomicParts.ContainsKey(p.ViewerObjectID))
                    {
                        num5 = (float)this.overrideDistanceToAntagonistsForAnatomicParts[p.ViewerObjectID];
                        System.GC.KeepAlive(this);
                        return num5;
                    }
                }
                float num6 = 0f;
                System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator = p.Teeth.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    do
                    {
                        DentalData.Tooth current = enumerator.Current;
                        float num2;
                        // Anatomic parts use DistanceToAntagonist as is.
                        if (!isReduced && !isSpecialReconstruction)
                        {
                            num2 = (float)current.GetConstructionParam(DentalData.ConstructionParam.DistanceToAntagonist, false);
                        }
                        else
                        {
                            float num3;
                            // Reduced parts start from MinimalDistanceToAntagonist, special
                            // reconstructions from DistanceToAntagonist.
                            if (isReduced)
                            {
                                num3 = (float)current.GetConstructionParam(DentalData.ConstructionParam.MinimalDistanceToAntagonist, false);
                            }
                            else
                            {
                                num3 = (float)current.GetConstructionParam(DentalData.ConstructionParam.DistanceToAntagonist, false);
                            }
                            num2 = num3;
                            float num = (float)current.GetConstructionParam(DentalData.ConstructionParam.DistanceToAntagonistReduced, false);
                            // For a reduced part with MinimalDistanceToAntagonist 0.1 and
                            // DistanceToAntagonistReduced 0.3 the tooth contributes 0.3. If one of
                            // the two is NaN, the reduced parameter is used when it is a number
                            // and the minimal value otherwise. A special reconstruction takes the
                            // reduced parameter whenever it is a number.
                            if (isReduced && !float.IsNaN(num) && !float.IsNaN(num3))
                            {
                                num2 = System.Math.Max(num3, num);
                            }
                            else if (!float.IsNaN(num))
                            {
                                num2 = num;
                            }
                        }
                        num6 += num2;
                    }
                    while (enumerator.MoveNext());
                }
                // Mean over the teeth: two teeth contributing 0.3 and 0.5 give 0.4. An empty Teeth
                // list gives 0/0, which is NaN, and a NaN contribution from any tooth also turns
                // the mean into NaN.
                num5 = (float)((double)num6 / (double)p.Teeth.Count);
                System.GC.KeepAlive(this);
                return num5;
            }
            System.GC.KeepAlive(this);
            return 0f;
        }
        
        /// <summary>
        /// Dispatches on the mode; the flag from the dynamic lookup is not passed on to the caller.
        /// </summary>
        public virtual float GetDesiredDistanceToAntagonist(DentalData.ToothPart p, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool @dynamic)
        {
            bool flag1 = default;
            
            float num;
            if (@dynamic)
            {
                num = this.GetDesiredDistanceToAntagonistDynamic(p, ref flag1);
            }
            else
            {
                num = this.GetDesiredDistanceToAntagonistStatic(p);
            }
            return num;
        }
        
        /// <summary>
        /// Returns the neighbor override for the part when one is stored, otherwise the mean of
        /// DistanceToNeighbor over the part's teeth. A null part or a part without Tooth yields 0;
        /// an empty Teeth list yields NaN from the 0/0 division.
        /// </summary>
        public virtual float GetDesiredDistanceToNeighbor(DentalData.ToothPart p)
        {
            float result = 0f;
            if (p != null && p.Tooth != null)
            {
                if (this.overrideDistanceToNeighbor.ContainsKey(p.ViewerObjectID))
                {
                    float num2 = (float)this.overrideDistanceToNeighbor[p.ViewerObjectID];
                    System.GC.KeepAlive(this);
                    return num2;
                }
                System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator = p.Teeth.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    do
                    {
                        float num3 = (float)enumerator.Current.GetConstructionParam(DentalData.ConstructionParam.DistanceToNeighbor, false);
                        result += num3;
                    }
                    while (enumerator.MoveNext());
                }
                float num = (float)((double)result / (double)p.Teeth.Count);
                System.GC.KeepAlive(this);
                return num;
            }
            System.GC.KeepAlive(this);
            return 0f;
        }
        
        /// <summary>
        /// The input set without ModelTooth, so model teeth are never reported as modified;
        /// GetPartToModify also filters an attached freeform processor's parts through this set.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            DentalData.ToothPartTypeCollection result = this.GetInputParts().Minus(DentalData.ToothPartType.ModelTooth);
            System.GC.KeepAlive(this);
            return result;
        }
        
        /// <summary>
        /// The five distance parameters the processor declares as modified; the Apply methods write
        /// four of them, all but MinimalDistanceToAntagonist.
        /// </summary>
        public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters()
        {
            var tooTypes = new DentalData.ConstructionParam[]
            {
                DentalData.ConstructionParam.DistanceToAntagonist,
                DentalData.ConstructionParam.DistanceToAntagonistDynamic,
                DentalData.ConstructionParam.MinimalDistanceToAntagonist,
                DentalData.ConstructionParam.DistanceToNeighbor,
                DentalData.ConstructionParam.DistanceToAntagonistReduced
            };
            return new DentalData.ConstructionParamCollection(tooTypes);
        }
        
        /// <summary>
        /// In restricted mode only merged parts are input. Otherwise the list is the fixed types
        /// plus the virtual preparation parts, optionally extended by the ortho freeform mesial and
        /// distal types below.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            if (this.RestrictToMergedPartsOnly)
            {
                DentalData.ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.MergedParts;
                System.GC.KeepAlive(this);
                return result;
            }

            var tooTypes = new DentalData.ToothPartType[]
            {
                DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformFull,
                DentalData.ToothPartType.ReducedSet,
                DentalData.ToothPartType.PreparationReduced,
                DentalData.ToothPartType.ReducedModel,
                DentalData.ToothPartType.VeneerReduced,
                DentalData.ToothPartType.Abutment,
                DentalData.ToothPartType.Pillar,
                DentalData.ToothPartType.EndosteaIm,
                DentalData.ToothPartType.PillarBase,
                DentalData.ToothPartType.Bridge,
                DentalData.ToothPartType.VeneerCementSpace,
                DentalData.ToothPartType.TemporaryPart,
                DentalData.ToothPartType.OrthodonticPart,
                DentalData.ToothPartType.OrthodonticPartWithoutReplacement,
                DentalData.ToothPartType.TotalProsthesisProstheticTooth
            };
            DentalData.ToothPartTypeCollection toothPartTypeList = new DentalData.ToothPartTypeCollection(tooTypes);
            toothPartTypeList.AddRange(DentalData.ToothPartTypeCollection.VirtualPreparationAdaptedToothModelParts);
            // Each ortho freeform mesial or distal type is added on its own, and only when a
            // setting allows ortho freeform adaptation and ModifiedPartTypesOfFreeformProcessor
            // names that type.
            if (DentalData.Config.ApplicationSettings.OrthoFreeformAllowOcclusalAdaptation || DentalData.Config.ApplicationSettings.OrthoFreeformAllowApproximalAdaptation)
            {
                if (this.ModifiedPartTypesOfFreeformProcessor != null)
                {
                    if (this.ModifiedPartTypesOfFreeformProcessor.Contains(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformDistalFull) || this.ModifiedPartTypesOfFreeformProcessor.Contains(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformMesialFull))
                    {
                        if (this.ModifiedPartTypesOfFreeformProcessor.Contains(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformMesialFull))
                        {
                            toothPartTypeList.Add(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformMesialFull);
                        }
                        if (this.ModifiedPartTypesOfFreeformProcessor.Contains(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformDistalFull))
                        {
                            toothPartTypeList.Add(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformDistalFull);
                        }
                    }
                }
            }
            System.GC.KeepAlive(this);
            return toothPartTypeList;
        }
        
        /// <summary>
        /// True only for a tooth whose reconstruction type is in Crowns or is
        /// ReconstructionExternallyCreatedWithCrownEmergence, yet is not CementSpace, Inlay,
        /// InlayUserDefined or Bar; whose part to modify covers exactly this one tooth; that also
        /// has a Gingiva or unsegmented part; and for which the insertion axis or the part's
        /// occlusal axis is finite and non-zero. A null tooth returns false.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool CanCutOnEmergence(DentalData.Tooth t)
        {
            if (t == null)
            {
                return false;
            }

            DentalData.ReconstructionTypeCollection reconstructionTypeList = DentalData.ReconstructionTypeCollection.Crowns;
            if (!reconstructionTypeList.Contains(t.ReconstructionType) && DentalData.ReconstructionType.ReconstructionExternallyCreatedWithCrownEmergence != t.ReconstructionType)
            {
                System.GC.KeepAlive(this);
                return false;
            }

            if (t.ReconstructionType != DentalData.ReconstructionType.CementSpace && t.ReconstructionType != DentalData.ReconstructionType.Inlay && t.ReconstructionType != DentalData.ReconstructionType.InlayUserDefined && t.ReconstructionType != DentalData.ReconstructionType.Bar)
            {
                var part = GetPartToModify(t);
                // The tooth needs any one part of these types besides the part to modify.
                var toothPartTypeList = new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.Gingiva).Join(DentalData.ToothPartTypeCollection.Unsegmented);
                var toothForEmergence = t.GetPartByType(toothPartTypeList);
                if (part != null && toothForEmergence != null && part.Teeth != null && part.Teeth.Count == 1)
                {
                    // Returns false only when both axes are NaN, infinite or zero; one usable axis
                    // is enough for true.
                    if ((t.AxisInsertion.isNaN_Or_Infinity || t.AxisInsertion.isZeroVector) && (part.AxisOcclusal.isNaN_Or_Infinity || part.AxisOcclusal.isZeroVector))
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                    return true;
                }
                System.GC.KeepAlive(this);
                return false;
            }
            System.GC.KeepAlive(this);
            return false;
        }
        
        /// <summary>
        /// Passes false as the third argument of the three-argument AdaptApproximal.
        /// </summary>
        public System.Collections.Generic.List<DentalData.ToothPart> AdaptApproximal([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool shapePreserving, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool pullToNeighbor)
        {
            return this.AdaptApproximal(shapePreserving, pullToNeighbor, false);
        }
        
        /// <summary>
        /// License gate evaluated lazily through NativeLicense.CheckState. The first read moves the
        /// state from 0 to 1 before the dongle check; on failure the state stays 1, OnCheckFailed
        /// runs and this and later reads return false while it remains 1. On success the state
        /// becomes 2 and reads return true without checking again.
        /// </summary>
        public static bool DynamicOcclusionsSupported
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                if (NativeLicense.CheckState == 0)
                {
                    NativeLicense.CheckState = 1;
                    if (!NativeLicense.DongleActivatorCheckSyncT(1, 0))
                    {
                        NativeLicense.OnCheckFailed();
                        return false;
                    }
                    NativeLicense.CheckState = 2;
                }
                else if (NativeLicense.CheckState == 1)
                {
                    return false;
                }
                return true;
            }
        }
        
        public void setActionType(ActionTypes type)
        {
            this.action = type;
        }
        
        public ActionTypes getActionType()
        {
            return this.action;
        }
        
        /// <summary>
        /// Stored as given, without a range check.
        /// </summary>
        public virtual void setPullApproximalDepthForCut(double value)
        {
            this.pullApproximalDepthForCut = value;
        }
        
        public double getPullApproximalDepthForCut()
        {
            return this.pullApproximalDepthForCut;
        }
        
        /// <summary>
        /// Tells whether the reduced-neighbor option can matter: true as soon as one applicable
        /// tooth has an approximal-adaptable reduced part to modify and a mesial or distal
        /// neighbor, not covered by that same part, that carries both an anatomic and a reduced
        /// part. Teeth without a part to modify are skipped, and the shape-preserving mode is
        /// passed as null, which the check reads as off.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool AdaptApproximalIfReducedShapeIsAdaptedAndNeighborAlsoHasAReducedShapeThenOnlyAdaptToReducedNeighbor_IsRelevant()
        {
            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator();
            if (enumerator.MoveNext())
            {
                while (true)
                {
                    DentalData.Tooth current = enumerator.Current;
                    DentalData.ToothPart partToModify = this.GetPartToModify(current);
                    if (partToModify != null)
                    {
                        bool? flag = null;
                        if (this.IsPossibleApproximalAdaptablePartType(partToModify, flag))
                        {
                            if (DentalData.ToothPartTypeCollection.ReducedParts.Contains(partToModify.PartType))
                            {
                                // i = 0 checks the mesial neighbor, i = 1 the distal one.
                                for (int i = 0; i <= 1; i++)
                                {
                                    DentalData.Tooth tooth;
                                    if (i != 0)
                                    {
                                        tooth = current.DistalNeighbor;
                                    }
                                    else
                                    {
                                        tooth = current.MesialNeighbor;
                                    }
                                    if (tooth != null && !partToModify.Teeth.Contains(tooth) && tooth.GetPartByType(DentalData.ToothPartTypeCollection.AnatomicParts) != null && tooth.GetPartByType(DentalData.ToothPartTypeCollection.ReducedParts) != null)
                                    {
                                        System.GC.KeepAlive(this);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    if (!enumerator.MoveNext())
                    {
                        break;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Plain pass-through to the nullable field with no validation.
        /// </summary>
        public virtual bool? AdaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors
        {
            get
            {
                return this.m_adaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors;
            }
            set
            {
                this.m_adaptReducedPartsToAnatomicNeighborsEvenWhenTheyHaveReducedNeighbors = value;
            }
        }
        
        /// <summary>
        /// Empties all six per-tooth tables; call it before refilling them, because setParameters
        /// adds entries rather than replacing them.
        /// </summary>
        public void clearThresholdsAndRequiredCusps()
        {
            this.cusp1_threshold.Clear();
            this.cusp2_threshold.Clear();
            this.cusp3_threshold.Clear();
            this.cusp4_threshold.Clear();
            this.cusp5_threshold.Clear();
            this.cusp_withrequiredocclusion.Clear();
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Adds one tooth's five cusp thresholds and its required-occlusion cusp. Dictionary.Add
        /// throws ArgumentException when the tooth number is already present, so a second call for
        /// the same tooth fails unless clearThresholdsAndRequiredCusps ran in between. A null param
        /// is ignored.
        /// </summary>
        public void setParameters(DentalData.AdjustingOcclusionsParam param)
        {
            if (param != null)
            {
                this.cusp1_threshold.Add(param.toothnumber, param.threshold_cusp1);
                this.cusp2_threshold.Add(param.toothnumber, param.threshold_cusp2);
                this.cusp3_threshold.Add(param.toothnumber, param.threshold_cusp3);
                this.cusp4_threshold.Add(param.toothnumber, param.threshold_cusp4);
                this.cusp5_threshold.Add(param.toothnumber, param.threshold_cusp5);
                this.cusp_withrequiredocclusion.Add(param.toothnumber, param.cusp_requires_occlusion);
                System.GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Picks the table by cusp number 1 to 5. An unknown tooth or any other cusp number gives
        /// 0.0, so a missing threshold reads the same as a stored 0.
        /// </summary>
        public double getCuspThreshold(int toothnumber, int cuspnumber)
        {
            double arg;
            switch (cuspnumber)
            {
            case 1:
                if (this.cusp1_threshold.ContainsKey(toothnumber))
                {
                    arg = this.cusp1_threshold[toothnumber];
                    System.GC.KeepAlive(this);
                    return arg;
                }
                return 0.0;
            case 2:
                if (this.cusp2_threshold.ContainsKey(toothnumber))
                {
                    arg = this.cusp2_threshold[toothnumber];
                    System.GC.KeepAlive(this);
                    return arg;
                }
                return 0.0;
            case 3:
                if (this.cusp3_threshold.ContainsKey(toothnumber))
                {
                    arg = this.cusp3_threshold[toothnumber];
                    System.GC.KeepAlive(this);
                    return arg;
                }
                return 0.0;
            case 4:
                if (this.cusp4_threshold.ContainsKey(toothnumber))
                {
                    arg = this.cusp4_threshold[toothnumber];
                    System.GC.KeepAlive(this);
                    return arg;
                }
                return 0.0;
            case 5:
                if (this.cusp5_threshold.ContainsKey(toothnumber))
                {
                    arg = this.cusp5_threshold[toothnumber];
                    System.GC.KeepAlive(this);
                    return arg;
                }
                return 0.0;
            default:
                System.GC.KeepAlive(this);
                return 0.0;
            }
        }
        
        /// <summary>
        /// -1 marks a tooth without an entry, which sets it apart from any stored cusp number that
        /// is not -1.
        /// </summary>
        public int getCuspWithRequiredOcclusion(int toothnumber)
        {
            if (this.cusp_withrequiredocclusion.ContainsKey(toothnumber))
            {
                int arg = this.cusp_withrequiredocclusion[toothnumber];
                System.GC.KeepAlive(this);
                return arg;
            }
            System.GC.KeepAlive(this);
            return -1;
        }
        
        /// <summary>
        /// Starts from the base selection and narrows it in two steps: dropping certain bridges,
        /// then checking executability and lowering the priority, as detailed below.
        /// </summary>
        public override System.Collections.Generic.List<DentalData.Tooth> GetApplicableTeeth(System.Collections.Generic.List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            System.Collections.Generic.List<DentalData.Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            System.Collections.Generic.List<DentalData.ToothList> bridges = DentalData.ToothSorter.FindBridges(tryTeeth, false);
            // Skipped in restricted mode, where bridge teeth are kept.
            if (!this.RestrictToMergedPartsOnly)
            {
                System.Collections.Generic.List<DentalData.ToothList>.Enumerator enumerator = bridges.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    DentalData.ToothList current = enumerator.Current;
                    bool removeBridge = false;
                    foreach (DentalData.Tooth current2 in current)
                    {
                        DentalData.ToothPart endentulation = current2[DentalData.ToothPartType.Endentulation];
                        // One tooth with an Endentulation or PonticBase part already processed by
                        // CrownBottomProcessor and no Handle part is enough to flag its bridge;
                        // the break stops scanning that bridge.
                        if (endentulation != null && endentulation.GetProcessorsUsed(typeof(CrownBottomProcessor)) && current2[DentalData.ToothPartType.Handle] == null)
                        {
                            removeBridge = true;
                            break;
                        }
                        DentalData.ToothPart ponticBase = current2[DentalData.ToothPartType.PonticBase];
                        if (ponticBase != null && ponticBase.GetProcessorsUsed(typeof(CrownBottomProcessor)) && current2[DentalData.ToothPartType.Handle] == null)
                        {
                            removeBridge = true;
                            break;
                        }
                    }
                    if (removeBridge)
                    {
                        // Every tooth of a flagged bridge is removed, including teeth that passed
                        // the test themselves.
                        foreach (DentalData.Tooth current3 in current)
                        {
                            if (applicableTeeth.Contains(current3))
                            {
                                applicableTeeth.Remove(current3);
                            }
                        }
                    }
                }
            }
            // A null or empty tryTeeth returns the base result unchanged and skips both
            // executability checks.
            if (tryTeeth != null && tryTeeth.Count != 0)
            {
                // Passing false keeps this check from changing the upper-jaw and both-jaw flags.
                // If neither occlusion nor neighbor adaptation can run, an empty list is returned,
                // which also covers an empty applicableTeeth.
                bool flag = this.AdjustingToOcclusionsIsExecutableForTeeth(applicableTeeth, false);
                bool flag2 = this.AdjustingToNeighborsIsExecutableForTeeth(applicableTeeth).Count > 0;
                if (!flag && !flag2)
                {
                    System.GC.KeepAlive(this);
                    return new System.Collections.Generic.List<DentalData.Tooth>();
                }
                bool allReducedOrAlreadyProcessed = true;
                foreach (DentalData.Tooth current4 in applicableTeeth)
                {
                    DentalData.ToothPart partForInput = this.GetPartForInput(current4);
                    // base.GetType() is the runtime type, so a subclass looks for its own
                    // processor on the part.
                    if (!DentalData.ToothPartTypeCollection.ReducedParts.Contains(partForInput.PartType) && !partForInput.GetProcessorsUsed(base.GetType()))
                    {
                        allReducedOrAlreadyProcessed = false;
                        break;
                    }
                }
                // Priority drops to 0 when every tooth's input part is reduced or already
                // processed, or when every tooth is an InlayVirtually tooth whose part to modify
                // is a TemporaryPart. Example: one reduced input plus one untouched anatomic input
                // clears allReducedOrAlreadyProcessed, and priority stays unless both teeth are
                // such virtual inlays.
                bool lowerPriority = allReducedOrAlreadyProcessed;
                if (!allReducedOrAlreadyProcessed)
                {
                    System.Collections.Generic.List<DentalData.Tooth> list = new System.Collections.Generic.List<DentalData.Tooth>();
                    foreach (DentalData.Tooth current5 in applicableTeeth)
                    {
                        if (current5.ReconstructionType == DentalData.ReconstructionType.InlayVirtually)
                        {
                            DentalData.ToothPart toothPart = this.GetPartToModify(current5);
                            if (toothPart != null && toothPart.PartType == DentalData.ToothPartType.TemporaryPart)
                            {
                                list.Add(current5);
                            }
                        }
                    }
                    lowerPriority = list.Count == applicableTeeth.Count;
                }
                if (lowerPriority)
                {
                    priority = 0;
                }
                System.GC.KeepAlive(this);
                return applicableTeeth;
            }
            System.GC.KeepAlive(this);
            return applicableTeeth;
        }
        
        /// <summary>
        /// Runs the occlusion check only for its side effects: with state setting allowed it
        /// updates thereAreRestorationsOnBothJaws and both adapt-on-upper flags, and the returned
        /// bool is dropped. With no applicable teeth it returns early and the flags keep their
        /// previous values.
        /// </summary>
        public void InitAdaptRestorationsOnUpper()
        {
            this.AdjustingToOcclusionsIsExecutableForTeeth(this.ApplicableTeeth, true);
        }
        
        /// <summary>
        /// The setter wraps any value, null included, in a new weak reference; the getter returns
        /// null when nothing was set or the target is gone.
        /// </summary>
        public DentalHelperLib.IProcessor AttachedFreeformProcessorToRestrictPartToModify
        {
            set
            {
                this._AttachedFreeformProcessorToRestrictPartToModify = new System.WeakReference<DentalHelperLib.IProcessor>(value);
            }
            get
            {
                System.WeakReference<DentalHelperLib.IProcessor> weakReference = this._AttachedFreeformProcessorToRestrictPartToModify;
                if (weakReference == null)
                {
                    return null;
                }
                DentalHelperLib.IProcessor target = null;
                weakReference.TryGetTarget(out target);
                System.GC.KeepAlive(this);
                return target;
            }
        }
        
        /// <summary>
        /// With a live attached freeform processor, a tooth qualifies only if that processor
        /// applies to it, and only that processor's part for the tooth is returned, provided its
        /// type is in GetModifiedParts; anything else gives null. Without an attached processor, or
        /// once it has been collected, the base selection applies.
        /// </summary>
        public override DentalData.ToothPart GetPartToModify(DentalData.Tooth t)
        {
            if (t == null)
            {
                return null;
            }
            if (this.AttachedFreeformProcessorToRestrictPartToModify != null)
            {
                if (!this.AttachedFreeformProcessorToRestrictPartToModify.ApplicableTeeth.Contains(t))
                {
                    System.GC.KeepAlive(this);
                    return null;
                }
                DentalData.ToothPart partToModify = this.AttachedFreeformProcessorToRestrictPartToModify.GetPartToModify(t);
                if (partToModify != null && this.GetModifiedParts().Contains(partToModify.PartType))
                {
                    return partToModify;
                }
                System.GC.KeepAlive(this);
                return null;
            }
            else
            {
                return base.GetPartToModify(t);
            }
        }
        
        /// <summary>
        /// Returns the teeth whose part to modify can be adapted approximally and that have
        /// something to adapt to. A tooth qualifies through its own Synkey-type part or through a
        /// mesial or distal neighbor with a part of the candidate types. A null or empty list, or
        /// restricted mode, gives an empty list.
        /// </summary>
        public virtual System.Collections.Generic.List<DentalData.Tooth> AdjustingToNeighborsIsExecutableForTeeth(System.Collections.Generic.List<DentalData.Tooth> tryTeeth)
        {
            System.Collections.Generic.List<DentalData.Tooth> list = new System.Collections.Generic.List<DentalData.Tooth>();
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                System.GC.KeepAlive(this);
                return list;
            }
            if (this.RestrictToMergedPartsOnly)
            {
                return list;
            }
            // Synkey-type parts: on the tooth itself they qualify it at once; on a neighbor they
            // count for non-temporary parts.
            DentalData.ToothPartTypeCollection toothPartTypeList = new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.Synkey, DentalData.ToothPartType.SynkeyGrid, DentalData.ToothPartType.SynkeyApproximal);
            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator = tryTeeth.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    DentalData.Tooth current = enumerator.Current;
                    DentalData.ToothPart partToModify = this.GetPartToModify(current);
                    if (partToModify != null)
                    {
                        bool? shapePreservingMode = null;
                        if (this.IsPossibleApproximalAdaptablePartType(partToModify, shapePreservingMode))
                        {
                            // Candidate neighbor types are the reconstructions, or only the ortho
                            // freeform mesial and distal types when the part itself is one of
                            // those.
                            DentalData.ToothPartTypeCollection toothPartTypeList2 = DentalData.ToothPartTypeCollection.Reconstructions;
                            if (partToModify.PartType == DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformMesialFull || partToModify.PartType == DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformDistalFull)
                            {
                                toothPartTypeList2 = new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformMesialFull, DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformDistalFull);
                            }
                            // TemporaryPart parts skip the own-Synkey shortcut and do not add
                            // Synkey types to the neighbor candidates.
                            if (partToModify.PartType != DentalData.ToothPartType.TemporaryPart)
                            {
                                if (current.GetPartByType(toothPartTypeList) != null)
                                {
                                    list.Add(current);
                                    continue;
                                }
                                // From here on a neighbor also qualifies the tooth through a
                                // Synkey-type part.
                                toothPartTypeList2.AddRange(toothPartTypeList);
                            }
                            // i = 0 checks the mesial neighbor, i = 1 the distal one; one match is
                            // enough.
                            for (int i = 0; i <= 1; i++)
                            {
                                DentalData.Tooth tooth;
                                if (i != 0)
                                {
                                    tooth = current.DistalNeighbor;
                                }
                                else
                                {
                                    tooth = current.MesialNeighbor;
                                }
                                if (tooth != null && tooth.GetPartByType(toothPartTypeList2) != null)
                                {
                                    list.Add(current);
                                    break;
                                }
                            }
                        }
                    }
                }
                while (enumerator.MoveNext());
            }
            System.GC.KeepAlive(this);
            return list;
        }
        
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool IsProstheticToothFreeformable(DentalData.ToothPart pm, bool? approx_or_occlusal)
        {
            return DentalProcessors.FreeformProcessor.IsProstheticToothFreeformable(pm, approx_or_occlusal);
        }
        
        /// <summary>
        /// Decides whether a part type can be adapted to neighbors. A null part, a bite-splint
        /// tooth, or a prosthetic tooth in shape-preserving mode when that is disabled by setting
        /// gives false; base-set types give true. Freeform prosthetic teeth and ortho freeform
        /// parts go through the further checks below, and any other type gives false.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool IsPossibleApproximalAdaptablePartType(DentalData.ToothPart tp, bool? ShapePreservingMode)
        {
            if (tp == null)
            {
                return false;
            }
            // A null ShapePreservingMode counts as off.
            if (ShapePreservingMode.GetValueOrDefault(false) && tp.PartType == DentalData.ToothPartType.TotalProsthesisProstheticTooth && DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformDisableShapePreserving)
            {
                System.GC.KeepAlive(this);
                return false;
            }
            if (tp.Tooth != null)
            {
                DentalData.ReconstructionTypeCollection bites = DentalData.ReconstructionTypeCollection.BiteSplints;
                if (bites.Contains(tp.Tooth.ReconstructionType))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
            }
            if (this.m_PossibleApproximalAdaptablePartTypesBase.Contains(tp.PartType))
            {
                System.GC.KeepAlive(this);
                return true;
            }
            else if (tp.PartType == DentalData.ToothPartType.TotalProsthesisProstheticTooth)
            {
                // The prosthetic tooth must first pass the freeform check for approximal use.
                bool? approx_or_occlusal = new bool?(true);
                if (!DentalProcessors.AdjustingOcclusionsProcessor.IsProstheticToothFreeformable(tp, approx_or_occlusal))
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                // Without stored matrix data the matrix defaults to zero, which the checks below
                // treat as missing.
                DentalBaseDotNet.Matrix4? nullable = tp.GetMeshData_Matrix4("ProstheticToothBlankHolderAlignmentMatrix");
                DentalBaseDotNet.Matrix4 matrix = DentalBaseDotNet.Matrix4.Zero;
                DentalBaseDotNet.Matrix4 mat = nullable.GetValueOrDefault(matrix);
                // With this setting on and a finite non-zero alignment matrix, the tooth is
                // excluded, unless a blank holder identifier is required by setting and is blank.
                if (DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformDisableApproximalAdaptationConstructionParamIgnoreForTeethWithoutBlankHolderAlignmentMatrix && !mat.isZero && !mat.isNaN_Or_Infinity)
                {
                    bool flag;
                    if (DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformBlankHolderAlignmentMatrixChecksRequireBlankHolderIdentifier && string.IsNullOrWhiteSpace(tp.GetMeshData_String("ProstheticToothBlankHolderIdentifier")))
                    {
                        flag = false;
                    }
                    else
                    {
                        flag = true;
                    }
                    if (flag)
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                }
                // A tooth whose DisableApproximalAdaptation parameter is above 0 is excluded,
                // unless the param is ignored by setting, or one of the two exemptions below
                // applies.
                if (DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParam == false && tp.Tooth != null && tp.Tooth.GetConstructionParam(DentalData.ConstructionParam.DisableApproximalAdaptation, false) > 0.0)
                {
                    bool flag3;
                    // First exemption: scalable prosthetic teeth when the matching setting is on.
                    if (DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParamIgnoreForScalableTeeth && DentalData.ProstheticToothSet.IsProstheticToothScalingAllowed(tp))
                    {
                        flag3 = false;
                    }
                    else
                    {
                        flag3 = true;
                    }
                    bool flag2 = flag3;
                    bool flag5;
                    // Second exemption: teeth whose alignment matrix is zero or not finite, or
                    // whose required identifier is blank, when the matching setting is on.
                    if (flag2 && DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParamIgnoreForTeethWithoutBlankHolderAlignmentMatrix && (mat.isNaN_Or_Infinity || mat.isZero || (DentalData.Config.ApplicationSettings.TotalProsthesisProstheticToothFreeformBlankHolderAlignmentMatrixChecksRequireBlankHolderIdentifier && string.IsNullOrWhiteSpace(tp.GetMeshData_String("ProstheticToothBlankHolderIdentifier")))))
                    {
                        flag5 = false;
                    }
                    else
                    {
                        flag5 = true;
                    }
                    bool flag4 = flag5;
                    if (flag2 && flag4)
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                }
                return true;
            }
            else if (tp.PartType == DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformDistalFull || tp.PartType == DentalData.ToothPartType.TotalProsthesisPartOrthoFreeformMesialFull)
            {
                // Ortho freeform mesial and distal parts depend only on
                // OrthoFreeformAllowApproximalAdaptation.
                if (DentalData.Config.ApplicationSettings.OrthoFreeformAllowApproximalAdaptation == false)
                {
                    System.GC.KeepAlive(this);
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        
        /// <summary>
        /// Evaluated on ApplicableTeeth without changing the upper-jaw or both-jaw flags.
        /// </summary>
        public virtual bool adjustingToOcclusionsIsExecutable
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                return this.AdjustingToOcclusionsIsExecutableForTeeth(this.ApplicableTeeth, false);
            }
        }
        
        /// <summary>
        /// True when at least one applicable tooth qualifies for neighbor adaptation.
        /// </summary>
        public virtual bool adjustingToNeighborsIsExecutable
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                bool flag = this.AdjustingToNeighborsIsExecutableForTeeth(this.ApplicableTeeth).Count > 0;
                System.GC.KeepAlive(this);
                return flag;
            }
        }
        
        /// <summary>
        /// Decides whether occlusion adaptation can run and, when allowSetAdaptRestorationsOnUpper
        /// is true, sets which jaw's restorations are adapted. Example: crowns on lower teeth, an
        /// upper jaw whose teeth return parts but no ModelTooth part, state setting allowed: the
        /// flags go to upper, a lower tooth with a real reconstruction switches them to lower,
        /// both-jaws is false so they are set to restorationsOnUpper, which is false, and the
        /// result is true.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private bool AdjustingToOcclusionsIsExecutableForTeeth(System.Collections.Generic.List<DentalData.Tooth> tryTeeth, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool allowSetAdaptRestorationsOnUpper)
        {
            if (tryTeeth == null || tryTeeth.Count == 0)
            {
                System.GC.KeepAlive(this);
                return false;
            }
            // The jaw of the first tooth stands for all teeth in the list.
            DentalData.Jaw jaw = tryTeeth[0].Jaw;
            bool restorationsOnLower = false;
            bool restorationsOnUpper = false;
            // Teeth without a reconstruction or with NotDefined are skipped entirely.
            DentalData.ReconstructionTypeCollection reconstructionTypes = new DentalData.ReconstructionTypeCollection(DentalData.ReconstructionTypeCollection.TeethWithoutReconstruction);
            reconstructionTypes.Add(DentalData.ReconstructionType.NotDefined);
            foreach (DentalData.Tooth current in tryTeeth)
            {
                if (!DentalData.ReconstructionTypeCollection.All.Minus(reconstructionTypes).Contains(current.ReconstructionType))
                {
                    continue;
                }
                DentalData.ToothPart partToModify = this.GetPartToModify(current);
                if (partToModify != null)
                {
                    if (partToModify.PartType == DentalData.ToothPartType.TotalProsthesisProstheticTooth)
                    {
                        // Prosthetic teeth that fail the freeform check for occlusal use are
                        // skipped.
                        bool? approx_or_occlusal = new bool?(false);
                        if (!DentalProcessors.AdjustingOcclusionsProcessor.IsProstheticToothFreeformable(partToModify, approx_or_occlusal))
                        {
                            continue;
                        }
                    }
                    // One ortho part with occlusal ortho freeform adaptation disabled makes the
                    // whole check false at once, before any flag is set.
                    if (DentalData.ToothPartTypeCollection.OrthoParts.Contains(partToModify.PartType) && DentalData.Config.ApplicationSettings.OrthoFreeformAllowOcclusalAdaptation == false)
                    {
                        System.GC.KeepAlive(this);
                        return false;
                    }
                }
                // A null IsUpper counts as lower. A jaw counts as restored only through a tooth
                // with a part to modify.
                if (current.IsUpper.GetValueOrDefault())
                {
                    if (partToModify != null)
                    {
                        restorationsOnUpper = true;
                    }
                }
                else
                {
                    restorationsOnLower = partToModify != null || restorationsOnLower;
                }
            }
            // No restoration on either jaw means nothing to adapt; the flags stay untouched.
            if (!restorationsOnLower && !restorationsOnUpper)
            {
                System.GC.KeepAlive(this);
                return false;
            }
            if (allowSetAdaptRestorationsOnUpper)
            {
                this.thereAreRestorationsOnBothJaws = restorationsOnLower && restorationsOnUpper;
            }
            bool flag4 = false;
            // With ModelTooth parts present the check is true, and the restorations on the jaw
            // opposite the first model tooth are adapted for both modes; both-jaws is cleared
            // afterwards.
            if (jaw.AllPartsOfType(DentalData.ToothPartType.ModelTooth).Count > 0)
            {
                flag4 = true;
                if (allowSetAdaptRestorationsOnUpper)
                {
                    bool? nullable = jaw.AllPartsOfType(DentalData.ToothPartType.ModelTooth)[0].Tooth.IsUpper;
                    this.setAdaptRestorationsOnUpper(!nullable.GetValueOrDefault(), false);
                    bool? nullable2 = jaw.AllPartsOfType(DentalData.ToothPartType.ModelTooth)[0].Tooth.IsUpper;
                    this.setAdaptRestorationsOnUpper(!nullable2.GetValueOrDefault(), true);
                    this.thereAreRestorationsOnBothJaws = false;
                }
            }
            else
            {
                if (allowSetAdaptRestorationsOnUpper)
                {
                    // Default when there are no model teeth: adapt upper restorations, possibly
                    // overridden below.
                    this.setAdaptRestorationsOnUpper(true, false);
                    this.setAdaptRestorationsOnUpper(true, true);
                }
                bool flag5 = false;
                if (jaw.UpperTeeth.Count > 0)
                {
                    foreach (DentalData.Tooth upperTooth in jaw.UpperTeeth)
                    {
                        // flag5 records whether some upper tooth returns a non-null part query.
                        if (upperTooth.GetPartsOfTypes(DentalData.ToothPartTypeCollection.All) != null)
                        {
                            flag5 = true;
                            break;
                        }
                    }
                }
                bool flag6 = false;
                if (jaw.LowerTeeth.Count > 0)
                {
                    foreach (DentalData.Tooth lowerTooth in jaw.LowerTeeth)
                    {
                        if (lowerTooth.GetPartsOfTypes(DentalData.ToothPartTypeCollection.All) != null)
                        {
                            flag6 = true;
                            // Any lower tooth with a real reconstruction switches both flags to
                            // lower.
                            if (allowSetAdaptRestorationsOnUpper && lowerTooth.ReconstructionType != DentalData.ReconstructionType.NotDefined && !DentalData.ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(lowerTooth.ReconstructionType))
                            {
                                this.setAdaptRestorationsOnUpper(false, false);
                                this.setAdaptRestorationsOnUpper(false, true);
                            }
                        }
                    }
                    // Without model teeth the result is true only when both the upper and the
                    // lower teeth have parts.
                    if (flag6)
                    {
                        flag4 = flag5 || flag4;
                    }
                }
                // When restorations sit on one jaw only, that jaw decides the flags, overriding
                // the lower-reconstruction switch above.
                if (!this.thereAreRestorationsOnBothJaws && allowSetAdaptRestorationsOnUpper)
                {
                    this.setAdaptRestorationsOnUpper(restorationsOnUpper, false);
                    this.setAdaptRestorationsOnUpper(restorationsOnUpper, true);
                }
            }
            return flag4;
        }
        
        /// <summary>
        /// Public form that passes false, so it never changes the upper-jaw or both-jaw flags.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool AdjustingToOcclusionsIsExecutableForTeeth(System.Collections.Generic.List<DentalData.Tooth> teeth)
        {
            return this.AdjustingToOcclusionsIsExecutableForTeeth(teeth, false);
        }
        
        /// <summary>
        /// Returns the dynamic or static flag; both start false until set.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool isAdaptRestorationsOnUpper([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool forDynamicOcclusions)
        {
            if (forDynamicOcclusions)
            {
                return this.adaptRestorationsOnUpperDynamic;
            }
            return this.adaptRestorationsOnUpperStatic;
        }
        
        public virtual void setAdaptRestorationsOnUpper([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool value, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool forDynamicOcclusions)
        {
            if (forDynamicOcclusions)
            {
                this.adaptRestorationsOnUpperDynamic = value;
                return;
            }
            this.adaptRestorationsOnUpperStatic = value;
        }
        
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool isThereAreRestorationsOnBothJaws()
        {
            return this.thereAreRestorationsOnBothJaws;
        }
        
        /// <summary>
        /// Restricted mode forbids nothing; otherwise merged parts other than Bar are forbidden, so
        /// Bar stays usable.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            if (this.RestrictToMergedPartsOnly)
            {
                DentalData.ToothPartTypeCollection result = DentalData.ToothPartTypeCollection.None;
                System.GC.KeepAlive(this);
                return result;
            }
            DentalData.ToothPartTypeCollection toothPartTypeList = DentalData.ToothPartTypeCollection.MergedParts;
            toothPartTypeList.Remove(DentalData.ToothPartType.Bar);
            System.GC.KeepAlive(this);
            return toothPartTypeList;
        }
        
        /// <summary>
        /// Null in restricted mode; otherwise a new collection that joins Bar and BarWithConnector
        /// only when AdjustingOcclusionsDoNotAllowBar is on.
        /// </summary>
        public override DentalData.ReconstructionTypeCollection GetForbiddenReconstructionType()
        {
            if (this.RestrictToMergedPartsOnly)
            {
                return null;
            }
            DentalData.ReconstructionTypeCollection reconstructionTypeList = new DentalData.ReconstructionTypeCollection();
            if (DentalData.Config.ApplicationSettings.AdjustingOcclusionsDoNotAllowBar)
            {
                var tooTypes = new DentalData.ReconstructionType[]
                {
                    DentalData.ReconstructionType.Bar,
                    DentalData.ReconstructionType.BarWithConnector
                };
                reconstructionTypeList.Join(new DentalData.ReconstructionTypeCollection(tooTypes));
            }
            System.GC.KeepAlive(this);
            return reconstructionTypeList;
        }
        
        /// <summary>
        /// Read-only; FinishAdaptationBackup sets it, and it stays null until the first call.
        /// </summary>
        public bool? LastActionWasApproximal
        {
            get
            {
                return this.m_LastActionWasApproximal;
            }
        }
        
        public virtual int ExcludedFeatureLabels
        {
            get
            {
                return this.m_excludedFeatureLabels;
            }
            set
            {
                this.m_excludedFeatureLabels = value;
            }
        }
        
        public System.Collections.Generic.List<DentalData.Tooth> NoScandataAdaptationForTheseTeeth
        {
            get
            {
                return this.m_noScandataAdaptationForTheseTeeth;
            }
            set
            {
                this.m_noScandataAdaptationForTheseTeeth = value;
            }
        }
        
        /// <summary>
        /// Switches several methods at once: GetInputParts returns only merged parts,
        /// GetForbiddenParts nothing, GetForbiddenReconstructionType null, GetApplicableTeeth keeps
        /// bridge teeth, and neighbor adaptation reports no teeth.
        /// </summary>
        public bool RestrictToMergedPartsOnly
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                return this.m_restrictToMergedPartsOnly;
            }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set
            {
                this.m_restrictToMergedPartsOnly = value;
            }
        }
        
        /// <summary>
        /// Defaults to true; only stored and returned here.
        /// </summary>
        public virtual bool DoMillingCompensationForByteSplintInTransientArea
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                return this.m_doMillingCompensationForByteSplintInTransientArea;
            }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set
            {
                this.m_doMillingCompensationForByteSplintInTransientArea = value;
            }
        }
        
        public bool RespectMinThicknessDuringCut
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                return this.m_respectMinThicknessDuringCut;
            }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set
            {
                this.m_respectMinThicknessDuringCut = value;
            }
        }
        
        public bool DontCutBelowBottomBoundary
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                return this.m_dontCutBelowBottomBoundary;
            }
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            set
            {
                this.m_dontCutBelowBottomBoundary = value;
            }
        }
        
        /// <summary>
        /// Only looks up the tooth's GapMarker part; unlike calculateCenterForApproximal it does
        /// not create a marker.
        /// </summary>
        public virtual DentalData.ToothPart GetMinThicknessMarkerIfExists(DentalData.Tooth t)
        {
            if (t == null)
            {
                return null;
            }
            DentalData.ToothPart result = t[DentalData.ToothPartType.GapMarker];
            System.GC.KeepAlive(this);
            return result;
        }
        
        /// <summary>
        /// Tri-state: true when the part's user-executed counter is above 0, false when the
        /// processor was only recorded on the part, and null when neither holds or the part is
        /// null.
        /// </summary>
        public static bool? WasAdjustingOcclusionExecutedByUser(DentalData.ToothPart tp)
        {
            bool? result = default;
            if (tp == null)
            {
                return result;
            }
            if (tp.GetMeshData_Int("AdjustingOcclusionsExecutedByUser").GetValueOrDefault(0) > 0)
            {
                return new bool?(true);
            }
            if (tp.GetProcessorsUsedCount(typeof(AdjustingOcclusionsProcessor)) > 0)
            {
                return new bool?(false);
            }
            return result;
        }
        
        /// <summary>
        /// Same tri-state as the static variant, but using the dynamic user-executed counter; the
        /// processor-history fallback is shared with it.
        /// </summary>
        public static bool? WasAdjustingOcclusionDynamicExecutedByUser(DentalData.ToothPart tp)
        {
            bool? result = default;
            if (tp == null)
            {
                return result;
            }
            if (tp.GetMeshData_Int("AdjustingOcclusionsDynamicExecutedByUser").GetValueOrDefault(0) > 0)
            {
                return new bool?(true);
            }
            if (tp.GetProcessorsUsedCount(typeof(AdjustingOcclusionsProcessor)) > 0)
            {
                return new bool?(false);
            }
            return result;
        }
        
        /// <summary>
        /// Same tri-state, using the neighbor user-executed counter.
        /// </summary>
        public static bool? WasAdjustingToNeighborExecutedByUser(DentalData.ToothPart tp)
        {
            bool? result = default;
            if (tp == null)
            {
                return result;
            }
            if (tp.GetMeshData_Int("AdjustingNeighboringTeethExecutedByUser").GetValueOrDefault(0) > 0)
            {
                return new bool?(true);
            }
            if (tp.GetProcessorsUsedCount(typeof(AdjustingOcclusionsProcessor)) > 0)
            {
                return new bool?(false);
            }
            return result;
        }
        
        /// <summary>
        /// Returns the part's center for ordinary single-tooth parts. Multi-tooth veneers,
        /// multi-tooth parts when the tooth has a center, merged bridges or waxups and the merged
        /// total prosthesis types use the tooth's center instead, then a marker location as
        /// fallback. A null tooth or part, or a part without triangles, gives NaN.
        /// </summary>
        public static DentalBaseDotNet.Vec3 calculateCenterForApproximal(DentalData.Tooth t, DentalData.ToothPart model)
        {
            if (t != null && model != null && model.TriangleCount != 0)
            {
                DentalBaseDotNet.Vec3 center = model.GetCenter();
                if (((model.PartType == DentalData.ToothPartType.VeneerCementSpace || model.PartType == DentalData.ToothPartType.VeneerReduced) && model.Teeth.Count > 1) || (model.Teeth.Count > 1 && t.Center.HasValue) || DentalData.ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(model.PartType) || model.PartType == DentalData.ToothPartType.TotalProsthesisMergedWithOutGlobalTeethArrayOutlines || model.PartType == DentalData.ToothPartType.TotalProsthesisMergedWithOutline || model.PartType == DentalData.ToothPartType.TotalProsthesisAbutmentReplacementMerged)
                {
                    DentalBaseDotNet.Vec3? center2 = t.Center;
                    if (center2.HasValue)
                    {
                        DentalBaseDotNet.Vec3? nullable = t.Center;
                        return nullable.Value;
                    }
                    // Provisionals without occlusion get NaN rather than a marker location.
                    if (t.ReconstructionType == DentalData.ReconstructionType.provisionalWithOutOcclusion)
                    {
                        return DentalBaseDotNet.Vec3.NaN;
                    }
                    // Called before the lookup so a freshly made marker can be found; calling this
                    // method can therefore add parts to the tooth.
                    MinThicknessMarkerMaker.MakeMarker(t, null);
                    DentalData.ToothPart tm;
                    // Fallback order: GapMarker, Handle, ImplantScanBody, PillarConnector; the
                    // location of the first part present is returned, and NaN when none exists.
                    if ((tm = t[DentalData.ToothPartType.GapMarker]) == null && (tm = t[DentalData.ToothPartType.Handle]) == null && (tm = t[DentalData.ToothPartType.ImplantScanBody]) == null && (tm = t[DentalData.ToothPartType.PillarConnector]) == null)
                    {
                        return DentalBaseDotNet.Vec3.NaN;
                    }
                    return tm.Location;
                }
                else
                {
                    return center;
                }
            }
            return DentalBaseDotNet.Vec3.NaN;
        }
        
        public virtual bool AdaptToDisks
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                return this._adaptDisks != null;
            }
        }
        
        /// <summary>
        /// Stores the list as given without copying it; passing null turns disk adaptation off.
        /// </summary>
        public virtual void SetAdaptDisks(System.Collections.Generic.List<DentalBaseDotNet.DiskCutterEditInterface> disks, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool upperJaw)
        {
            this._adaptDisks = disks;
            this._adaptDisksUpper = upperJaw;
        }
        
        /// <summary>
        /// True when any part other than a GapMarker carries the user-executed counter for the
        /// chosen mode. A part that was only processed, for which the helpers give false, does not
        /// count, and neither does a null result.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool AdaptedOcclusionForTooth(DentalData.Tooth t, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool dynamicOcclusions)
        {
            if (t == null)
            {
                return false;
            }
            foreach (DentalData.ToothPart current in t.Parts)
            {
                if (current.PartType != DentalData.ToothPartType.GapMarker)
                {
                    bool? b;
                    if (dynamicOcclusions)
                    {
                        b = AdjustingOcclusionsProcessor.WasAdjustingOcclusionDynamicExecutedByUser(current);
                    }
                    else
                    {
                        b = AdjustingOcclusionsProcessor.WasAdjustingOcclusionExecutedByUser(current);
                    }
                    if (b.GetValueOrDefault(false))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        
        public virtual DentalBaseDotNet.AsyncOperationWatchDog WatchDog
        {
            get
            {
                return this.m_watchDog;
            }
            set
            {
                this.m_watchDog = value;
            }
        }
        
        /// <summary>
        /// Runs the two-argument Execute with false as its second argument.
        /// </summary>
        private void Execute([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool dynamicOcclusions)
        {
            this.Execute(dynamicOcclusions, false);
        }
        
        /// <summary>
        /// Finishes an adaptation run. Parts that have no backup ID yet get minimum-thickness
        /// handling and a render refresh; on a mode switch, backed-up parts are refreshed. Then
        /// backups are stored and synchronized, the mode is recorded, mesh-modified events are
        /// queued for each part to modify, and the scene is redrawn. When no part lacks a backup
        /// ID, it returns before any of this.
        /// </summary>
        protected virtual void FinishAdaptationBackup([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool wasApproximal)
        {
            // Set when at least one part to modify has no backup ID; without one the method
            // returns early.
            bool flag2 = false;
            System.Collections.Generic.List<DentalData.ToothPart> list = new System.Collections.Generic.List<DentalData.ToothPart>();
            System.Collections.Generic.List<DentalData.Tooth> list3 = new System.Collections.Generic.List<DentalData.Tooth>();
            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator();
            while (enumerator.MoveNext())
            {
                DentalData.Tooth current = enumerator.Current;
                DentalData.ToothPart partToModify = this.GetPartToModify(current);
                if (partToModify != null)
                {
                    if (partToModify.Backup_FindBackupID() < 0)
                    {
                        flag2 = true;
                        // TemporaryPart parts mark the run but get no thickness handling.
                        if (partToModify.PartType != DentalData.ToothPartType.TemporaryPart)
                        {
                            // Old-style mode assures thickness per tooth right away and skips
                            // collecting the part, so such parts do not enter the multi-threaded
                            // pass below.
                            if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessOldStyle && partToModify.PartType != DentalData.ToothPartType.GapMarker)
                            {
                                try
                                {
                                    DentalData.ToothPart marker = MinThicknessMarkerMaker.GetMarker(current, null);
                                    if (marker != null)
                                    {
                                        if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                                        {
                                            marker.Viewer.EnforceDrawNow();
                                        }
                                        MinThicknessMarkerMaker.AssureThickness(partToModify, marker);
                                        if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                                        {
                                            marker.Viewer.EnforceDrawNow();
                                        }
                                    }
                                    // Leaves the collection steps below out for this part, whether
                                    // or not a marker was found.
                                    continue;
                                }
                                catch (DentalBaseDotNet.UserBreakException)
                                {
                                    // A user break passes through unchanged; other failures are
                                    // wrapped with the tooth number.
                                    throw;
                                }
                                catch (System.Exception inner)
                                {
                                    string toothNumberString = partToModify.ToothNumberString;
                                    throw new System.Exception("AdjustingOcclusionsOrApproximal-AssureThickness failed for part: " + toothNumberString, inner);
                                }
                            }
                            // A part spanning several teeth is collected once, while each of its
                            // teeth joins the tooth list.
                            if (!list.Contains(partToModify) && partToModify.PartType != DentalData.ToothPartType.GapMarker)
                            {
                                list.Add(partToModify);
                            }
                            list3.Add(current);
                        }
                    }
                }
            }
            if (!flag2)
            {
                System.GC.KeepAlive(this);
                return;
            }
            if (list.Count > 0)
            {
                if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                {
                    list[0].Viewer.EnforceDrawNow();
                }
                // Markers are prepared for the collected teeth first, then either the thickness is
                // assured directly or, in the else branch, markers are only shown and the parts
                // flagged for a later thickness update.
                MinThicknessMarkerMaker.PrepareMarkerForTeethWithMultiThreading(list3, this.ProcessorException, this.WatchDog);
                if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                {
                    list[0].Viewer.EnforceDrawNow();
                }
                if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThickness)
                {
                    MinThicknessMarkerMaker.AssureThicknessForThesePartsUsingGetMarkerForEachToothWithMultiThreading(list, this.WatchDog, true);
                    if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                    {
                        list[0].Viewer.EnforceDrawNow();
                    }
                }
                else
                {
                    System.Collections.Generic.List<DentalData.ToothPart>.Enumerator enumerator2 = list.GetEnumerator();
                    if (enumerator2.MoveNext())
                    {
                        do
                        {
                            DentalData.ToothPart current2 = enumerator2.Current;
                            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator3 = current2.Teeth.GetEnumerator();
                            if (enumerator3.MoveNext())
                            {
                                do
                                {
                                    DentalData.ToothPart marker2 = MinThicknessMarkerMaker.GetMarker(enumerator3.Current, null, this.WatchDog);
                                    if (marker2 != null)
                                    {
                                        marker2.Visible = true;
                                        // Flags the part with the
                                        // FreeformProcessorRequiresMinThicknessUpdate value so a
                                        // later update can enforce the thickness.
                                        current2.SetMeshData_Int("FreeformProcessorRequiresMinThicknessUpdate", new int?(1));
                                    }
                                }
                                while (enumerator3.MoveNext());
                            }
                        }
                        while (enumerator2.MoveNext());
                    }
                    if (DentalData.Config.ApplicationSettings.FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw)
                    {
                        list[0].Viewer.EnforceDrawNow();
                    }
                }
            }
            // flag3 and scene record whether any part without backup needs a redraw and which
            // scene to draw; the last such part's scene is used.
            bool flag3 = false;
            DentalData.Scene scene = null;
            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator4 = this.ApplicableTeeth.GetEnumerator();
            if (enumerator4.MoveNext())
            {
                do
                {
                    DentalData.Tooth current3 = enumerator4.Current;
                    DentalData.ToothPart partToModify2 = this.GetPartToModify(current3);
                    if (partToModify2 != null && partToModify2.Backup_FindBackupID() < 0)
                    {
                        partToModify2.ReapplyRenderEffectOnNextDraw();
                        flag3 = true;
                        scene = partToModify2.Scene;
                    }
                }
                while (enumerator4.MoveNext());
            }
            // A null last mode counts as matching, so only a real switch refreshes parts that
            // already have backups and re-arms the refresh for the next preparation.
            if (this.m_LastActionWasApproximal.GetValueOrDefault(wasApproximal) != wasApproximal)
            {
                System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator5 = this.ApplicableTeeth.GetEnumerator();
                if (enumerator5.MoveNext())
                {
                    do
                    {
                        DentalData.Tooth current4 = enumerator5.Current;
                        DentalData.ToothPart partToModify3 = this.GetPartToModify(current4);
                        if (partToModify3 != null && partToModify3.Backup_FindBackupID() >= 0)
                        {
                            partToModify3.Refresh(true, false, false, false, false);
                        }
                    }
                    while (enumerator5.MoveNext());
                }
                this.m_LastActionWasApproximalRefreshDone = false;
            }
            // Backups are stored only after the refreshes above, so they hold the refreshed
            // meshes.
            DentalData.ToothPart.Backup_StoreData_And_Synchronize(this.GetAllPartsToModify(true));
            // Recorded after storing, so the next Prepare or Finish compares against this run's
            // mode.
            this.m_LastActionWasApproximal = new bool?(wasApproximal);
            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator7 = this.ApplicableTeeth.GetEnumerator();
            if (enumerator7.MoveNext())
            {
                do
                {
                    DentalData.Tooth current7 = enumerator7.Current;
                    DentalData.ToothPart partToModify5 = this.GetPartToModify(current7);
                    if (partToModify5 != null)
                    {
                        base.EnqueueToothPartMeshModifiedEvent(partToModify5, new DentalData.OnToothPartChangedEventArgs());
                    }
                }
                while (enumerator7.MoveNext());
            }
            // Redraw runs under an hourglass only when some part lacked a backup.
            if (flag3)
            {
                using (new DentalBaseDotNet.HourGlassHolder())
                {
                    scene.EnforceDrawNow();
                }
            }
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Prepares an adaptation run: on a switch between approximal and non-approximal mode,
        /// parts that already have backups are refreshed once, then backups of all parts to modify
        /// are stored and synchronized. A null last mode counts as no switch.
        /// </summary>
        protected virtual void PreparareAdaptationBackup([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool wasApproximal)
        {
            System.Collections.Generic.List<DentalData.Tooth>.Enumerator enumerator = this.ApplicableTeeth.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    DentalData.Tooth current = enumerator.Current;
                    DentalData.ToothPart partToModify = this.GetPartToModify(current);
                    if (partToModify != null)
                    {
                        // True when the mode stays the same, or when no mode has been recorded
                        // yet.
                        bool flag = (this.m_LastActionWasApproximal.GetValueOrDefault(wasApproximal) == wasApproximal);
                        if (!flag && !this.m_LastActionWasApproximalRefreshDone && partToModify.Backup_FindBackupID() >= 0)
                        {
                            partToModify.Refresh(true, false, false, false, false);
                        }
                    }
                }
                while (enumerator.MoveNext());
            }
            // This is set only on a switch, so later calls skip the refresh until
            // FinishAdaptationBackup clears the flag.
            if (this.m_LastActionWasApproximal.GetValueOrDefault(wasApproximal) != wasApproximal)
                this.m_LastActionWasApproximalRefreshDone = true;
            // Stored after the refresh so the backups reflect the refreshed parts.
            DentalData.ToothPart.Backup_StoreData_And_Synchronize(this.GetAllPartsToModify(true));
            System.GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Marker adaptation with no distance and both flags false.
        /// </summary>
        private void AdaptToothPartToApproximalMinThicknessMarkersSimpleWithoutAnyDistance(DentalData.ToothPart tp)
        {
            this.AdaptToothPartToApproximalMinThicknessMarkers(tp, null, false, false);
        }
        
        /// <summary>
        /// Passes true and true to the shared shape collider routine; the other two wrappers pass
        /// true, false and false, false.
        /// </summary>
        private static DentalBaseDotNet.RetVal ShapeCollider_RunSimulateValidShapeColliderForRestorationPartInfo(AdjustingOcclusionsProcessor.RestorationPartInfo ri)
        {
            return AdjustingOcclusionsProcessor.ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(ri, true, true);
        }
        
        /// <summary>
        /// Passes true and false to the shared shape collider routine.
        /// </summary>
        private static DentalBaseDotNet.RetVal ShapeCollider_RunApplyShapeColliderForRestorationPartInfoEverywhere(AdjustingOcclusionsProcessor.RestorationPartInfo ri)
        {
            return AdjustingOcclusionsProcessor.ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(ri, true, false);
        }
        
        /// <summary>
        /// Passes false and false to the shared shape collider routine.
        /// </summary>
        private static DentalBaseDotNet.RetVal ShapeCollider_RunApplyShapeColliderForRestorationPartInfoLocally(AdjustingOcclusionsProcessor.RestorationPartInfo ri)
        {
            return AdjustingOcclusionsProcessor.ShapeCollider_RunOrSimulateShapeColliderForRestorationPartInfo(ri, false, false);
        }
        
        /// <summary>
        /// With disposing true, managed and unmanaged resources are released through
        /// DisposeManagedResources and base.Dispose(true) still runs in the finally block despite
        /// the return. With disposing false, only unmanaged resources are released before
        /// base.Dispose(false).
        /// </summary>
        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.ReleaseUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }
        
        /// <summary>
        /// Per-restoration state for the shape collider routines: the first tooth, the restoration
        /// part, the viewer change numbers taken before the start, the shape collider part and a
        /// nullable record of whether the collider was violated before.
        /// </summary>
        protected class RestorationPartInfo
        {
            public DentalData.Tooth FirstTooth;
            public DentalData.ToothPart RestorationPart;
            public DentalBaseDotNet.ViewerObjectChangeNumbers ViewerObjectChangeNumbersBeforeStart;
            public DentalData.ToothPart ShapeCollider;
            public bool? ShapeColliderWasViolatedBefore;
            public RestorationPartInfo()
            {
            }
        }
    }
}
