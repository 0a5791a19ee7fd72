/*
 * Decides, tooth by tooth, whether a denture tooth and its gum may join one monoblock. Two
 * jaw-wide gingiva parameters choose whether the merged bottom-and-base part, the library gingiva
 * part, or either one is accepted. The public IsApplicableTooth runs the detailed check and then
 * adjusts the caller's priority from the flags that check reports. GetInputPartToMerge picks each
 * tooth's mesh, and ApplyAProcessToothBeforeAdaptationOrMerging reshapes a part's bottom through
 * the blockout routine. A static check reports when confidential parts block saving for
 * production, and temporary prepared parts kept in a locked dictionary are released on dispose.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalProcessors;

public class ProstheticMergeToMonoblockProcessor : MergePartsProcessor {
    public bool? IsUserInterfaceRequestedMonoblock;

    /// <summary>
    /// Names the UI control to load by its type name, turns on merging of meshes for milling and
    /// turns off jaw movement.
    /// </summary>
    public ProstheticMergeToMonoblockProcessor() {
        ControlTypeName = "DentalProcessorControls.ProstheticMergeToMonoblockProcessorControl";
        m_DongleModuleID = 9;
        m_MergeMeshesForMilling = true;
        JawMovementAllowed = false;
    }

    /// <summary>
    /// Returns false to reject a tooth and null to leave it in play; it never returns true. The ref
    /// flags say why: high priority for a pontic merged through the waxup scan, a missing root part
    /// under library gingiva (bottomMissingCase), or any prosthetic tooth found. tryTeeth and
    /// toothPriority are not read here.
    /// </summary>
    protected virtual bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority, ref bool anyToothHasHighPriority, ref bool bottomMissingCase, ref bool hasAnyProstheticToothRecoType) {
        if (t == null) return false;
        if (!DentalData.ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType)) {
            // With virtual gingiva design disabled, every reconstructed tooth yields null and no
            // flag is touched.
            if (!DentalData.Config.ApplicationSettings.VirtualGingivaDesignModeDisabled) {
                var tp = t.GetPartByType(GetInputParts());
                if (tp == null) return false;
                var only_adapted = DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockOnlyAdapted;
                // Both flags are combined over every tooth of the jaw, so one tooth's setting
                // decides the accepted parts for all of them.
                var any_gingiva_separately = IProcessorControl.GetCombinedParameterForAllTeeth(tp.Jaw.Teeth, DentalData.ConstructionParam.TotalProthesisAnyGingivaSeparately, only_adapted);
                var any_gingiva_connected = IProcessorControl.GetCombinedParameterForAllTeeth(tp.Jaw.Teeth, DentalData.ConstructionParam.TotalProthesisAnyGingivaContinuous, DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysUseUnAdapted);
                List<DentalData.ToothPartType> parts = new();
                // Accepted parts: separate gingiva alone gives the merged bottom part, continuous
                // alone gives library gingiva, neither gives both, and both together reject the
                // tooth.
                if (any_gingiva_separately) {
                    if (any_gingiva_connected) return false;
                    parts.Add(DentalData.ToothPartType.ToothBottomAndToothBaseMerged);
                }
                else {
                    if (any_gingiva_connected)
                        parts.Add(DentalData.ToothPartType.LibraryGingivaParasoidal);
                    else {
                        parts.Add(DentalData.ToothPartType.ToothBottomAndToothBaseMerged);
                        parts.Add(DentalData.ToothPartType.LibraryGingivaParasoidal);
                    }
                }
                var part_matched = false;
                foreach (var part in parts) {
                    if (tp.PartType == part) {
                        part_matched = true;
                        break;
                    }
                }
                // Even an accepted library gingiva part needs the root part on the same tooth;
                // without it the tooth is rejected and bottomMissingCase is set.
                if (part_matched) {
                    if (tp.PartType == DentalData.ToothPartType.LibraryGingivaParasoidal && t.GetPartByType(DentalData.ToothPartType.LibraryToothRootParasoidal) == null) {
                        bottomMissingCase = true;
                        return false;
                    }
                }
                else if (tp.Jaw != null) {
                    // A null IsUpper selects the lower arch; within it, the first tooth holding an
                    // accepted part wins, checking parts in list order, and the same root rule
                    // applies to that tooth.
                    var jaw_teeth = t.IsUpper == true ? tp.Jaw.UpperTeeth : tp.Jaw.LowerTeeth;
                    DentalData.Tooth? found_tooth = null;
                    DentalData.ToothPart? found_part = null;
                    foreach (var tooth in jaw_teeth) {
                        foreach (var part in parts) {
                            if (tooth[part] != null) {
                                found_tooth = tooth;
                                found_part = tooth[part];
                                break;
                            }
                        }
                        if (found_tooth != null) break;
                    }
                    if (found_tooth == null || found_part == null) return false;
                    if (found_part.PartType == DentalData.ToothPartType.LibraryGingivaParasoidal) {
                        var has_base = found_tooth.GetPartByType(DentalData.ToothPartType.LibraryToothRootParasoidal) != null;
                        bottomMissingCase = !has_base;
                        if (!has_base)
                            return false;
                    }
                }
                // The separate-gingiva flag goes in as the second argument, so with separate
                // gingiva a library gingiva part alone does not make the tooth a pontic here.
                if (IsPonticThatMustBemergedUsingVirtualWaxupScan(t, any_gingiva_separately)) {
                    hasAnyProstheticToothRecoType = true;
                    anyToothHasHighPriority = true;
                }
                else if (t[DentalData.ToothPartType.ProstheticToothTop] != null) {
                    // Since && binds before ||, a merged bottom part sets the flag whatever the
                    // gingiva mode is.
                    if (!any_gingiva_separately && t[DentalData.ToothPartType.LibraryGingivaParasoidal] != null || t[DentalData.ToothPartType.ToothBottomAndToothBaseMerged] != null) hasAnyProstheticToothRecoType = true;
                }
                // Only reached by a tooth that passed, so any bottom-missing mark from an earlier
                // call is cleared.
                bottomMissingCase = false;
            }
            return null;
        }
        return false;
    }

    /// <summary>
    /// The three locals receive high priority, bottom missing and any prosthetic tooth, in that
    /// order; the third is not used. On a null or true result without high priority, a negative
    /// priority is raised to 0 (for example, -2 becomes 0). A missing bottom drops a positive
    /// priority to 0, so that the JawAdaptationBlockoutProcessor runs first.
    /// </summary>
    public override bool? IsApplicableTooth(DentalData.Tooth t, List<DentalData.Tooth> tryTeeth, ref int toothPriority) {
        bool defaultValue1 = false;
        bool defaultValue2 = false;
        bool defaultValue3 = false;
        var res = IsApplicableTooth(t, tryTeeth, ref toothPriority, ref defaultValue1, ref defaultValue2, ref defaultValue3);
        if (res ?? true) {
            if (!defaultValue1) {
                if (toothPriority < 0) toothPriority = 0;
            }
        }
        if (defaultValue2 && toothPriority > 0) {
            toothPriority = 0;
        }
        return res;
    }

    public override DentalData.ToothPartTypeCollection GetModifiedParts()
        => new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.Prosthesis);

    /// <summary>
    /// Any of these three parts lets GetPartByType in IsApplicableTooth find the tooth's part; the
    /// merge writes the Prosthesis part.
    /// </summary>
    public override DentalData.ToothPartTypeCollection GetInputParts()
        => new(DentalData.ToothPartType.ToothBottomAndToothBaseMerged, DentalData.ToothPartType.LibraryGingivaParasoidal, DentalData.ToothPartType.ProstheticToothTop);

    public override DentalData.ToothPartTypeCollection GetModifiedPartsIndirectly()
        => new();

    public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        => new();

    /// <summary>
    /// Passes the three part types as the necessary ones to ToothSorter.FindBridges and returns its
    /// list unchanged, null or empty included.
    /// </summary>
    public override List<DentalData.ToothList> FindBridgesToMerge(List<DentalData.Tooth> ApplicableTeeth, bool ignoreWaxupsAndBiteSplints) {
        var necessary_tooth_part_types = new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.ScannedToothTop, DentalData.ToothPartType.LibraryGingivaParasoidal, DentalData.ToothPartType.ToothBottomAndToothBaseMerged);
        var ret = DentalData.ToothSorter.FindBridges(ApplicableTeeth, true, true, necessary_tooth_part_types);
        if (ret != null && ret.Count > 0) return ret;
        return ret;
    }

    /// <summary>
    /// A single-tooth run always reports Skipped, so this processor does no per-tooth work.
    /// </summary>
    protected override RetVal RunInternalOnSingleTooth(DentalData.Tooth? t) => RetVal.Skipped;
    /// <summary>
    /// Prefers the prosthetic tooth top. A part is returned only if it has a mesh, after its
    /// transformation has been applied to that mesh; the out flag is always false.
    /// </summary>
    public unsafe virtual DentalData.ToothPart? GetInputPartToMerge(DentalData.Tooth? t, out bool out_parteedsToBeClosed) {
        DentalData.ToothPart? tp = t[DentalData.ToothPartType.ProstheticToothTop];
        if (tp == null) {
            if (t[DentalData.ToothPartType.ToothBottomAndToothBaseMerged] != null && DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockWithoutProstheticTooth) {
                // The fallback to the adapted tooth and then the prepared tooth applies only when
                // a merged bottom part exists and the setting allows merging without a prosthetic
                // tooth.
                tp = t.GetPartByType(DentalData.ToothPartType.Adaption);
                if (tp == null) tp = t.GetPartByType(DentalData.ToothPartType.PreparedTooth);
            }
        }
        if (tp != null && tp.GetMesh() != null) {
            tp.ApplyTransformationToMesh();
            out_parteedsToBeClosed = false;
            return tp;
        }
        out_parteedsToBeClosed = false;
        return null;
    }

    /// <summary>
    /// Returns true only if the tooth's monoblock mode and settings permit it and the tooth has a
    /// prosthetic top plus a merged bottom, or plus library gingiva when the second argument is
    /// false.
    /// </summary>
    public static bool IsPonticThatMustBemergedUsingVirtualWaxupScan(DentalData.Tooth? t, bool prostheticMergeToMonoblockAllowMergeToMonoblockOnlyAdapted) {
        if (t == null) return false;
        var mode = t.GetConstructionParamAsEnum(DentalData.ConstructionParam.ProstheticMonoblockMode, DentalData.ProstheticMonoblockMode.Unknown);
        var def_yes = mode == DentalData.ProstheticMonoblockMode.ProsthesisMonoblock;
        // A null setting falls back to def_yes, which is true only in ProsthesisMonoblock mode, so
        // with mode Unknown and no setting, allow is false and the tooth is rejected.
        var allow = (DentalData.ProstheticToothSet.UseDuplicateDentureToothWorkflow(t) == true ? DentalData.Config.ApplicationSettings.DuplicateDentureAllowMergeToMonoblockInWizard ?? def_yes : DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockInWizard ?? def_yes);
        if (mode == DentalData.ProstheticMonoblockMode.Unknown) {
            if (!allow) return false;
            if (!string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex)) {
                // The pattern is compiled once into the static field and reused. On a bad pattern
                // the error is reported and the setting is cleared, so later calls skip the
                // material check instead of compiling again.
                if (TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex == null) {
                    try {
                        TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex = new Regex(DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex, RegexOptions.CultureInvariant);
                    }
                    catch (Exception e) {
                        DentalConfig.ErrorReporting.HandleException(new Exception("TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex(" + DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex + ")", e), false);
                        DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex = null;
                    }
                }
                if (TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex != null) {
                    // Material falls back from monoblock to gingiva to general material; a match
                    // on the trimmed text rejects the tooth.
                    var mat = t.MaterialProstheticMonoblock;
                    if (string.IsNullOrEmpty(mat)) mat = t.MaterialProstheticGingiva;
                    if (string.IsNullOrEmpty(mat)) mat = t.Material;
                    if (!string.IsNullOrEmpty(mat)) {
                        try {
                            if (TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex.Match(mat.Trim()).Success) return false;
                        }
                        catch (Exception e) {
                            DentalConfig.ErrorReporting.HandleException(new Exception("TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegexMatching(" + DentalData.Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex + ")", e), false);
                        }
                    }
                }
            }
        }
        else if (mode == DentalData.ProstheticMonoblockMode.ProsthesisMonoblock) {
            if (!allow) return false;
        }
        else if (mode != DentalData.ProstheticMonoblockMode.OnlyGingivaMonoblock && mode != DentalData.ProstheticMonoblockMode.OnlyProsthesisMonoblock) return false;
        if (t[DentalData.ToothPartType.ProstheticToothTop] != null &&
        ((!prostheticMergeToMonoblockAllowMergeToMonoblockOnlyAdapted && t[DentalData.ToothPartType.LibraryGingivaParasoidal] != null) || t[DentalData.ToothPartType.ToothBottomAndToothBaseMerged] != null))
            return true;
        return false;
    }

    /// <summary>
    /// Both overloads count every part and every tooth as affected.
    /// </summary>
    public override bool IsProstheticMonoblockAffectedInToothByThisProcesor(DentalData.ToothPart tp) => true;
    public override bool? IsProstheticMonoblockAffectedInToothByThisProcesor(DentalData.Tooth t) => true;
    /// <summary>
    /// Returns true as soon as one affected tooth's merge part blocks saving, otherwise null; it
    /// never returns false. The part is chosen as in GetInputPartToMerge, but without the setting
    /// check.
    /// </summary>
    public static bool? IsProstheticMonoblockNotPossibleToBeSavedDueToConfidentialFileRestrictions(List<DentalData.Tooth>? affectedTeeth) {
        if (affectedTeeth != null && affectedTeeth.Count > 0) {
            foreach (var t in affectedTeeth) {
                var p = t[DentalData.ToothPartType.ProstheticToothTop];
                if (p == null) {
                    if (t[DentalData.ToothPartType.ToothBottomAndToothBaseMerged] != null) {
                        p = t[DentalData.ToothPartType.Adaption];
                        if (p == null) p = t[DentalData.ToothPartType.PreparedTooth];
                    }
                    if (p == null) continue;
                }
                // A part with no triangles or without the confidential mark never blocks.
                if (p.TriangleCount == 0 || !p.IsConfidential) continue;
                // When only bottom-vertex opening is allowed, a part whose flags equal one of
                // these four values is exempt. The next block does the same for vestibular noising
                // alone. If both or neither opening is allowed, neither exemption applies.
                if (p.IsConfidential
                    && (p.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemoved") ?? 0) > 0
                    && (p.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenNoisingVestibularSides") ?? 0) <= 0) {
                    var flags = p.GetMeshData_Int("IsConfidentialActivatedFlags") ?? 0;
                    if (flags == 11 || flags == 15 || flags == 43 || flags == 47) continue;
                }
                if (p.IsConfidential
                    && (p.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenNoisingVestibularSides") ?? 0) > 0
                    && (p.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemoved") ?? 0) <= 0) {
                    var flags = p.GetMeshData_Int("IsConfidentialActivatedFlags") ?? 0;
                    if (flags == 19 || flags == 23 || flags == 51 || flags == 55) continue;
                }
                // A crypto-only part is exempt when a crypto save extension is set and bit 0 of
                // its flags is clear. Otherwise it blocks unless the LCSDFA setting is on and the
                // viewer supports LCSDFA.
                if (p.SaveFileForProductionDisabledForThisPartBecauseOfCryptoOnly) {
                    if (!string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.CryptoMeshSaveExtension)
                        && ((p.GetMeshData_Int("IsConfidentialActivatedFlags") ?? 0) & 1) == 0) continue;
                    if (!DentalData.Config.ApplicationSettings.AllowSaveFileForProductionForProstheticMonoblockModelsWithLCSDFA) return true;
                    if (!DentalBaseDotNet.Viewer.LCSDFASupported) return true;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Runs the blockout routine on a part's bottom. It returns Skipped for a null or empty part or
    /// when the work is already done, and throws UserBreakException when the watchdog is cancelled
    /// before or after.
    /// </summary>
    public static RetVal ApplyAProcessToothBeforeAdaptationOrMerging(DentalData.Tooth? t, DentalData.ToothPart tpToPotentionallyDeformBottomIfNotDoneYet, ViewerObject? temporaryViewerObjectToDeformOrNullptr, bool isBeforeAdaptation, AsyncOperationWatchDog? wd) {
        if (
            tpToPotentionallyDeformBottomIfNotDoneYet != null
            && tpToPotentionallyDeformBottomIfNotDoneYet.TriangleCount != 0
            ) {
            // The part may belong to at most one tooth and, if bound, to t itself; a null t always
            // throws.
            if (t == null
                || tpToPotentionallyDeformBottomIfNotDoneYet.Teeth.Count > 1
                || (tpToPotentionallyDeformBottomIfNotDoneYet.Tooth != null && !ReferenceEquals(t, tpToPotentionallyDeformBottomIfNotDoneYet.Tooth)))
                throw new ArgumentException("Invalid Tooth");
            if (wd != null && wd.CancellationPending) throw new UserBreakException();
            // Skips when the part is marked as having its bottom vertices removed and the
            // temporary object, if given, carries the same mark.
            if ((tpToPotentionallyDeformBottomIfNotDoneYet.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemovedDone") ?? 0) > 0 && (temporaryViewerObjectToDeformOrNullptr == null || (temporaryViewerObjectToDeformOrNullptr.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemovedDone") ?? 0) > 0)) return RetVal.Skipped;
            var tmp = new AProcessToothInfo();
            tmp.gingivas = new();
            if (t[DentalData.ToothPartType.LibraryGingivaParasoidal] != null) tmp.gingivas.Add(t[DentalData.ToothPartType.LibraryGingivaParasoidal]!);
            // The root part is passed as the bottom cut only before adaptation.
            tmp.scanDataBottomCutMesh = isBeforeAdaptation ? t[DentalData.ToothPartType.LibraryToothRootParasoidal] : null;
            tmp.m_WatchDog = wd;
            tmp.MergeMeshesForMilling = false;
            tmp.resultObject = temporaryViewerObjectToDeformOrNullptr;
            tmp.tp = tpToPotentionallyDeformBottomIfNotDoneYet;
            tmp.freeCryptoFlags = false;
            Module1.BlockoutProcessorForAnyToothOrGingivaInDifferentConfigurationVariants(tmp);
            if (tmp.rv.HasValue && tmp.rv.Value == RetVal.OK) {
                var obj = tmp.resultObject;
                // The new result is copied into the part only when no temporary object was
                // supplied and a non-empty object distinct from the part came back.
                if (obj != null && obj.TriangleCount > 0 && temporaryViewerObjectToDeformOrNullptr == null && !ReferenceEquals(tmp.resultObject, tpToPotentionallyDeformBottomIfNotDoneYet)) {
                    tpToPotentionallyDeformBottomIfNotDoneYet.CopyMeshFrom(tmp.resultObject);
                    obj?.Dispose();
                }
            }
            var temp1 = tmp.resultObject;
            // Any result that is neither the part nor the caller's temporary object is disposed;
            // the caller's object is never disposed here.
            if (temp1 != null && !ReferenceEquals(temp1, tpToPotentionallyDeformBottomIfNotDoneYet) && !ReferenceEquals(tmp.resultObject, temporaryViewerObjectToDeformOrNullptr)) {
                var temp2 = tmp.resultObject;
                temp2?.Dispose();
            }
            if (wd != null && wd.CancellationPending) throw new UserBreakException();
            // A routine that left rv unset counts as Error.
            return tmp.rv ?? RetVal.Error;
        }
        return RetVal.Skipped;
    }

    public override DentalData.ConstructionParamCollection GetModifiedConstructionParameters() {
        var cp = base.GetModifiedConstructionParameters();
        // Adds the four gingiva parameters read or set by this step to the base list.
        cp.AddRange(new DentalData.ConstructionParamCollection(DentalData.ConstructionParam.TotalProthesisAnyGingivaAdaptedOriginalConnectionPreservingProcessing, DentalData.ConstructionParam.TotalProthesisAnyGingivaSeparately, DentalData.ConstructionParam.TotalProthesisAnyGingivaAdaptedOriginalConnectionPreservingProcessingUntilDistance, DentalData.ConstructionParam.TotalProthesisAnyGingivaContinuous));
        return cp;
    }
    /// <summary>
    /// Maps a part to its temporary prepared part; cleanup removes each value from the model and
    /// disposes it while holding the dictionary's own lock.
    /// </summary>
    protected readonly Dictionary<DentalData.ToothPart, DentalData.ToothPart> _temporaryPreparedParts = new();
    protected void CleanupTemporaryPreparedParts() {
        lock (_temporaryPreparedParts) {
            foreach (var part in _temporaryPreparedParts.Values) {
                part.RemovePart();
                part.Dispose();
            }
        }
    }

    /// <summary>
    /// Reports that no part joins a merged bridge now.
    /// </summary>
    protected override bool WillPartBeInMergedBridgeNow(DentalData.Tooth t, DentalData.ToothPart topPart) => false;

    protected override void Dispose(bool disposing) {
        try {
            // Cleanup sits in try so that base disposal in finally runs even if a part fails to
            // release.
            CleanupTemporaryPreparedParts();
        }
        finally {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Shared by all instances and threads; it is built once from the setting and not rebuilt while
    /// it is non-null.
    /// </summary>
    private static Regex? TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex = null;
};
