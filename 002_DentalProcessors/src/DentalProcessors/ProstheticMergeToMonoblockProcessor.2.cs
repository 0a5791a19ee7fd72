/*
 * Builds the ProstheticMonoblock part of a total prosthesis by deciding which teeth, pontic ridge
 * bars and lingual monoblock parts may be merged. Applicability is split in two: the protected
 * IsApplicableTooth overload rejects teeth or returns null to let them pass, and reports flags
 * that the public override turns into priority changes. Static helpers decide whether a pontic
 * must be merged, whether confidential parts block saving, and run the AProcessTooth bottom
 * deformation, copying or disposing its result. Temporary prepared parts sit in a locked
 * dictionary and are released on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using DentalBase;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;
using DentalHelperLib;
using DentalHelperLib.Math;

using DialogResult = System.Windows.Forms.DialogResult;
using DialogResult2 = System.Windows.MessageBoxResult;
using CreateColoredMergeMeshes = DentalHelperLib.IProcessor.CreateColoredMergeMeshes;
using Config = DentalData.Config;
using ErrorReporting = DentalConfig.ErrorReporting;
using wd = DentalBaseDotNet.Autodispose<DentalBaseDotNet.AsyncOperationWatchDog>;

namespace DentalProcessors
{
    public class ProstheticMergeToMonoblockProcessor: MergePartsProcessor
    {
        public bool? IsUserInterfaceRequestedMonoblock;
        /// <summary>
        /// Values must be ViewerObject instances, because CleanupTemporaryPreparedParts casts each
        /// value to ViewerObject, removes its part and disposes it.
        /// </summary>
        protected readonly Dictionary<ToothPart, ToothPart> _temporaryPreparedParts = new Dictionary<ToothPart, ToothPart>();

        /// <summary>
        /// Shared by all instances and built lazily from the matching application setting on first
        /// use; once built it is reused even if the setting text changes later.
        /// </summary>
        private static Regex TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex;

        /// <summary>
        /// Sets the merge-for-milling flag and disables jaw movement for this processor.
        /// </summary>
        public ProstheticMergeToMonoblockProcessor()
        {
            ControlTypeName = "DentalProcessorControls.ProstheticMergeToMonoblockProcessorControl";
            m_DongleModuleID = 9;

            m_MergeMeshesForMilling = true;

            JawMovementAllowed = false;
        }

        /// <summary>
        /// Both branches clean up temporary prepared parts first and pass the same disposing value
        /// to the base in a finally block, so base disposal still runs if the cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CleanupTemporaryPreparedParts();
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
                    CleanupTemporaryPreparedParts();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        // <summary>
        // This is a divided helper version of IsApplicableTooth with a few other rules that are specific to this processor.
        // It additionally reports whether any tooth has high priority, whether the bottom case is missing
        // and whether there is any prosthetic tooth to merge.
        // </summary>
        protected virtual bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority, ref bool anyToothHasHighPriority, ref bool bottomMissingCase, ref bool hasAnyProstheticToothRecoType)
        { unchecked { unsafe {
            // Result meaning: false rejects the tooth and null lets it pass on; this overload
            // never returns true.
            if (t == null)
            {
                return false;
            }
            else if (ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType))
            {
                return false;
            }
            else if (Config.ApplicationSettings.VirtualGingivaDesignModeDisabled)
            {
                
                // Returns before any ref flag is written, so the flags keep whatever values the
                // caller passed in.
                return null; // call base implementation
            }

            // Takes the tooth's part matching one of the input part types (bite teeth, lingual
            // monoblock or pontic ridge bar); a tooth with none of them is rejected.
            ToothPart mandibularPart = t.GetPartByType(GetInputParts());
            if (mandibularPart == null)
            {
                return false;
            }

            // check config
            bool ignoreWaxupsAndBiteSplints = Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockOnlyAdapted;
            // Both switches are combined over every tooth of the part's jaw, with the related
            // application setting passed along, so one jaw-wide answer drives the part selection
            // below.
            bool mustBeExternal = IProcessorControl.GetCombinedParameterForAllTeeth(mandibularPart.Jaw.Teeth, ConstructionParam.InternalPreparationProsthesisBiteMerged, ignoreWaxupsAndBiteSplints);

            bool allowOnlyExternal = Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockAlwaysUseUnAdapted;
            bool requiresBreakOutArch = IProcessorControl.GetCombinedParameterForAllTeeth(mandibularPart.Jaw.Teeth, ConstructionParam.OuterPrepMergeModel, allowOnlyExternal);

            List<ToothPartType> partsFormergetoMonobloc = new List<ToothPartType>(); // we need a list because for some teeth we merge BiteTeethOptimized and for other only MonoblockBiteLingual, see TotalProsthesesRecoTypePartialTeeth_1.stl
            // Mode table: external plus break-out arch rejects the tooth, external alone merges
            // only BiteTeethOptimized, break-out arch alone merges only MonoblockBiteLingual, and
            // neither merges both types.
            if (mustBeExternal)
            {
                if (requiresBreakOutArch)
                {
                    return false; // skip mixed mode
                }

                partsFormergetoMonobloc.Add(ToothPartType.BiteTeethOptimized);
            }
            else if (requiresBreakOutArch)
            {
                partsFormergetoMonobloc.Add(ToothPartType.MonoblockBiteLingual);
            }
            else
            {
                partsFormergetoMonobloc.Add(ToothPartType.BiteTeethOptimized);
                partsFormergetoMonobloc.Add(ToothPartType.MonoblockBiteLingual);
            }


            // If the tooth's own input part is a merge type it is checked directly; otherwise, for
            // example with a pontic ridge bar, some tooth of the jaw must carry a merge type.
            bool isPartToMerge = false;
            foreach (ToothPartType partType in partsFormergetoMonobloc)
            {
                if (mandibularPart.PartType == partType)
                {
                    isPartToMerge = true;
                    break;
                }
            }

            if (isPartToMerge)
            {
                // we also want the antagonist Monoblock to exist to merge lingually, see TotalProsthesesRecoTypePartialTeeth_1_BiteCrushSurfaceUpper.stl
                if (mandibularPart.PartType == ToothPartType.MonoblockBiteLingual && t.GetPartByType(ToothPartType.AntagonistBiteOptimized) == null)
                {
                    // Only the two rejection paths set this flag to true; the public override then
                    // drops a positive priority to 0.
                    bottomMissingCase = true; // we need a bottom case even without forbidden parts
                    return false;
                }
            }
            else if (mandibularPart.Jaw != null)
            {
                Tooth antagonistTooth = null;
                ToothPart antagonistPart = null;

                // Despite the variable names, this walks the teeth of the same arch as t, and the
                // lower teeth when IsUpper is false or null. The first tooth carrying any listed
                // merge type, tried in list order, is taken.
                foreach (Tooth tAnt in t.IsUpper == true ? mandibularPart.Jaw.UpperTeeth : mandibularPart.Jaw.LowerTeeth)
                {
                    foreach (ToothPartType partForm in partsFormergetoMonobloc)
                    {
                        if (tAnt[partForm] != null)
                        {
                            antagonistTooth = tAnt;
                            antagonistPart = tAnt[partForm];
                            break;
                        }
                    }

                    if (antagonistPart != null)
                    {
                        break; // this tooth contains a part that will be merged without the need of new inputs, allow to go on!
                    }
                }

                if (antagonistPart == null)
                {
                    return false; // no parts existing that are in our list, so we cannot merge
                }

                // Same rule as for the tooth's own part: a lingual monoblock needs an
                // AntagonistBiteOptimized part on its tooth, otherwise the bottom case is flagged
                // and t is rejected.
                if (antagonistPart.PartType == ToothPartType.MonoblockBiteLingual && antagonistTooth.GetPartByType(ToothPartType.AntagonistBiteOptimized) == null)
                {
                    bottomMissingCase = true; // we need a bottom case even without forbidden parts

                    return false;
                }
            }


            // pontics to merge with the new Library Workflow when merging with jaw scan
            if (IsPonticThatMustBemergedUsingVirtualWaxupScan(t, mustBeExternal))
            {
                // A pontic accepted by IsPonticThatMustBemergedUsingVirtualWaxupScan raises both
                // flags.
                hasAnyProstheticToothRecoType = true;
                anyToothHasHighPriority = true;
            }
            else if (t[ToothPartType.PonticRidgeBar] != null)
            {
                if ((!mustBeExternal && t[ToothPartType.MonoblockBiteLingual] != null) || t[ToothPartType.BiteTeethOptimized] != null)
                {
                    // A ridge bar without that acceptance still counts as prosthetic work when a
                    // merge part is present; under mustBeExternal a lingual monoblock alone is not
                    // enough.
                    hasAnyProstheticToothRecoType = true;
                }
            }

            // Reached only on the pass path, so a tooth that is let through never reports a
            // missing bottom.
            bottomMissingCase = false;

            return null; // go on with base processor
        } } }

        // IsApplicableTooth, which checks:
        // priority: high is for replaceable teeth (RecoTypePonticLow or RecoTypePonticRidgeBar), low is for any other existing tooth
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        { unchecked { unsafe {
            bool? baseResult;
            // Fresh flags per call; when the helper returns early (null tooth, disabled gingiva
            // mode, no input part) they stay false.
            bool anyToothHasHighPriority = false;
            bool bottomMissingCase = false;
            bool hasAnyProstheticToothRecoType = false;

            baseResult = IsApplicableTooth(t, tryTeeth, ref toothPriority, ref anyToothHasHighPriority, ref bottomMissingCase, ref hasAnyProstheticToothRecoType);

            // Priority is raised only when the tooth is not rejected, so both true and null
            // results pass through here.
            if (baseResult != false)
            {
                // Without a high-priority tooth a negative priority is lifted to 0 while positive
                // values stay, for example -2 becomes 0 and 3 stays 3; with such a tooth the
                // priority is left as it was.
                if (!anyToothHasHighPriority)
                {
                    // in case of mixture (see TestCaseTotalProstheses\TotalProsthesesMixedMode_7.dcd) with many healthy teeth, prosthetic teeth, and pontics
                    // we might be treated as high, we won't apply this then, but only if any teeth have explicitly been reported as anyToothHasHighPriority
                    if (toothPriority < 0)
                    {
                        toothPriority = 0;
                    }
                }
            }

            // bottomMissingCase is only true when the helper rejected the tooth; a positive
            // priority then falls to 0, for example 2 becomes 0, while 0 and negative values stay.
            if (bottomMissingCase && toothPriority > 0)
            {
                toothPriority = 0; // so that the JawAdaptationBlockoutProcessor will be allowed to run BEFORE us
            }

            return baseResult;
        } } }

        /// <summary>
        /// Only ProstheticMonoblock is reported as written; the input parts are read but not listed
        /// as modified.
        /// </summary>
        public override ToothPartTypeCollection GetModifiedParts()
        {
            // we are not modifying ProstheticTooth!
            return new ToothPartTypeCollection(
                ToothPartType.ProstheticMonoblock
                );
        }

        /// <summary>
        /// These types decide which part IsApplicableTooth picks through GetPartByType;
        /// PonticRidgeBar is also the first choice in GetInputPartToMerge.
        /// </summary>
        public override ToothPartTypeCollection GetInputParts()
        {
            return new ToothPartTypeCollection(
                ToothPartType.BiteTeethOptimized, // old version
                ToothPartType.MonoblockBiteLingual, // init version from library, will be used if lingual is not missing
                ToothPartType.PonticRidgeBar
                );
        }

        public override ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return new ToothPartTypeCollection();
        }

        /// <summary>
        /// No parts are forbidden, so no existing part stops this processor from applying.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            return new ToothPartTypeCollection();
        }

        public override List<ToothList> FindBridgesToMerge(List<Tooth> ApplicableTeeth, bool ignoreWaxupsAndBiteSplints)
        {
            ToothPartTypeCollection bridgingParts = new ToothPartTypeCollection(
                                                ToothPartType.TCAD,
                                                ToothPartType.MonoblockBiteLingual,
                                                ToothPartType.BiteTeethOptimized // old version
                                                );

            // Teeth are grouped by ToothSorter.FindBridges over TCAD, lingual monoblock and bite
            // parts; its result, null or empty included, is returned unchanged.
            List<ToothList> desiredLists = ToothSorter.FindBridges(ApplicableTeeth, true, true, bridgingParts);
            if ((desiredLists != null) && (desiredLists.Count > 0))
                return desiredLists;

            return desiredLists;
        }

        /// <summary>
        /// Single-tooth runs always report NO_RESULT; nothing is produced per tooth by this method.
        /// </summary>
        protected override RetVal RunInternalOnSingleTooth(Tooth t)
        {
            return RetVal.NO_RESULT;
        }

        public unsafe virtual ToothPart GetInputPartToMerge(Tooth t, out bool out_parteedsToBeClosed)
        { unchecked {
            ToothPart inputPartToMerge = null;

            // This implementation always reports false for the out flag.
            out_parteedsToBeClosed = false;

            if (inputPartToMerge == null)
            {
                // Preference order: PonticRidgeBar first; only when it is missing, the tooth has
                // BiteTeethOptimized and the setting allows merging without a prosthetic tooth,
                // BiteCrushToothSurfaceHalfUpper and then BiteCrushToothSurface.
                inputPartToMerge = t[ToothPartType.PonticRidgeBar]; // pontics only exist for total prosthesis and are anyways never taken from the library

                if (inputPartToMerge == null)
                {
                    if (t[ToothPartType.BiteTeethOptimized] != null && Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockWithoutProstheticTooth)
                    {
                        inputPartToMerge = t.GetPartByType(ToothPartType.BiteCrushToothSurfaceHalfUpper);

                        if (inputPartToMerge == null)
                        {
                            inputPartToMerge = t.GetPartByType(ToothPartType.BiteCrushToothSurface);
                        }
                    }

                    if (inputPartToMerge == null)
                    {
                        return null;
                    }
                }
            }

            // A part without a mesh yields null; otherwise its transformation is applied to the
            // mesh on the part itself, on every call, before it is returned.
            if (inputPartToMerge.GetMesh() != null)
            {
                inputPartToMerge.ApplyTransformationToMesh();

                return inputPartToMerge;
            }

            return null;
        } }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public static bool IsPonticThatMustBemergedUsingVirtualWaxupScan(Tooth t, bool prostheticMergeToMonoblockAllowMergeToMonoblockOnlyAdapted)
        { unchecked {
            // The second argument decides whether a lingual monoblock alone can qualify a ridge
            // bar: when it is true only BiteTeethOptimized does.
            if (t == null)
                return false;


            // when we want to adapt to the patient, we only merge using the library motif or a waxup scan to make very certain to get very good motifs over the pontic,
            // else, we do not, so the detail size stays small and nice looking, see TestCaseTotalProstheses\TotalProsthesesOnlyPonticLow_04.dcd
            var monobloticMode = t.GetConstructionParamAsEnum(ConstructionParam.ProstheticMonoblockMode, ProstheticMonoblockMode.Unspecified);


            bool isConfigAllowMergeToMonoblockInWizard;
            // UseDuplicateDentureToothWorkflow must be exactly true to use the duplicate-denture
            // setting; false or null selects the total prosthesis one. An unset setting falls back
            // to whether the mode is WithoutAdaptationBlockout.
            if (ProstheticToothSet.UseDuplicateDentureToothWorkflow(t)==true)
                isConfigAllowMergeToMonoblockInWizard = Config.ApplicationSettings.DuplicateDentureAllowMergeToMonoblockInWizard ?? (monobloticMode == ProstheticMonoblockMode.WithoutAdaptationBlockout);
            else
                isConfigAllowMergeToMonoblockInWizard = Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockInWizard ?? (monobloticMode == ProstheticMonoblockMode.WithoutAdaptationBlockout);
            

            // Decision by mode: Unspecified needs the setting and a non-matching material,
            // WithoutAdaptationBlockout needs the setting, Adapted and MixedMode go straight on,
            // and every other mode rejects. Example: Unspecified with the setting unset falls back
            // to false and returns false.
            if (monobloticMode == ProstheticMonoblockMode.Unspecified)
            {
                if (!isConfigAllowMergeToMonoblockInWizard)
                {
                    return false; // merge to monoblock must always be confirmed
                }

                // judge by material, matching materials skip the merge to monoblock
                if (!String.IsNullOrWhiteSpace(Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex))
                {
                    // The regex is compiled once, culture-invariant. If the pattern fails to
                    // compile, the error is reported and the setting is cleared, so later calls
                    // skip this block instead of failing again.
                    if (TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex == null)
                    {
                        try
                        {
                            TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex = new Regex(Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex, RegexOptions.CultureInvariant);
                        }
                        catch (Exception E)
                        {
                            ErrorReporting.HandleException(new Exception("TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex(" + Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex + ")", E), false);

                            // in case of erros, we have to define a valid value so that it is not checking for the error again and again
                            Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex = null;
                        }
                    }

                    if (TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex != null)
                    {
                        // Material comes from the monoblock, then the gingiva, then the tooth
                        // itself, using the first non-empty one; it is trimmed before matching,
                        // and a match rejects the pontic. A matching failure is reported and
                        // treated as no match.
                        string material = t.MaterialProstheticMonoblock;

                        if (String.IsNullOrEmpty(material))
                        {
                            material = t.MaterialProstheticGingiva;
                        }

                        if (String.IsNullOrEmpty(material))
                        {
                            material = t.Material; // library part
                        }

                        if (!String.IsNullOrEmpty(material))
                        {
                            try
                            {
                                string operativeMaterial = material.Trim();

                                if (TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex.Match(operativeMaterial).Success)
                                {
                                    return false;
                                }
                            }
                            catch (Exception E)
                            {
                                ErrorReporting.HandleException(new Exception("TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegexMatching(" + Config.ApplicationSettings.TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex + ")", E), false);
                            }
                        }
                    }
                }
            }
            else if (monobloticMode == ProstheticMonoblockMode.WithoutAdaptationBlockout)
            {
                if (!isConfigAllowMergeToMonoblockInWizard)
                {
                    return false; // merge to monoblock must always be confirmed
                }
            }
            else if (monobloticMode != ProstheticMonoblockMode.Adapted && monobloticMode != ProstheticMonoblockMode.MixedMode)
            {
                return false; // material based waxup not merged to monoblock automatically
            }

            // After the mode checks, true still needs a PonticRidgeBar plus BiteTeethOptimized, or
            // plus a lingual monoblock when the second argument is false.
            if (t[ToothPartType.PonticRidgeBar] != null)
            {
                if ((!prostheticMergeToMonoblockAllowMergeToMonoblockOnlyAdapted && t[ToothPartType.MonoblockBiteLingual] != null) || t[ToothPartType.BiteTeethOptimized] != null)
                {
                    return true;
                }
            }

            return false;
        } }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public override bool IsProstheticMonoblockAffectedInToothByThisProcesor(ToothPart tp) {
            // Every part, and in the overload below every tooth, counts as affected by this
            // processor.
            return true;
        }

        public override bool? IsProstheticMonoblockAffectedInToothByThisProcesor(Tooth t)
        { unchecked { unsafe {
            return true;
        } } }

        public static bool? IsProstheticMonoblockNotPossibleToBeSavedDueToConfidentialFileRestrictions(List<Tooth> affectedTeeth)
        { unchecked {
            ToothPart tp;

            // Returns null for no teeth and when no tooth blocks saving, and true as soon as one
            // tooth's part does; false is never returned.
            if (affectedTeeth == null || affectedTeeth.Count == 0)
            {
                return null;
            }

            foreach (Tooth t in affectedTeeth)
            {
                // The part is chosen like in GetInputPartToMerge but without the setting check:
                // ridge bar first, then the half-upper or full crush surface of a tooth with
                // BiteTeethOptimized. Teeth with no such part, an empty mesh or a non-confidential
                // part are skipped.
                tp = t[ToothPartType.PonticRidgeBar];
                if (tp == null)
                {
                    if (t[ToothPartType.BiteTeethOptimized] != null)
                    {
                        tp = t[ToothPartType.BiteCrushToothSurfaceHalfUpper];

                        if (tp == null)
                        {
                            tp = t[ToothPartType.BiteCrushToothSurface];
                        }
                    }

                    if (tp == null)
                    {
                        continue;
                    }
                }

                if (tp.TriangleCount == 0)
                {
                    continue;
                }

                if (!tp.IsConfidential)
                {
                    continue;
                }

                // First exemption: the bottom-vertices allow value is positive, the noising one is
                // not, and the flags equal 11, 15, 43 or 47 (bits 1, 2 and 8 set, bit 16 clear).
                // Missing values count as 0.
                if (tp.IsConfidential)
                {
                    if (((tp.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemoved") ?? 0) > 0)
                        && ((tp.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenNoisingVestibularSides") ?? 0) <= 0)
                        )
                    {
                        int isConfidentialActivatedFlags = (tp.GetMeshData_Int("IsConfidentialActivatedFlags") ?? 0);

                        if ((isConfidentialActivatedFlags == (1|2|8)) || (isConfidentialActivatedFlags == (1|2|4|8)) || (isConfidentialActivatedFlags == (1|2|8|32)) || (isConfidentialActivatedFlags == (1|2|4|8|32)))
                        {
                            continue;
                        }
                    }
                }

                // Second exemption, mirrored: the noising allow value is positive, the
                // bottom-vertices one is not, and the flags equal 19, 23, 51 or 55 (bits 1, 2 and
                // 16 set, bit 8 clear).
                if (tp.IsConfidential)
                {
                    if (((tp.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenNoisingVestibularSides") ?? 0) > 0)
                        && ((tp.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemoved") ?? 0) <= 0))
                    {
                        int isConfidentialActivatedFlags = (tp.GetMeshData_Int("IsConfidentialActivatedFlags") ?? 0);

                        if ((isConfidentialActivatedFlags == (1|2|16)) || (isConfidentialActivatedFlags == (1|2|4|16)) || (isConfidentialActivatedFlags == (1|2|16|32)) || (isConfidentialActivatedFlags == (1|2|4|16|32)))
                        {
                            continue;
                        }
                    }
                }

                // A confidential part blocks saving only when this flag is set; without it the
                // loop moves on to the next tooth.
                if (tp.SaveFileForProductionDisabledForThisPartBecauseOfCryptoOnly)
                {
                    if (!String.IsNullOrWhiteSpace(Config.ApplicationSettings.CryptoMeshSaveExtension))
                    {
                        // With a crypto save extension configured, the part is exempt unless bit 1
                        // of its flags is set: flags 2 give (0|2)=2 and skip, flags 3 give (1|2)=3
                        // and go on.
                        if ((((tp.GetMeshData_Int("IsConfidentialActivatedFlags") ?? 0) & 1) | 2) != 3)
                        {
                            continue;
                        }
                    }

                    // The restriction is also lifted when the setting allows it and the viewer
                    // reports LCSDFA support; otherwise this part blocks saving.
                    if (Config.ApplicationSettings.AllowSaveFileForProductionForProstheticMonoblockModelsWithLCSDFA)
                    {
                        if (Viewer.LCSDFASupported)
                        {
                            // restriction lifted ...
                            continue;
                        }
                    }

                    return true;
                }
            }

            return null;
        } }

        public static RetVal ApplyAProcessToothBeforeAdaptationOrMerging(Tooth t, ToothPart tpToPotentionallyDeformBottomIfNotDoneYet/*in-out*/, ViewerObject temporaryViewerObjectToDeformOrNullptr, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool isBeforeAdaptation, AsyncOperationWatchDog wd)
        {
            // A part that is null or has no triangles returns NO_RESULT without any checks.
            // Otherwise t must be given and be the part's only tooth, else ArgumentException;
            // cancellation is checked before and after the native call and raises
            // UserBreakException.
            if (tpToPotentionallyDeformBottomIfNotDoneYet != null && tpToPotentionallyDeformBottomIfNotDoneYet.TriangleCount > 0)
            {
                if (t == null || tpToPotentionallyDeformBottomIfNotDoneYet.Teeth.Count > 1 || tpToPotentionallyDeformBottomIfNotDoneYet.Tooth != null && !Object.ReferenceEquals(t, tpToPotentionallyDeformBottomIfNotDoneYet.Tooth))
                    throw new ArgumentException("Invalid Tooth");

                if (wd != null && wd.CancellationPending)
                {
                    throw new UserBreakException();
                }

                // A part whose bottom is already marked done is skipped, unless a temporary object
                // is given that is not yet marked; then the work runs and its output goes into
                // that object, leaving the input part unchanged.
                if ((tpToPotentionallyDeformBottomIfNotDoneYet.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemovedDone") ?? 0) > 0)
                {
                    if (temporaryViewerObjectToDeformOrNullptr != null)
                    {
                        if ((temporaryViewerObjectToDeformOrNullptr.GetMeshData_Int("IsConfidentialActivatedAllowOpenWhenBottomVerticesAreRemovedDone") ?? 0) <= 0)
                        {
                            // if temporaryViewerObjectToDeformOrNullptr is set we never want to change our original input data
                        }
                        else
                        {
                            // bottom is already done so we nothing to do else

                            return RetVal.NO_RESULT;
                        }
                    }
                    else
                    {
                        // bottom is already done so we nothing to do else

                        return RetVal.NO_RESULT;
                    }
                }


                // prepare method args
                AProcessToothInfo @params = new AProcessToothInfo();
                @params.gingivas = new List<ToothPart>();

                // The lingual monoblock, if present, is the only gingiva passed; the
                // AntagonistBiteOptimized part serves as the bottom cut mesh only before
                // adaptation.
                if (t[ToothPartType.MonoblockBiteLingual] != null)
                {
                    @params.gingivas.Add(t[ToothPartType.MonoblockBiteLingual]);
                }

                if (isBeforeAdaptation)
                {
                    @params.scanDataBottomCutMesh = t[ToothPartType.AntagonistBiteOptimized];
                }
                else
                {
                    @params.scanDataBottomCutMesh = null;
                }

                @params.m_WatchDog = wd;
                @params.MergeMeshesForMilling = false;
                // resultObject is read back after the call, so whatever ApplyAProcessTooth leaves
                // there is what gets copied or disposed below.
                @params.resultObject = temporaryViewerObjectToDeformOrNullptr;

                @params.tp = tpToPotentionallyDeformBottomIfNotDoneYet;

                @params.freeCryptoFlags = false; // we explicitly want to freeze the deformed bottom for the virtual part (in the object being passed) so that it can be alter merged unchanged in combination with things like RidgeBars, etc.
                
                Module1.ApplyAProcessTooth(@params);


                // The input part's mesh is overwritten only on SUCCESS, with no temporary object,
                // and when the result is a separate object with triangles; that result is then
                // disposed.
                if (@params.rv == RetVal.SUCCESS)
                {
                    if (@params.resultObject != null)
                    {
                        if (@params.resultObject.TriangleCount > 0)
                        {
                            if (temporaryViewerObjectToDeformOrNullptr == null)
                            {
                                if (!Object.ReferenceEquals(@params.resultObject, tpToPotentionallyDeformBottomIfNotDoneYet))
                                {
                                    tpToPotentionallyDeformBottomIfNotDoneYet.CopyMeshFrom(@params.resultObject);

                                    ((IDisposable)@params.resultObject).Dispose();
                                }
                            }
                        }
                    }
                }

                // Any result object that is neither the input part nor the caller's temporary
                // object is disposed here, also after failed runs.
                if (@params.resultObject != null)
                {
                    if (!Object.ReferenceEquals(@params.resultObject, tpToPotentionallyDeformBottomIfNotDoneYet))
                    {
                        if (!Object.ReferenceEquals(@params.resultObject, temporaryViewerObjectToDeformOrNullptr))
                        {
                            ((IDisposable)@params.resultObject).Dispose();
                        }
                    }
                }

                if (wd != null && wd.CancellationPending)
                {
                    throw new UserBreakException();
                }

                // A missing status counts as STD_ERROR.
                return @params.rv ?? RetVal.STD_ERROR;
            }

            return RetVal.NO_RESULT;
        }

        public override ConstructionParamCollection GetModifiedConstructionParameters()
        { unchecked {
            // The base list is extended with four parameters, two of which,
            // InternalPreparationProsthesisBiteMerged and OuterPrepMergeModel, also steer
            // IsApplicableTooth.
            var paramsList = base.GetModifiedConstructionParameters();

            paramsList.AddRange(new ConstructionParamCollection(
                    ConstructionParam.InternalPreparationProsthesisBiteCrush,
                    ConstructionParam.InternalPreparationProsthesisBiteMerged,
                    ConstructionParam.InternalPreparationPonticPrepDisabled,
                    ConstructionParam.OuterPrepMergeModel
                    ));

            return paramsList;
        } }

        protected void CleanupTemporaryPreparedParts()
        { unchecked {
            // Runs under a lock on the dictionary, and each part is removed before its viewer
            // object is disposed.
            lock (_temporaryPreparedParts)
            {
                foreach (ViewerObject pvo in _temporaryPreparedParts.Values)
                {
                    pvo.RemovePart();
                    pvo.Dispose();
                }
            }
        } }


        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        protected override bool WillPartBeInMergedBridgeNow(Tooth t, ToothPart topPart)
        {
            // Always false, so no part is treated as already going into a merged bridge.
            return false;
        }
    }
}
