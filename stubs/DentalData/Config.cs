// Stand-in for the CAD host's configuration (DentalData.Config); not the host's code.
// Settings are plain static properties holding the defaults that their callers imply.
namespace DentalData
{
    public static partial class Config
    {
        public static class ApplicationSettings
        {
            /// <summary>The reconstruction selection step is offered (with its licence module).</summary>
            public static bool ReconstructionSelectionProcessorEnabled { get; set; } = true;

            public static bool SelectNextStepAlwaysApplicable { get; set; }

            public static bool SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningMode { get; set; }

            public static bool PreoperativeRestorativeTreatmentPlanningMode { get; set; }

            public static bool ExoOrthoMode { get; set; }

            /// <summary>The unsegmented jaw's block-out marker is a surface the tooth models are fitted to.</summary>
            public static bool AdaptToGingiva_Include_Marker_UnsegmentedJawBlockOut { get; set; }

            /// <summary>Where that marker is found, the scan data is not taken as well.</summary>
            public static bool AdaptToGingiva_Include_Marker_UnsegmentedJawBlockOutIgnoreScanDataThen { get; set; }

            /// <summary>The situation correction step is offered in the wizard.</summary>
            public static bool ShowCorrectSituInWizard { get; set; } = true;

            public static bool ShowCorrectSituInWizardForProvisionalCrownSitus { get; set; }

            public static bool DentalProjectLoadToothModelsSuppressCorrectSitu { get; set; }

            public static bool TotalProsthesisAllowPreopAdaptation { get; set; }

            public static bool TotalProsthesisAllowPreopAdaptationExpertOnly { get; set; }

            public static bool AdjustingSituIgnoreCopiedRestorativeTeeth { get; set; }

            public static bool AdjustingSituAllowOnLibraryModel { get; set; }

            public static bool WizardTriggersFreeformAfterSituProcessor { get; set; }

            /// <summary>The articulator workflow may skip the bite registration otherwise enforced.</summary>
            public static bool JawRegistrationProcessorArtiregisterWorkflowSkipOtherwiseEnforceBiteregistrationAllowed { get; set; }

            /// <summary>The wizard asks for bite registration files while unregistered scans exist.</summary>
            public static bool LoadBiteRegisterFilesAskUserForWizardWorkflowIfUnregisteredExists { get; set; }

            /// <summary>The transfer of surface geometry redraws the target scan while it calculates (may be unstable).</summary>
            public static bool TransferSurfaceProcessorInteractiveButDangerousVisualizationWhileCalculating { get; set; }

            /// <summary>The duplicate denture workflow skips the step that checks the jaw alignment.</summary>
            public static bool DuplicateDentureHideVerifyJawAlignment { get; set; }

            /// <summary>A separate waxup scan counts for every reconstruction type, not only for waxups.</summary>
            public static bool DentalProjectSeparateWaxupScanConsiderForAllReconstructionTypes { get; set; }

            /// <summary>Full denture presets can be exported.</summary>
            public static bool TotalProsthesisPresetsEnabled { get; set; } = true;

            public static string TotalProsthesisPresetExportDefaultPresetName { get; set; } = "Preset";

            public static bool TotalProsthesisPresetsEmbedPreviewImagesInXML { get; set; }

            /// <summary>How far the implant position of the project file lies along the implant axis (mm).</summary>
            public static double ProjectFileXML_ImplantPosition_PositionOffsetInAxisDirection { get; set; }

            /// <summary>The program runs as implant planning.</summary>
            public static bool ImplantPlanningMode { get; set; }

            public static bool FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThickness { get; set; }

            public static bool FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessOldStyle { get; set; }

            public static bool FreeformAdaptOcclusionAndApproximalShouldDirectlyAssureMinimumThicknessEnforceDraw { get; set; }

            public static bool OrthoFreeformAllowOcclusalAdaptation { get; set; }

            public static bool OrthoFreeformAllowApproximalAdaptation { get; set; }

            public static bool OrthoMode { get; set; }

            public static bool AdjustingOcclusionsDoNotAllowBar { get; set; }

            public static bool AdaptApproximalAlwaysAllowReduced { get; set; }

            public static bool TotalProsthesisProstheticToothFreeformDisableShapePreserving { get; set; }

            public static bool TotalProsthesisProstheticToothFreeformBlankHolderAlignmentMatrixChecksRequireBlankHolderIdentifier { get; set; }

            public static bool TotalProsthesisProstheticToothFreeformDisableApproximalAdaptationConstructionParamIgnoreForTeethWithoutBlankHolderAlignmentMatrix { get; set; }

            public static bool TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParam { get; set; }

            public static bool TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParamIgnoreForScalableTeeth { get; set; }

            public static bool TotalProsthesisProstheticToothFreeformIgnoreDisableApproximalAdaptationConstructionParamIgnoreForTeethWithoutBlankHolderAlignmentMatrix { get; set; }

            /// <summary>Abutment matching may run on a tooth that already has an abutment bottom.</summary>
            public static bool AbutmentMatchingAllowWithExistingBottom { get; set; }

            /// <summary>The newer scan-abutment matching step is used instead of this one.</summary>
            public static bool AbutmentMarkerProcessorUseNewProcessor { get; set; }

            /// <summary>Abutment matching may run on a tooth with a planned implant (outside implant planning).</summary>
            public static bool AbutmentMatchingAllowedWithExistingPlanningImplant { get; set; } = true;

            /// <summary>Implant library entries may have angulated screw channels.</summary>
            public static bool ImplantLibraryAllowScrewChannelAngles { get; set; } = true;

            /// <summary>The implant reference may always be registered by hand afterwards.</summary>
            public static bool SupportImplantReferenceAlwaysAllowManualPostRegistration { get; set; }

            /// <summary>The post marker step offers only implant library entries of the endo crown post type.</summary>
            public static bool EndoCrownPostMarkerFilterImplantLibraryType { get; set; }

            /// <summary>Endo crown posts may be placed from a scan marker.</summary>
            public static bool PermitEndoCrownScanMarker { get; set; }

            /// <summary>Endo crowns may be designed.</summary>
            public static bool PermitEndoCrownDesign { get; set; }

            /// <summary>How long the abutment validation shows its temporary objects (milliseconds).</summary>
            public static int AbutmentValidationVisualizationMilliseconds { get; set; } = 5000;

            /// <summary>The application may listen for HTTP requests (implant positions from outside).</summary>
            public static bool HttpdListenSupported { get; set; }

            /// <summary>Materials matching this pattern are never milled from a production blank; none when empty.</summary>
            public static string ProductionBlankProcessorMaterialForbiddenRegEx { get; set; }

            /// <summary>Only materials matching this pattern are milled from a production blank; any when empty.</summary>
            public static string ProductionBlankProcessorMaterialAlwaysRequiredRegEx { get; set; }

            /// <summary>Production blanks only after merging; unset counts as on.</summary>
            public static bool? ProductionBlankProcessorAfterMergingOnly { get; set; }

            public static bool ProductionBlankProcessorAfterMergingOnlyButAllowInExpertMode { get; set; }

            public static bool ProductionBlankProcessorPreferAnatomy { get; set; }

            public static bool ProductionBlankProcessorIgnorePremillAbutments { get; set; }

            public static bool ProductionBlankBridgeSplitterDisconnecting { get; set; }

            /// <summary>The bridge split step also splits milled bars.</summary>
            public static bool BridgeSplitCanSplitBars { get; set; }

            /// <summary>The bridge split step is not offered on dentures.</summary>
            public static bool BridgeSplitDisableProcessorForDentures { get; set; }

            public static bool NestingProductionProcessorAllowPremillAbutments { get; set; }

            public static bool NestingProductionProcessorInWizardTryForPartToProduce { get; set; }

            public static bool NestingProductionProcessorAllowSkipAllIfFirstWizardStep { get; set; }

            public static bool NestingProductionProcessorAllowSkipAllAbutmentsIfFirstWizardStep { get; set; }

            public static bool NestingProductionModeAllowWizardForAlreadyProducedPartsThatMustBeProducedAgain { get; set; }

            /// <summary>The production mode (a NestingProductionMode) of a tooth that has none set.</summary>
            public static int NestingProductionModeDefault { get; set; }

            /// <summary>The production mode of an abutment that has none set; unset takes NestingProductionModeDefault.</summary>
            public static int? NestingProductionModeDefaultAbuments { get; set; }

            /// <summary>The directory of the material block prototypes.</summary>
            public static string MaterialBlockLibraryPrototypeDir { get; set; }

            public static string NestingQueueDir { get; set; }

            public static string MaterialBlockLibraryDir { get; set; }

            public static bool ForceNesting { get; set; }

            /// <summary>Model builder results are not nested.</summary>
            public static bool NestingModelCreatorPartsDisabled { get; set; }

            public static bool NestingLoadMergedPontics { get; set; }

            public static bool NestingLoadMergedPonticsWhenAdaptedProstheticBaseExists { get; set; }

            public static bool TotalProsthesisNestingLoadProstheticTeeth { get; set; } = true;

            public static bool TotalProsthesisNestingLoadBase { get; set; } = true;

            public static bool TotalProsthesisNestingLoadMonoblock { get; set; } = true;

            public static bool TotalProsthesisDisableProstheticBaseProductionWhenMergedMetaDataDoesNotExist { get; set; }

            /// <summary>Whether prosthetic tooth sets are only enqueued; unset follows the other parts.</summary>
            public static bool? NestingTotalProsthesisToothSetMaterialBlockEnqueueOnlyFixup { get; set; }

            /// <summary>Whether the total prosthesis editor nests; unset counts as on (the editor stores off when nesting is not supported).</summary>
            public static bool? NestingTotalProsthesisEditorEnabled { get; set; }

            public static bool NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex { get; set; }

            public static bool NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegexUnlessClickedDirectly { get; set; }

            /// <summary>Materials that are 3D printed, not milled; none when empty.</summary>
            public static string Material3DPrintRegex { get; set; }

            /// <summary>Whether the material is 3D printed (matches Material3DPrintRegex, case ignored); null when no pattern is set.</summary>
            public static bool? IsMaterial3DPrintRegexMatch(string material)
            {
                if (string.IsNullOrWhiteSpace(Material3DPrintRegex))
                    return null;
                return System.Text.RegularExpressions.Regex.IsMatch(material ?? "", Material3DPrintRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            /// <summary>The prosthetic production blank turns only about its own axis.</summary>
            public static bool TotalProsthesisProstheticProductionBlankRestrictRotationAroundBlankAxisOcclusal { get; set; }

            /// <summary>The inlay bottom step waits for the user instead of running by itself.</summary>
            public static bool InlayBottomRequiresInteractivity { get; set; }

            /// <summary>The distances (mm) shown in blue and in red by the tooth intersection indicator.</summary>
            public static double TotalProsthesisToothIntersectionIndicatorFalseColorMinValue { get; set; } = 0.0;

            public static double TotalProsthesisToothIntersectionIndicatorFalseColorMaxValue { get; set; } = 1.0;

            /// <summary>The bone density reference step is not offered first.</summary>
            public static bool SkipBoneDensityReferenceDefinitionProcessor { get; set; }

            /// <summary>The program runs for study models.</summary>
            public static bool StudyModelMode { get; set; }

            /// <summary>The smile design is offered at all (with its licence module).</summary>
            public static bool SmileDesignEnabled { get; set; } = true;

            /// <summary>The smile design may start from photos alone, without a scan of the jaw.</summary>
            public static bool SmileDesignEnabledAllowPhotoOnly { get; set; }

            public static bool SmileDesignEnabledForProstheticTooth { get; set; }

            public static bool SmileDesignEnabledForDuplicateDentures { get; set; }

            public static bool SmileDesignAllowImplantPlanningTooth { get; set; }

            /// <summary>The smile design start is shown in the wizard.</summary>
            public static bool SmileDesignShowInWizard { get; set; } = true;

            public static bool SmileDesignShowInWizardOnlyIfSingleGroup { get; set; }

            public static bool SmileDesignShowInWizardAfterMultiToothSegmentationRestorativeCopies { get; set; }

            public static bool SmileDesignShowInWizardWithImportedTeeth { get; set; }

            public static bool SmileDesignShowInWizardOnlyWithIncisorWaxupScan { get; set; }

            public static bool SmileDesignShowInWizardOnlyWithIncisor { get; set; }

            public static bool SmileDesignShowInWizardOnlyWithIncisorNeighbor { get; set; }

            public static bool PreoperativeRestorativeTreatmentAlwaysAllowStartSmileCreator { get; set; }

            /// <summary>The next-step choice offers the smile design; unset: in exo-ortho or planning mode.</summary>
            public static bool? SelectNextStepAllowShowSmileCreator { get; set; }

            public static bool SelectNextStepAllowShowSmileCreatorDisableWizardStep { get; set; }

            /// <summary>The suffix that an edited library model's reduced copy gets when its name would overwrite a file it was not loaded from; empty: not set, the copy is not saved.</summary>
            public static string SaveToothLibraryModelPreReducedAvoidUnknownOverwriteFileName { get; set; } = "";

            /// <summary>The folder of the libraries (tooth models, pontics); none set here.</summary>
            public static string LibDir { get; set; }

            /// <summary>The name of the tooth library chosen by default; none set here.</summary>
            public static string DefaultToothLibrary { get; set; }

            public static bool ConvertGenericVisualizationMeshToAntagonistAlwaysConvertExistingBack { get; set; }

            public static bool ConvertGenericVisualizationMeshToAntagonistOnlyWhenStartInfoLocationIsKnown { get; set; }

            public static bool ConvertGenericVisualizationMeshFromAntagonistUseFileName { get; set; }

            public static bool ConvertGenericVisualizationMeshFromAntagonistOnlyWhenStartInfoLocationIsKnown { get; set; }

            public static bool ConvertGenericVisualizationMeshFromAntagonistAlwaysAllowed { get; set; }

            /// <summary>The ortho virtual setup may also be used for restorative cases.</summary>
            public static bool OrthoModeAllowForRestorative { get; set; }

            /// <summary>The ortho plan's virtual gingiva may be freeformed outside ortho mode.</summary>
            public static bool OrthoModeAllowFreeformGingiva { get; set; }

            /// <summary>Brackets are placed on the tongue side unless the teeth's brackets say otherwise.</summary>
            public static bool OrthoBracketsLingualPlacementDefault { get; set; }

            /// <summary>The expert tooth setup is blocked in a session that shows the initial situation only; unset: once ortho plan models exist.</summary>
            public static bool? OrthoVirtualToothSetupAllowInExpertModeWhenTreatmentPlanOptionsAreInitialOnly { get; set; }

            public static bool ExoOrthoModeAllowWithoutOrthoSegmentedTooth { get; set; }

            /// <summary>Ortho plan copies of the restorations are made when the user continues with ortho in the wizard.</summary>
            public static bool OrthoRestorativeCreateOrthoModelsInWizardNext { get; set; }

            public static bool OrthoRestorativeCreateOrthoModelsAllowAskToCopyOrthoPlan { get; set; }

            public static bool OrthoVirtualToothSetupGenerateOrthoPlanRestorativeToothModelsOnlyIfToothMoved { get; set; }

            /// <summary>The user may move teeth by hand in the tooth setup; unset: as the software mode has it.</summary>
            public static bool? OrthoAllowManualToothMovements { get; set; }

            public static bool ExoOrthoModeToothSetupInWizardRequireSelectNextStep { get; set; }

            public static bool ExoOrthoFiposProcessorAllowManualToothMovement { get; set; }

            /// <summary>Exo-ortho mode has its own next-step choice.</summary>
            public static bool ExoOrthoModeDedicatedSelectNextStep { get; set; }

            public static bool ExoOrthoModeDedicatedSelectNextStepCheckSubmission { get; set; }

            public static bool ExoOrthoModeDedicatedSelectNextStepCheckSubmissionUseHighPriority { get; set; }

            public static int ExoOrthoModeDedicatedSelectNextStepCheckSubmissionPriority { get; set; }

            public static bool ExoOrthoModeDedicatedSelectNextStepAlwaysUsePriority { get; set; }

            /// <summary>The priority the dedicated next step always takes; unset: the submission check's priority.</summary>
            public static int? ExoOrthoModeDedicatedSelectNextStepAlwaysUseThisHighPriority { get; set; }

            /// <summary>The rings and corners around of the cylinders that meshes are made of.</summary>
            public static int AddRemoveMeshCreateCylinderStacks { get; set; } = 1;

            public static int AddRemoveMeshCreateCylinderSlices { get; set; } = 16;

            public static bool ImplantTypeSubstructureScanVirtualGingivaBottomInWizard { get; set; }

            public static bool MockupToothPostponeBottomInModelCreatorModeUntilDigitalWaxupModelIsThere { get; set; }

            public static bool MockupToothPostponeBottomInModelCreatorModeUntilModelIsThere { get; set; }

            public static bool ModelCreatorMode { get; set; }

            public static bool OffsetCopingImplantTypeSubstructureScanSkipVirtualWaxupBottom { get; set; }

            public static bool OffsetSubstructureAllowSkipGingivaDrawing { get; set; }

            public static bool PartialFrameworkImportedVirtualWaxupBottomAllowWithMergedParts { get; set; }

            public static bool PartialFrameworkImportedVirtualWaxupBottomIncludeAsScan { get; set; }

            public static bool PartialFrameworkReconstructionTypeVirtualWaxupBottomAllowWithMergedParts { get; set; }

            public static bool VirtualWaxupPonticOnlyWithoutAnyBottomRequireVirtualWaxupBottom { get; set; }

            public static bool VirtualWaxupPonticOnlyWithoutAnyBottomRequireVirtualWaxupBottomConsiderPartialFramework { get; set; }

            public static bool VirtualWaxupPonticWithoutWaxupScanRequireVirtualWaxupBottom { get; set; }

            public static bool VirtualWaxupPonticsOnCrownAndAbutmentBottomsRequireVirtualWaxupBottom { get; set; }

            /// <summary>The jaw may be moved while the virtual wax-up bottom step runs.</summary>
            public static bool VirtualWaxupProcessorJawMovementAllowed { get; set; } = true;

            public static bool WaxupBottomAllowOnBarDesign { get; set; }

            public static bool WaxupBottomAllowOnBarDesignVirtualWaxupPreferBarAxis { get; set; }

            /// <summary>Runs the tooth segmentation on the caller's thread (a debugging switch; off).</summary>
            public static bool ProvisionalCrownNoThreadsForDebugging { get; set; }

            /// <summary>The application runs the workflow by itself, without the user (off).</summary>
            public static bool AutoRun { get; set; }

            /// <summary>Undercuts deeper than this (mm) are reported in the merge step (any undercut: 0).</summary>
            public static double VisualizeUndercutsInMergeStep_UndercutStrengthThreshold { get; set; }

            /// <summary>Undercuts of a larger area than this (mm²) are reported in the merge step (any undercut: 0).</summary>
            public static double VisualizeUndercutsInMergeStep_AreaThreshold { get; set; }

            /// <summary>The largest undercut distance (mm) the colour bar shows by default.</summary>
            public static double UndercutDistanceMaximumDefault { get; set; } = 0.5;

            /// <summary>A lower default cap (mm) for manually defined screw channels; NaN: none.</summary>
            public static double UndercutDistanceMaximumDefaultForManualDefinedScrewChannel { get; set; } = double.NaN;

            /// <summary>A lower default cap (mm) for secondary telescopes; NaN: none.</summary>
            public static double UndercutDistanceMaximumDefaultForSecondaryTelescope { get; set; } = double.NaN;

            /// <summary>The margin's up and down buttons move it along the surface (geodesically) instead of along the axis.</summary>
            public static bool PreparationMarginUpDownButtonGeodesically { get; set; }

            /// <summary>Turns the surgical guide design off for good; off here.</summary>
            public static bool SurgicalGuideSupportedForceAlwaysDisabled { get; set; }

            /// <summary>The model digital waxup waits for the user (off: it runs by itself).</summary>
            public static bool ModelDigitalWaxupRequiresInteractivity { get; set; }

            /// <summary>The model creator is offered in the preoperative treatment planning mode (off).</summary>
            public static bool ModelCreatorAllowInPreoperativeTreatmentPlanningMode { get; set; }

            public static bool ModelCreatorAllowInPreoperativeTreatmentPlanningModeInWizard { get; set; }

            /// <summary>The model creator is offered in the preoperative treatment planning mode for reduced teeth (off).</summary>
            public static bool ModelCreatorAllowInPreoperativeTreatmentPlanningModeForReducedTeeth { get; set; }

            public static bool ModelCreatorAllowInPreoperativeTreatmentPlanningModeForReducedTeethInWizard { get; set; }

            /// <summary>The model alignment may be skipped in the preoperative restorative treatment planning mode (off).</summary>
            public static bool ModelCreatorAllowSkipAlignmentInPreoperativeRestorativeTreatmentPlanningMode { get; set; }

            /// <summary>The wizard offers to toggle the die types of a full model.</summary>
            public static bool ModelCreatorShowToggleDieTypesInWizard { get; set; } = true;

            /// <summary>The model creator module is switched off.</summary>
            public static bool ModelCreatorModuleDisabled { get; set; }

            /// <summary>The model alignment shows the printer presets (off).</summary>
            public static bool ModelAlignmentPrinterPresetVisible { get; set; }

            /// <summary>The model alignment is offered with priority for digital impression scans (off).</summary>
            public static bool ModelAlignmentInDigitalImpressionScanMode { get; set; }

            /// <summary>The model alignment is offered with priority for digital impression scans of bite splints (off).</summary>
            public static bool ModelAlignmentInDigitalImpressionScanModeForBiteSplints { get; set; }

            /// <summary>The model alignment is offered with priority for any scan (off).</summary>
            public static bool ModelAlignmentForAnyScanType { get; set; }

            /// <summary>The priority of a tilt (occlusal plane) step that must not be skipped.</summary>
            public static int TiltProjectForcedHighPriority { get; set; } = 100;

            /// <summary>Meshes may be added and removed.</summary>
            public static bool AddRemoveMeshAllowedAtAll { get; set; } = true;

            /// <summary>A denture scan may be loaded (null: yes).</summary>
            public static bool? AddRemoveMeshAllowLoadDentureScan { get; set; }

            /// <summary>An abutment scan may be loaded (off).</summary>
            public static bool AddRemoveMeshAllowLoadScanAbutmentScan { get; set; }

            /// <summary>A scan of a substructure design may be loaded (off).</summary>
            public static bool AddRemoveMeshAllowLoadScanOfSubstructureDesign { get; set; }

            /// <summary>The abutment rescan workflow is supported (off).</summary>
            public static bool AbutmentRescanWorkflowSupported { get; set; }

            /// <summary>An imported margin on the estimated substructure surface is not taken without asking when it lay too far from it (off).</summary>
            public static bool AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsIt { get; set; }

            /// <summary>From how far (mm) the imported margin lay from the estimated substructure surface it is not taken without asking.</summary>
            public static double AbutmentRescanWorkflowForceAutoImportReprojectionOnSubsurfaceStopsItProjectionDistanceThreshold { get; set; } = 0.1;

            /// <summary>The offset (mm) by which screw channels are cut out of the scanned substructure design; NaN: not cut out.</summary>
            public static double AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCutOutScrewChannelOffset { get; set; } = double.NaN;

            /// <summary>The longest hole border (mm) closed in the scanned substructure design; NaN: none closed.</summary>
            public static double AbutmentRescanWorkflowConsiderScanOfSubstructureDesignCloseHoleLength { get; set; } = double.NaN;

            /// <summary>A production blank alignment object may be loaded (off).</summary>
            public static bool AddRemoveMeshAllowLoadProstheticProductionBlankAlignmentObject { get; set; }

            /// <summary>Without a bite registration of both jaws, no occlusal axes are set on the unregistered jaws (off).</summary>
            public static bool DentalProjectDoNotSetOcclusalAxesToUnregisteredJawsIfBothAreUnregistered { get; set; }

            /// <summary>Duplicate dentures: the tilt gets the highest priority when only unregistered denture scans are there (off).</summary>
            public static bool DuplicateDentureTiltProjectUseHighestPriorityIfNoJawScanAndAllDentureScansAreUnregistered { get; set; }

            /// <summary>The tilt may still be done once the design has begun (off: it is not offered then).</summary>
            public static bool TiltProjectIsAllowedLaterDuringProjectDesign { get; set; }

            /// <summary>Every scan is saved again after the registration, not only the unregistered ones (off).</summary>
            public static bool JawRegistrationProcessorResaveUnregisteredFiles_ForceAll { get; set; }

            /// <summary>The insertion axes may be turned in the plane of the occlusal axis only.</summary>
            public static bool InsertionDirectionLimitToOcclusalPlane { get; set; }

            /// <summary>The offset coping and offset inlay steps show their (non-interactive) control.</summary>
            public static bool OffsetCopingProcessorShowControl { get; set; }

            /// <summary>No offset copings are made.</summary>
            public static bool NoOffsetCopings { get; set; }

            /// <summary>No copings of any kind are made.</summary>
            public static bool NoCopings { get; set; }

            /// <summary>The chain mode updates the on-the-fly data of its teeth in parallel; here one after the other.</summary>
            public static bool ChainModeWithOnTheFly_RunUpdateInternalDataInParallel { get; set; }

            /// <summary>The chain mode pins the placement discs when it starts.</summary>
            public static bool ChainModeAtStartAlwaysPinPlacementDiscs { get; set; }

            /// <summary>Placement correction is offered for prosthetic teeth.</summary>
            public static bool CorrectPlacementProcessorAllowForProstheticTooth { get; set; }

            /// <summary>How far (mm) the box of the reacting teeth is extended when a virtual imprint is cut to it.</summary>
            public static double CutBBAxisOffset { get; set; }

            /// <summary>The on-the-fly tools set up their teeth in parallel; here one after the other.</summary>
            public static bool IATM_RunInitReinitInParallel { get; set; }

            /// <summary>Symmetry acts on the front teeth (1-3) only.</summary>
            public static bool IATM_Symmetry_ApplyToFrontOnly { get; set; }

            /// <summary>Tell the user when mirrored teeth have meshes too different to mirror exactly.</summary>
            public static bool IATM_Symmetry_ShowNotificationAtDealingWithNotSimilarMeshes { get; set; }

            /// <summary>The symmetry plane's size over the teeth's extent.</summary>
            public static double IATM_Symmetry_SymmetryPlaneUpScaleFactor { get; set; } = 1.0;

            /// <summary>A fixed distance to the antagonist for the on-the-fly tools; NaN: the teeth's construction parameter.</summary>
            public static double IATM_UseThisOffsetAsDistanceToAntagonist { get; set; } = double.NaN;

            /// <summary>The generic upper tooth models' mesial-distal extents (positions 1-8); null: no scaling.</summary>
            public static double[] UJGenericToothModelInitialExtendsX { get; set; }

            /// <summary>The generic lower tooth models' mesial-distal extents (positions 1-8); null: no scaling.</summary>
            public static double[] LJGenericToothModelInitialExtendsX { get; set; }

            /// <summary>The on-the-fly tools tab is offered.</summary>
            public static bool OnTheFlyHelperToolsTabActive { get; set; }

            /// <summary>On-the-fly special scaling is offered.</summary>
            public static bool OnTheFlySpecialScalingActive { get; set; }

            /// <summary>On-the-fly tooth feature deformation is offered.</summary>
            public static bool OnTheFlyToothFeaturesDeformationActive { get; set; }

            /// <summary>On-the-fly abrasion of front teeth is offered.</summary>
            public static bool OnTheFlyAnteriorToothAbrasionActive { get; set; }

            /// <summary>On-the-fly abrasion of posterior teeth is offered.</summary>
            public static bool OnTheFlyPosteriorToothAbrasionActive { get; set; }

            /// <summary>Teeth are deformed on the fly out of their antagonists.</summary>
            public static bool OnTheFlyDeformationWithAntagonistActive { get; set; }

            /// <summary>Teeth are cut on the fly by their antagonists.</summary>
            public static bool OnTheFlyCuttingWithAntagonistActive { get; set; }

            /// <summary>Front teeth keep their minimal thickness on the fly.</summary>
            public static bool OnTheFlyAnteriorReactionWithMinThicknessActive { get; set; }

            /// <summary>Posterior teeth keep their minimal thickness on the fly.</summary>
            public static bool OnTheFlyPosteriorReactionWithMinThicknessActive { get; set; }

            /// <summary>Self-intersections of deformed teeth are looked for and repaired.</summary>
            public static bool OnTheFlyCheckAndCorrectSelfIntersections { get; set; }

            /// <summary>Smoothing steps per repair run.</summary>
            public static int OnTheFlyCheckAndCorrectSelfIntersectionsMaxIterations { get; set; } = 10;

            /// <summary>Repair runs at most.</summary>
            public static int OnTheFlyCheckAndCorrectSelfIntersectionsMaxRuns { get; set; } = 3;

            /// <summary>Tell the user when self-intersections are left after the repair.</summary>
            public static bool OnTheFlyCheckAndCorrectSelfIntersections_ShowNotificationIfSomeAreLeft { get; set; }

            /// <summary>The size (mm) of a cusp region of a generic tooth.</summary>
            public static double OnTheFlyCuspRegionSize { get; set; } = 1.0;

            /// <summary>The size (mm) of the incisal surface of a generic upper tooth.</summary>
            public static double OnTheFlyIncisalSurfaceSizeUpperJaw { get; set; } = 1.0;

            /// <summary>The size (mm) of the chewing surface of a generic lower tooth.</summary>
            public static double OnTheFlyChewingSurfaceSizeLowerJaw { get; set; } = 1.0;

            /// <summary>Take the marker type of the crown type as minimal thickness marker; null: as virtual preparation does.</summary>
            public static bool? OnTheFlyConsiderAlternativeMinThicknessMarkers { get; set; }

            /// <summary>Library models and anatomic pontics take the marker of their crown type; null: as the planning mode does.</summary>
            public static bool? VirtualPreparationAllowUseMinThicknessMarkerForLibraryModelOrAnatomicPontic { get; set; }

            /// <summary>Without a marker, the segmented tooth stands in for it in orthodontic and preoperative planning.</summary>
            public static bool VirtualPreparationAllowAutoGenerateMinThicknessMarkerForLibraryModelOrAnatomicPontic { get; set; }

            /// <summary>Special scaling shows the tooth's box only.</summary>
            public static bool OnTheFlyScalingUseToothBBOnly { get; set; }

            /// <summary>The opacity of the scaling arrows.</summary>
            public static double OnTheFlyScalingVisArrowOpacity { get; set; } = 1.0;

            /// <summary>The deformation is updated when the mouse button goes up.</summary>
            public static bool OnTheFlyUIUpdateToothDeformationOnMouseUp { get; set; }

            /// <summary>The reacting tooth is the first tooth part anywhere under the mouse, not only the nearest object.</summary>
            public static bool OnTheFlyUseNewObjectsUnderCursorBehaviorToFindReactingToothModel { get; set; }

            /// <summary>Virtual imprints serve as antagonists when present.</summary>
            public static bool OnTheFlyVirtualImprintsAllowUsingAsAntagonistsIfPresent { get; set; }

            /// <summary>Virtual imprints serve as antagonists of posterior teeth only.</summary>
            public static bool OnTheFlyVirtualImprintsAllowUsingAsAntagonistsForPosteriorOnly { get; set; }

            /// <summary>The small region (mm) of the on-the-fly feature deformation.</summary>
            public static double SingleToothPlacementOnTheFlyFreeformingROI_small { get; set; } = 1.0;

            /// <summary>The reference surface of the abrasion facets is shown.</summary>
            public static bool SingleToothPlacementOnTheFlyHelperAbrasionFacets_ShowReference { get; set; }

            /// <summary>The program runs in orthodontic mode.</summary>
            public static bool SolverenOrthoMode { get; set; }

            /// <summary>Asks after loading reference data whether it is right.</summary>
            public static bool AskAfterLoadingIfOK { get; set; }

            public static bool CloudBackendEnabled { get; set; }

            public static bool CloudBackendForbidden { get; set; }

            public static bool CloudBackendCrownGenerationAllowed { get; set; }

            public static bool CloudBackendCrownGenerationAskToEnableCloudBackend { get; set; }

            /// <summary>Whether this user session may use the cloud crown generation; null when not asked (counts as allowed).</summary>
            public static bool? CloudBackendCrownGenerationAllowedForThisUserSession { get; set; }

            public static bool CloudBackendCrownGenerationProcessorForbidden { get; set; }

            public static bool CloudBackendCrownGenerationProcessorForbiddenInWizard { get; set; }

            /// <summary>Whether the cloud crown generation waits for the abutment markers; null: only where the full margin is missing.</summary>
            public static bool? CloudBackendCrownGenerationPostponedUntilAbutmentMarkerDefinitionDone { get; set; }

            public static bool CloudBackendCrownGenerationAllowTriggerFromMarginDetection { get; set; }

            public static bool CloudBackendCrownGenerationAllowTriggerFromMarginDetectionReplacesWizardClick { get; set; }

            public static bool AbutmentMatchingUpdateUsedMarkersMayCutoutScandata { get; set; }

            /// <summary>The file extension tooth models are saved with.</summary>
            public static string SaveToothModelsOpenFileExtension { get; set; } = ".stl";

            /// <summary>The gingiva shrink looks for the reduced tooth library models before the full ones.</summary>
            public static bool ShrinkGingivaUseReducedToothModels { get; set; }

            /// <summary>Set while the application runs under its unit tests; the host sets it, never here.</summary>
            public static bool UnitTestMode { get; set; }

            /// <summary>The emergence profile border's up and down buttons move it along the surface (geodesically) instead of along the axis.</summary>
            public static bool PreparationMarginUpDownButtonGeodesicallyForEmergenceProfile { get; set; }

            /// <summary>Prosthetic teeth milled into the prosthetic base may be freeformed with it.</summary>
            public static bool TotalProsthesisProstheticToothFreeformOnProstheticBaseWithTeeth { get; set; }

            /// <summary>Abutment tops are blocked out along the insertion axis after freeforming.</summary>
            public static bool AbutmentBlockOutAfterFreeforming { get; set; }

            /// <summary>Merged abutments are blocked out after freeforming too.</summary>
            public static bool AbutmentBlockOutAfterFreeformingMerged { get; set; }

            /// <summary>The freeform step shows the controls for ignoring unsegmented scan near the margin.</summary>
            public static bool AdaptApproximal_IgnoreUnsegmentedNearPreparationMargin_ShowControls { get; set; }

            /// <summary>Adjusting occlusions changes the construction parameters.</summary>
            public static bool AdjustingOcclusionsModifiesConstructionParams { get; set; }

            /// <summary>Bar attachments may be used without the bar licence module.</summary>
            public static bool AllowBarAttachmentsWithoutBarModule { get; set; }

            /// <summary>Tooth models on a bar may be freeformed.</summary>
            public static bool BarAllowFreeformOfToothModels { get; set; }

            /// <summary>... but the wizard does not offer it.</summary>
            public static bool BarAllowFreeformOfToothModelsButNotInWizard { get; set; }

            /// <summary>The wizard offers freeforming only after all library models and pontics are loaded.</summary>
            public static bool FreeformPostPoneInWizardUntilAllLibraryModelsOrPonticsAreLoaded { get; set; }

            /// <summary>A part shared by several teeth is finished once; null: when a bridge abutment needs synchronizing.</summary>
            public static bool? FreeformProcessorFinalizeActionForToothCallOnlyOncePerFirstApplicableToothOfModifiedPart { get; set; }

            /// <summary>Freeforming the adapted prosthetic base merges it again; null (no choice) merges unless it is merged already.</summary>
            public static bool? TotalProsthesisFreeformMergeCallsRunOnProstheticBase { get; set; }

            /// <summary>The emergence profile freeform step is offered.</summary>
            public static bool FreeformEmergenceProfile { get; set; } = true;

            /// <summary>Without a gingiva scan, the emergence profile cut uses the unsegmented jaw.</summary>
            public static bool EmergenceProfileCutScanDataSmoothingUseUnsegmentedJawIfNoGingivaIsThere { get; set; }

            /// <summary>Merged parts made by an engine build below this one are not known to have been freeformed (0: none).</summary>
            public static int FreeformEmergenceNeverConsiderOnMergedPartsEngineBuildForTraceabilityFlag { get; set; }

            /// <summary>The gingiva freeform step needs a gingiva top or bottom (Prettau and Toronto wax-ups).</summary>
            public static bool VirtualWaxupUsedForPrettauAndToronto { get; set; }

            /// <summary>The study model base may be freeformed; null: allowed.</summary>
            public static bool? StudyModelFreeformAllowed { get; set; }

            /// <summary>The virtual preparation step also makes the reduced tooth and the part cut away.</summary>
            public static bool VirtualPreparationGenerateReducedToothAndCutAwayPart { get; set; }

            /// <summary>The virtual preparation step adapts the tooth model when it finishes.</summary>
            public static bool VirtualPreparationGenerateAdaptedToothModelOnFinish { get; set; }

            /// <summary>A thimble crown bottom makes the virtual gingiva freeform step run again.</summary>
            public static bool ThimbleCrownBottomTriggerFreeformVirtualGingivaAgain { get; set; }

            /// <summary>Each split denture bar gets its wax-up preparation made or updated right after the bar is freeformed.</summary>
            public static bool BarSplitDentureDesignGenerateWaxupPreparationDirectlyAfterFreeformBar { get; set; }

            /// <summary>A pending minimal thickness update raises the priority even without bottoms.</summary>
            public static bool FreeformProcessorRequiresMinThicknessUpdateTriggersStandardPriorityEvenWithoutBottoms { get; set; }

            /// <summary>Up to which priority that happens; null: 10000.</summary>
            public static int? FreeformProcessorRequiresMinThicknessUpdateTriggersStandardPriorityEvenWithoutBottomsMaxPriorityLimit { get; set; }

            /// <summary>The group selector focuses on one treatment option; null: on.</summary>
            public static bool? GroupSelectorSupportTreatmentOptionFocusMode { get; set; } = false;

            /// <summary>Substructures such as abutments are merged first.</summary>
            public static bool MergePartsSubStructureLikeAbutmentsOnlyFirst { get; set; }

            /// <summary>... and freeformed first.</summary>
            public static bool MergePartsSubStructureLikeAbutmentsOnlyFirstThenAlsoOnlyFreeformOnThoseFirst { get; set; }

            /// <summary>Intersections are checked after freeforming.</summary>
            public static bool MinThicknessAllowSpecialHandling_CheckIntersectionsAfterFreeforming { get; set; }

            /// <summary>Mockup teeth are freeformed and merged only after the virtual waxup bottoms are loaded.</summary>
            public static bool MockupToothPostPoneFreeformAndMergeInWizardUntilVirtualWaxupBottomsHaveBeenLoaded { get; set; }

            /// <summary>The model creator mode offers freeforming first.</summary>
            public static bool ModelCreatorModeFreeformIncreasePriority { get; set; }

            /// <summary>How much higher.</summary>
            public static int ModelCreatorModeFreeformIncreasePriorityAdditionalIncrement { get; set; }

            /// <summary>... also for mockup teeth.</summary>
            public static bool ModelCreatorModeFreeformIncreasePriorityForMockupTooth { get; set; }

            /// <summary>The model creator mode's priority step.</summary>
            public static int ModelCreatorModePriorityIncrement { get; set; }

            /// <summary>Telescopes are blocked out after freeforming.</summary>
            public static bool TelescopeBlockOutAfterFreeforming { get; set; }

            /// <summary>... after asking the user.</summary>
            public static bool TelescopeBlockOutAfterFreeformingAskUser { get; set; }

            /// <summary>Prosthetic teeth of a full denture may never be freeformed.</summary>
            public static bool TotalProsthesisProstheticToothFreeformAlwaysForbidden { get; set; }

            /// <summary>... not once a monoblock is made.</summary>
            public static bool TotalProsthesisProstheticToothFreeformAlwaysForbiddenWhenProstheticMonoblockIsPresent { get; set; }

            /// <summary>Bite splints may be turned into wax-ups (then their licence module is asked).</summary>
            public static bool BiteSplintAllowWaxups { get; set; }

            /// <summary>A wax-up is made from the bite splint itself (the splint is then no input of the conversion).</summary>
            public static bool BiteSplintAllowWaxupCreate { get; set; }

            /// <summary>The bite splint may be designed on the palate, as the teeth's parameter says.</summary>
            public static bool BiteSplintAllowDesignOnPalate { get; set; }

            /// <summary>The denture base bottom considers the loaded implant library template.</summary>
            public static bool TotalProsthesisBottomConsiderImplantLibrary { get; set; }

            /// <summary>The lingual band step is offered in the wizard.</summary>
            public static bool ShowLingualBandProcessorInWizard { get; set; }

            /// <summary>The mesh editor may edit every surface, the designed parts too (off).</summary>
            public static bool MeshEditorCanEditAnything { get; set; }

            /// <summary>The face scan editor is switched off.</summary>
            public static bool FaceScanEditProcessorIsDisabled { get; set; }

            /// <summary>Duplicate dentures: the mesh editor is not shown in the wizard (off).</summary>
            public static bool DuplicateDentureHideMeshEditProcessorInWizard { get; set; }

            /// <summary>Duplicate dentures: the mesh editor runs on both jaws at once (off: one jaw after the other).</summary>
            public static bool DuplicateDentureMeshEditProcessorRunOnBothJaws { get; set; }

            /// <summary>The wizard always offers the scan data editor (off).</summary>
            public static bool ScanDataEditorAlwaysShowInWizard { get; set; }

            /// <summary>The wizard offers the scan data editor for digital impression scans (off).</summary>
            public static bool ScanDataEditorShowInWizardForDigitalImpressionScan { get; set; }

            /// <summary>The wizard always offers the scan data editor in the ortho, study model and exo-ortho modes (off).</summary>
            public static bool ScanDataEditorAlwaysShowInWizardInOrthoMode { get; set; }

            /// <summary>The denture report is made once the parts have been merged (its step then has priority 0 before).</summary>
            public static bool TotalProsthesisProstheticReportingCreateReportAfterPartsHaveBeenMerged { get; set; }

            /// <summary>The width in pixels of the denture report's pictures.</summary>
            public static int TotalProsthesisProstheticReportingHorizontalScreenshotResolution { get; set; } = 800;

            /// <summary>The mandibular canal step offers itself for the teeth of the implant types to be set (a developer setting).</summary>
            public static bool SetMandibularCanalDefinitionProcessorToTestMode { get; set; }

            /// <summary>The implant planning runs with its developer aids.</summary>
            public static bool ImplantPlanningDebugMode { get; set; }

            /// <summary>The wizard's virtual extraction also takes the provisional teeth whose bridge replacement is still to be extracted.</summary>
            public static bool ProvisionalPonticExtractInWizard { get; set; }

            /// <summary>The virtual preparation is offered only on the teeth its steps allow (a tooth clicked directly still, when set below).</summary>
            public static bool VirtualPreparationLimitReconsructionType { get; set; }

            public static bool VirtualPreparationLimitReconsructionTypeIgnoreWhenDirectlyClicked { get; set; }

            /// <summary>The virtual preparation gets high priority only once the user started its workflow.</summary>
            public static bool VirtualPreparationHighPriorityOnlyIfTriggeredByUser { get; set; }

            /// <summary>The virtual preparation is drawn as the outline of its border only.</summary>
            public static bool VirtualPreparationMarginDrawStyleBoundaryOnly { get; set; }

            /// <summary>The outline's thickness; NaN keeps the part's own.</summary>
            public static double VirtualPreparationMarginDrawStyleBoundaryOnly_LineThickness { get; set; } = double.NaN;

            /// <summary>The restoration limits the virtual preparation from outside.</summary>
            public static bool VirtualPreparationRestorationAsLimit { get; set; }

            /// <summary>The minimal thickness step makes the crown and inlay bottoms anew (else it pushes the parts out onto the marker).</summary>
            public static bool SetMinThicknessProcessorRecreatesCrownBottoms { get; set; }

            /// <summary>The minimal thickness step works on abutment teeth too.</summary>
            public static bool SetMinThicknessShowAbutmentMinThickness { get; set; }

            /// <summary>The minimal thickness step works on telescopes too.</summary>
            public static bool SetMinThicknessShowForTelescopes { get; set; }

            /// <summary>Crowns and abutments on a waxup bottom get their minimal thickness from the waxup bottom.</summary>
            public static bool WaxupBottomSpecialMinThicknessHandlingForCrownsAndAbutments { get; set; }

            /// <summary>The multi-tooth segmentation finds the teeth on the scan by itself.</summary>
            public static bool MultiToothSegmentationPerformAutoDetectionAllowed { get; set; } = true;

            /// <summary>The multi-tooth segmentation checks that a tooth's scan is plausible for the tooth.</summary>
            public static bool MultiToothSegmentationPlausabilityCheck { get; set; } = true;

            /// <summary>Without a neighbour, the mesial axis of a molar or premolar is taken from the next teeth of its quadrant.</summary>
            public static bool MultiToothSegmentationEstimateMesialAxisForMolarsAndPremolarsLinearly { get; set; } = true;

            /// <summary>Axes guessed again at the end of the segmentation keep the mesial axis orthogonal to the occlusal axis.</summary>
            public static bool MultiToothSegmentationEstimateAllGuessedAxesAgainAtTheEndOfCalculationProjectToAxisO { get; set; } = true;

            /// <summary>In the wizard, a tooth whose gingiva is still missing counts as not yet segmented.</summary>
            public static bool MultiToothSegmentationWizardCheckForMissingGingivaSegmentation { get; set; } = true;

            /// <summary>A bridge of pontics only (hanging free) may count as present in the scan.</summary>
            public static bool MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridges { get; set; } = true;

            /// <summary>... but only on a situation or waxup scan.</summary>
            public static bool MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridgesOnlyIfSituOrWaxup { get; set; }

            /// <summary>... but not in restorative planning or ortho mode.</summary>
            public static bool MultiToothSegmentationSkipAsMissingPonticsLogicAnalyseFreeHangingPonticBridgesNotInRestorativePlanningOrSolverenOrtho { get; set; }

            /// <summary>The cervical margin of back teeth is estimated from the segmented gingiva.</summary>
            public static bool MultiToothSegmentationDoPosteriorCervicalMarginEstimationFromSegmentedGingiva { get; set; }

            /// <summary>The steps the scan data review offers (class names, in order) where they apply; the review names the antagonist correction.</summary>
            public static string[] ReviewScanDataProcessorProcessors { get; set; } = { "CorrectAntagonistProcessor" };

            /// <summary>The markets whose regulatory clearance an abutment's implant library must have; none: not checked.</summary>
            public static System.Collections.Generic.List<string> RegulatoryMarketComplianceRequiredForAbutmentCAD { get; set; } = new System.Collections.Generic.List<string>();

            /// <summary>The abutment height limits are checked on screw-retained teeth too.</summary>
            public static bool MaxAbutmentHeightEnforceForScrewRetainedTeeth { get; set; }

            /// <summary>The abutment angulation limits are checked on screw-retained teeth too; null: not said.</summary>
            public static bool? MaxAngulationAbutmentEnforceForScrewRetainedTeeth { get; set; }

            /// <summary>... but never on screw-retained bridges.</summary>
            public static bool MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForBridges { get; set; }

            /// <summary>... but never on copied-and-pasted or virtually extracted teeth.</summary>
            public static bool MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForCopyAndPaste { get; set; }

            /// <summary>... but never on wax-up scans.</summary>
            public static bool MaxAngulationAbutmentEnforceForScrewRetainedTeethNeverForWaxupScans { get; set; }

            /// <summary>A further largest abutment angulation (degrees) for every implant; NaN: none.</summary>
            public static double MaxAngulationAbutmentAdditionalLimit { get; set; } = double.NaN;

            /// <summary>The premill check leaves out teeth whose top is the emergence profile edit part.</summary>
            public static bool AbutmentValidationPremillAndImplantTransitionIgnoreForEmergenceProfileEditInterface { get; set; }

            /// <summary>Exo-ortho mode: 0 or less offers no ortho tooth segmentation, 1 offers it without wizard priority, more with it.</summary>
            public static int ExoOrthoModeAllowOrthoToothSegmentation { get; set; }

            /// <summary>Gingiva made after ortho segmentation: 0 or less none, 1 gingiva, 2 crown segment, 3 or more ortho segmented gingiva.</summary>
            public static int OrthoSegmentationCreateGingiva { get; set; }

            /// <summary>The smile design multi-tooth segmentation may be used.</summary>
            public static bool SmileDesignMultiToothSegmentationAllowed { get; set; } = true;

            /// <summary>The wizard ranks the smile design segmentation on a jaw that asks for smile design only.</summary>
            public static bool SmileDesignOnlyModeAllowMultiToothSegmentationInWizard { get; set; }

            /// <summary>The smile design segmentation may take the antagonist as input ...</summary>
            public static bool SmileDesignMultiToothSegmentationAllowedAntagonistAllowed { get; set; }

            /// <summary>... and then the wizard does not rank it.</summary>
            public static bool SmileDesignMultiToothSegmentationAllowedAntagonistHasZeroPriority { get; set; }

            public static bool AbutmentBottomDeformModelWithAdaptToothModelStrategy { get; set; }

            public static bool AbutmentBottomDeformModelWithAdaptWaxupStrategy { get; set; }

            public static bool AbutmentCutScrewChannelAlsoThroughSuperstructureAllowForAngulatedCases { get; set; }

            public static bool AbutmentCutScrewChannelAlsoThroughSuperstructureAllowedAtAll { get; set; }

            public static bool AbutmentCutScrewChannelAlsoThroughSuperstructureMinDiameterFeaturePossible { get; set; }

            public static int AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefault { get; set; }

            public static int AbutmentCutScrewChannelAlsoThroughSuperstructureModeDefaultForDesignOnBar { get; set; }

            public static bool AdaptToothModelProcessorJawMovementAllowed { get; set; }

            public static bool AdaptToothModelProcessorKeepAfterFreeform { get; set; }

            public static bool AdaptToothModelShowControl { get; set; }

            /// <summary>A new provisional crown bottom makes the freeform step run again on the part.</summary>
            public static bool ProvisionalCrownTriggerFreeformAfterProvisionalCrownBottom { get; set; }

            /// <summary>A visualization mesh converted to a tooth model becomes an alternative tooth model.</summary>
            public static bool DentalProjectLoadToothModelsAllowToothModelAlternative { get; set; }

            public static bool AllowSaveFileForProductionForProstheticMonoblockModelsWithLCSDFA { get; set; }

            public static int AttachmentLibraryAllowScalingDefault { get; set; }

            public static bool AttachmentProcessorForbidden { get; set; }

            public static bool BarDesignModeAlwaysUsePontics { get; set; }

            public static bool BarDesignModeForAnyReconstructionTypeAllowed { get; set; }

            public static bool BarDesignAlreadyAllowWithToothBottomsOnly { get; set; }

            /// <summary>The wizard priority of the bar step for any reconstruction type; null: the step's own.</summary>
            public static int? BarDesignModeForAnyReconstructionTypeWizardPriority { get; set; }

            public static bool BarDesignWithoutPillarTeeth { get; set; }

            public static bool BarSplitDentureAlwaysIgnoreBarPillars { get; set; }

            /// <summary>A BarSplitDentureGeometryMode: the pillars' wax-up replicated as the bar shape, with attachments.</summary>
            public static int BarSplitDentureDesignGeometryModeDefault { get; set; } = (int)BarSplitDentureGeometryMode.ReplicatePillarsWaxupAsBarShapeWithAttachments;

            public static bool DebugConstructionParamBackups { get; set; }

            public static bool ImlantTypeManualForbiddenDueToRegulatoryMarketComplianceRequiredForAbutmentCAD { get; set; }

            public static bool ImmediateLoadChangeImplantPlanningToothReconstructionTypeShowNotification { get; set; } = true;

            public static bool SelectAbutmentSupportForExistingImplantHasHighPriorityWhenCompatibilityIDExists { get; set; }

            public static bool SelectAbutmentSupportForExistingImplantRequireCompatibilityID { get; set; }

            /// <summary>Null: as AbutmentMatchingAllowWithExistingBottom.</summary>
            public static bool? SelectAbutmentSupportForExistingImplantWhenAbutmentBottomExists { get; set; }

            public static bool SelectImplantTypeProcessorAllowed { get; set; } = true;

            public static bool SelectImplantTypeProcessorAllowManualTypes { get; set; } = true;

            public static bool SelectImplantTypeProcessorAllowStockAbutment { get; set; } = true;

            public static bool SelectImplantTypeProcessorAllowedForPureImplantTypeNoneCase { get; set; } = true;

            public static bool SelectImplantTypeProcessorAllowedOnlyWithImplantTypeAny { get; set; }

            public static bool SelectImplantTypeProcessorChangeImplantPlanningToothReconstructionType { get; set; } = true;

            public static bool SelectImplantTypeProcessorChangeImplantPlanningToothReconstructionTypeShowNotification { get; set; } = true;

            public static bool TelescopeFeatureDisabled { get; set; }

            /// <summary>The telescope edit interface's flags: bit 0 the top shoulder, bit 1 the anatomic top.</summary>
            public static int TelescopeStandardTypeFlags { get; set; } = 1;

            public static bool ThimbleCrownMarginDefinitionAllowed { get; set; } = true;

            public static bool ThimbleCrownBottomAllowed { get; set; } = true;

            public static bool ThimbleCrownBottomFetchMissingPonticParametersFromCrowns { get; set; } = true;

            public static bool ThimbleCrownBottomFetchMissingPonticParametersFromCrownsAlsoMinThickness { get; set; }

            public static bool? ThimbleCrownDeletePartsKeepSelectNextStepFlag { get; set; }

            public static bool ThimbleCrownDeletePartsRevertToStandardReducedPart { get; set; } = true;

            public static bool TotalProsthesisStoreBaseMarginInScanData { get; set; }

            public static bool BarDesignModeScrewHoleDesignAvoidIfInWizard { get; set; }

            public static bool BarDesignNeverAdaptToothModelsToEmergenceProfile { get; set; }

            public static bool BiteSplintGapIsPonticModel { get; set; }

            public static bool BiteSplintGapIsPonticModelForBiteSplintToothCases { get; set; }

            public static bool BiteSplintToothSegmentationUseForToothPlacement { get; set; }

            public static bool BridgeConnectorAllowAboveThimbleCrownBottom { get; set; }

            public static bool BridgeConnectorAllowToothToTooth { get; set; }

            public static bool BridgeConnectorAlwaysLowPriorityAboveThimbleCrown { get; set; }

            public static bool BridgeConnectorForceBothAreaAndWidthAndHeight { get; set; }

            public static bool BridgeConnectorKeepOnAnatomicShapeAboveRetentionCrown { get; set; }

            public static bool BridgeConnectorKeepOnAnatomicShapeAboveRetentionNoConnectorOnGingivaByDefault { get; set; }

            public static bool BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrown { get; set; }

            public static bool BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrownIfVirtualGingivaIsPresentOnly { get; set; }

            public static bool BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrownNoConnectorOnGingivaByDefault { get; set; }

            public static double BridgeConnectorShapeMillingCompensationOnBottomBlockOutOffset { get; set; }

            public static bool BridgeConnectorShapeMillingCompensationOnBottomDebugIncludeCurrentConnectorShape { get; set; }

            public static bool BridgeConnectorShapeMillingCompensationOnBottomDefaultForProstheticTooth { get; set; }

            public static double BridgeConnectorShapeMillingCompensationOnBottomMaxAllowedUndercut { get; set; }

            public static double BridgeConnectorShapeMillingCompensationOnBottomMillingDiameterOffset { get; set; }

            public static bool BridgeConnectorShapeMillingCompensationOnBottomShowDebugMesh { get; set; }

            public static bool BridgeConnectorShapeMillingCompensationOnBottomSupported { get; set; }

            public static bool BridgeConnectorSizeAndArcLengthWarning { get; set; }

            /// <summary>How tangentially a connector meets the tooth (0: not).</summary>
            public static double BridgeConnectorTangentialFitting { get; set; } = 0.5;

            /// <summary>Radius (mm) of the tangential fitting of a connector.</summary>
            public static double BridgeConnectorTangentialRadius { get; set; } = 1.0;

            public static bool BridgeConnectorToothToToothDisableSmoothing { get; set; }

            /// <summary>Longest direct connection (mm) between two teeth.</summary>
            public static double BridgeConnectorToothToToothMaxConnectionDistance { get; set; } = 1.0;

            /// <summary>Largest gap (mm) between two teeth that are connected directly.</summary>
            public static double BridgeConnectorToothToToothMaxDistanceBetweenTeeth { get; set; } = 0.5;

            public static bool BridgeConnectorToothToToothObeyUserConstraintsDefault { get; set; }

            public static bool BridgeConnectorUseCrownBorderSafetyInterface { get; set; }

            public static bool BridgeConnectorUseOldBackupBehavior { get; set; }

            /// <summary>Tolerance (mm) of the connector size checks.</summary>
            public static double BridgeConstraintMeasurementTolerance { get; set; } = 0.1;

            public static bool BridgeConstraintsAlwaysUseSamplingCheckForMergedMeshes { get; set; }

            /// <summary>The centre of a free tooth may move this many times its size from its control point.</summary>
            public static double ChainFreeModeToothOuterBoundLimitFactor { get; set; } = 1.5;

            public static bool ChainModeAndDentureAllowDifferentInteractionModes { get; set; }

            public static bool ChainModeAndDentureStartWithDefaultPinningForDifferentInteractionModes { get; set; }

            /// <summary>Correction passes for intersections between the upper and lower denture chains.</summary>
            public static int ChainModeDentureTriesToSolveIntersectionUJvsLJ { get; set; } = 1;

            /// <summary>The front symmetry takes the teeth up to this position in each quadrant (3: incisors and canines).</summary>
            public static int ChainModeFrontSymmetryUpToToothRange { get; set; } = 3;

            /// <summary>The largest scale of a chain tooth against its start.</summary>
            public static double ChainModeOverScalingRatio { get; set; } = 1.2;

            public static bool ChainModePinVirtualToothAtMouseOver { get; set; }

            /// <summary>Opacity of a placement disc under the mouse.</summary>
            public static double ChainModePlacementDiscOpacityMax { get; set; } = 1.0;

            /// <summary>Opacity of the other placement discs.</summary>
            public static double ChainModePlacementDiscOpacityMin { get; set; } = 0.3;

            public static bool ChainModeSymmetryAllowAsymmetricTeeth { get; set; }

            /// <summary>Most a tooth may differ from its twin mesially (mm) to count as symmetric.</summary>
            public static double ChainModeSymmetryCheckToothMaxMesialDeviation { get; set; } = 0.3;

            /// <summary>Most a tooth may differ from its twin occlusally (mm) to count as symmetric.</summary>
            public static double ChainModeSymmetryCheckToothMaxOcclusalDeviation { get; set; } = 0.3;

            /// <summary>The smallest scale of a chain tooth against its start.</summary>
            public static double ChainModeUnderScalingRatio { get; set; } = 0.8;

            public static bool ChainModeUseBBCorrectionForMeshesWithSelfIntersections { get; set; }

            public static bool ChainModeWithOnTheFly_ApplyOnMouseUp_Allowed { get; set; }

            public static bool CheckBridgeInsertionDirectionForMillingAndShowError { get; set; }

            public static bool ConstructionInfoWriteEstimatedDirectionOfDentalMidline { get; set; }

            public static bool ConstructionInfoWriteEstimatedDirectionsForFullDenture { get; set; }

            public static bool CorrectPlacementProcessorMarkToothRoot { get; set; }

            public static string CryptoMeshSaveExtension { get; set; }

            public static bool CustomAbutmentOnlyWorkflowLoadsToothModels { get; set; }

            public static bool CustomAbutmentOnlyWorkflowLoadsToothModelsManually { get; set; }

            public static bool DebugBridgeConnectorToothToTooth { get; set; }

            public static bool? DuplicateDentureAllowMergeToMonoblockInWizard { get; set; }

            public static bool DuplicateDentureHideCorrectProstheticToothPlacementInWizard { get; set; }

            public static bool EmergenceProfileAllowBelowImplantBorder { get; set; }

            public static bool ImplantTypeSubstructureScanVirtualWaxupGenerationRequired { get; set; }

            public static bool LoadBridgeForbidIfOneToothIsForbidden { get; set; }

            public static bool LoadBridgeModelGingivaPointIsCenter { get; set; }

            public static bool LoadBridgeModelIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem { get; set; }

            public static bool LoadCustomToothModelPreserveToothPartInstance { get; set; }

            public static bool LoadCustomToothModelProcessorAllowToothModelImport { get; set; }

            public static bool LoadCustomToothModelProcessorAllowToothModelImportHandleAnyExportedFile { get; set; }

            public static bool LoadCustomToothmodelConsiderOldToothModels { get; set; }

            public static bool LoadToothmodelConsiderOldToothModels { get; set; }

            public static bool LoadToothmodelConsiderOldToothModelsAlwaysMakeACopy { get; set; }

            public static bool LoadToothmodelDontOpenToothModelsIfIsPonticIsTrue { get; set; }

            public static bool LoadToothmodelUseSegmentedTooth { get; set; }

            public static bool LoadToothmodelUseSegmentedToothForPontics { get; set; }

            public static bool MergePartsAllowMergingSinglePontics { get; set; }

            public static bool MergePartsAllowMergingSinglePonticsInAdaptToGingivaHardDirectCutMode { get; set; }

            public static bool MergePartsAllowMergingSinglePonticsWhenPartialFrameworkExists { get; set; }

            public static bool MergePartsAllowMergingSinglePonticsWhenVirtualGingivaExists { get; set; }

            public static bool MergePartsJawMovementLockAllTime { get; set; }

            public static bool MergePartsSubStructureLikeAbutmentsOnlyFirstThenPostPoneShrinkAndConnectorsOnOtherTeethUntilAbutmentIsMerged { get; set; }

            public static bool MockupToothToothSegmentationUseForToothPlacement { get; set; }

            public static bool MultiToothSegmentationAllowGenerateIncisalEdgeLabelsUseInAdaptation { get; set; }

            public static bool MultiToothSegmentationAllowGenerateMolarAndPremolarLabelsUseInAdaptation { get; set; }

            public static bool OverpressDesignModeDisabled { get; set; }

            public static bool OverpressDisabled { get; set; }

            public static bool PartialFrameworkGingivaAdaptToothPocketWizardModesAvoidMergeIntoVirtualGingiva { get; set; }

            public static bool PartialFrameworkImportedMergedModelTeethAreIgnoredInOverdentureWorkflow { get; set; }

            public static bool PartialFrameworkImportedMergedModelTeethAreIgnoredInOverdentureWorkflowAlsoVirtualGingivaDesign { get; set; }

            public static bool PartialFrameworkReconstructionTypeAllowBridgeConnectors { get; set; }

            public static int PartialFrameworkReconstructionTypeBridgeConnectorWizardModeDefault { get; set; }

            public static bool PartialFrameworkReconstructionTypeLoadPontics { get; set; }

            public static bool? PartialFrameworkVirtualGingivaMergeWithBridges { get; set; }

            public static bool PartialFrameworkVirtualGingivaUseAdaptToothPocketWorkflowForBridges { get; set; }

            public static bool PreReducedToothLibraryAllowForInlays { get; set; }

            public static bool PreReducedToothLibraryAllowForVeneers { get; set; }

            public static bool PreReducedToothLibraryAllowRetention { get; set; }

            public static bool PreReducedToothLibraryAllowThimble { get; set; }

            /// <summary>The pattern (a regular expression, case ignored) of the file names of pre-reduced retention library models.</summary>
            public static string PreReducedToothLibraryIsRetentionRegex { get; set; } = "retention";

            /// <summary>The pattern (a regular expression, case ignored) of the file names of pre-reduced thimble library models.</summary>
            public static string PreReducedToothLibraryIsThimbleRegex { get; set; } = "thimble";

            public static bool Premanufactured_AlwaysSnapModelsToScale { get; set; }

            public static int PreparationMarginHeuristicToothNumberCheck { get; set; }

            public static int RotateRestorationsToDentalMidline { get; set; }

            public static bool SaveDataForChairSideBridgeConstraintsTest { get; set; }

            public static int SelectNextStepAlwaysApplicableInPreoperativeRestorativeTreatmentPlanningModeDisableMergeParts { get; set; }

            public static bool ShrinkAllowForToothLibrarySetup { get; set; }

            public static bool SingleToothPlacementOnTheFlyHelperAllowDynamicOcclusion { get; set; }

            public static bool SingleToothPlacementOnTheFlyHelperToolsActive { get; set; }

            public static bool SmileDesignLoadBridgeAllowLoadUpperAndLowerTogether { get; set; }

            public static bool SmileDesignLoadBridgeAllowLoadUpperAndLowerTogetherInSmilePlanningModes { get; set; }

            public static bool SmileDesignLoadBridgeAllowMultipleSegments { get; set; }

            public static bool SmileDesignLoadBridgeIgnoreAnyExistingDataInTheScanToHavePlacementInOurStandardCoordinateSystem { get; set; }

            public static bool SmileDesignOnlyMode { get; set; }

            public static bool TelescopesAllowOverpress { get; set; }

            public static bool ThimbleCrownAllowInWizard { get; set; }

            public static bool ThimbleCrownAllowInWizardTriggerVirtualGingivaForAllIfOneExists { get; set; }

            public static bool ThimbleCrownAllowScrewChannelEditInterfaceInNonThimbleTeethThatHaveToBeMergedInSubstructure { get; set; }

            public static bool ThimbleCrownAllowShrinkAgainInWizard { get; set; }

            public static bool ThimbleCrownDesignModeWizardAllowShrinkForAnatomicRecoTypes { get; set; }

            public static bool ThimbleCrownDisableScrewChannelEditInterface { get; set; }

            public static bool ThimbleCrownDisableScrewChannelEditInterfaceInAllCases { get; set; }

            public static bool ThimbleCrownForbidGenerateVirtualWaxup { get; set; }

            public static bool ThimbleCrownMergePartsAlwaysCreateMergedThimbleSubstructure { get; set; }

            public static bool ThimbleCrownModeWizardPreferPonticToothModels { get; set; }

            /// <summary>The largest factor a library model is scaled by to fit its gap (and 1 over it the smallest).</summary>
            public static double ToothMaxRelativeScaleFactor { get; set; } = 1.8;

            public static double ToothModelSmoothing { get; set; }

            public static double ToothModelSmoothingChewingSurfaceFactor { get; set; }

            public static double ToothModelSmoothingRadius { get; set; }

            public static bool TotalProsthesisAdaptProstheticBaseShowConnectorButton { get; set; }

            public static bool? TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergeParts { get; set; }

            public static bool TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabled { get; set; }

            public static bool TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIfProstheticBaseAdaptToothPocketsDisabledPreferForMilling { get; set; }

            public static bool TotalProsthesisAllowMergeToMonoblockAlwaysGenerateDuringMergePartsIgnoreAsModifiedIfNot { get; set; }

            public static bool TotalProsthesisAllowMergeToMonoblockAlwaysUseUnAdapted { get; set; }

            public static bool? TotalProsthesisAllowMergeToMonoblockInWizard { get; set; }

            public static bool TotalProsthesisAllowMergeToMonoblockOnlyAdapted { get; set; }

            public static string TotalProsthesisAllowMergeToMonoblockSkipWizardMaterialRegex { get; set; }

            public static bool TotalProsthesisAllowMergeToMonoblockWithoutProstheticTooth { get; set; }

            public static bool TotalProsthesisBridgeConnectorAllowDeleteInGingivaShapeFeature { get; set; }

            public static int TotalProsthesisBridgeConnectorDesignEnabledModeDefaultInProstheticBaseWithTeethMode { get; set; }

            public static bool TotalProsthesisBridgeConnectorPreferToothToTooth { get; set; }

            public static bool TotalProsthesisBridgeConnectorMakeConnectorProcessorNonInteractiveIfToothToToothWithCustomBridgeBottoms { get; set; }

            public static bool TotalProsthesisBridgeConnectorRequireProstheticBaseInWizard { get; set; }

            public static bool TotalProsthesisBridgeConnectorRequireProstheticBaseInWizardForAllTeeth { get; set; }

            public static bool TotalProsthesisBridgeConnectorsAllowed { get; set; }

            public static bool TotalProsthesisCorrectPlacementAllowWithAdaptedProstheticBase { get; set; }

            public static bool TotalProsthesisDisableMergePartsProcessorOnJawWithUnmergedCustomBridgeBottomBridges { get; set; }

            public static bool TotalProsthesisEnforceCervicalBordersInProstheticBaseGeneration { get; set; }

            public static bool TotalProsthesisLoadProstheticProductionBlankVisualization { get; set; }

            /// <summary>The most (mm) two prosthetic teeth may intersect before the indicator marks it.</summary>
            public static double TotalProsthesisMaximumIntersectionToleranceBetweenTeeth { get; set; } = 0.1;

            public static bool TotalProsthesisProstheticProductionBlankTransitionAndLimitVisible { get; set; }

            public static bool TotalProsthesisProstheticToothPlacementEnableAutoSelectButtonForSingleArchDenturePresets { get; set; }

            public static bool TotalProsthesisRestoreMinThicknessWhenEnforcingCervicalBorders { get; set; }

            public static bool TotalProsthesisRestoreMinThicknessWhenEnforcingCervicalBordersDisableWarnIfCervicalBorders { get; set; }

            public static bool TotalProsthesisWarnIfCervicalBordersAreTooCloseToJawScanToEnforceThem { get; set; }

            public static bool VirtualGingivaConnectToNextBridgeModeConsiderations { get; set; }

            public static bool VirtualGingivaDesignModeDisabled { get; set; }

            public static bool VirtualPreparationAllowLoadToothModel { get; set; }

            public static bool VirtualWaxupAllowLoadToothModelForceUsingPonticModeForAbutments { get; set; }

            public static bool VirtualWaxupAllowOnLibraryModel { get; set; }

            public static bool VirtualWaxupBottomAllowOnlyForMockupTooth { get; set; }

            public static bool VirtualWaxupBottomPostponeToothModelLoadingInWholeSceneIfHighPriority { get; set; }

            public static bool VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypes { get; set; }

            public static bool VirtualWaxupGenerationDisabledInWizardForNonWaxupReconstructionTypesExceptForReconstructionTypePonticCrownMismatch { get; set; }

            public static bool VirtualWaxupLoadScrewRetainedCrownsAsPontics { get; set; }

            public static bool VirtualWaxupPonticAllowSingleSeparatedPonticCase { get; set; }

            public static bool VirtualWaxupPostponeShrink { get; set; }

            public static bool VirtualWaxupPostponeShrink_MakeConnectorsOnAnatomicTeeth { get; set; }

            public static bool VirtualWaxupRequiredInCustomAbutmentWorkflow { get; set; }

            public static bool VirtualWaxupScrewChannelDesignOfWaxupGeneratedFromReducedToothModelsSnapsAnatomicToAnatomicToothModels { get; set; }

            public static bool VirtualWaxupUsedForPrettauAndTorontoMakeConnectors { get; set; }

            public static bool VisualizeUndercutsInMergeStep { get; set; }

            public static bool WaxupBottomAllowOnBarDesignBelowThimbleSubstructure { get; set; }

            public static bool WaxupProcessorJawMovementAllowed { get; set; }

            public static bool WaxupProcessorShowControl { get; set; }

            public static bool WaxupProcessorUseMultithreading { get; set; }

            public static bool WizardConnectPrimaryTelescopes { get; set; }

            /// <summary>The bite splint's teeth may be segmented (the segmentation step is offered).</summary>
            public static bool BiteSplintToothSegmentationAllowed { get; set; } = true;

            /// <summary>The wizard proposes the bite splint's tooth segmentation ...</summary>
            public static bool BiteSplintToothSegmentationInWizard { get; set; } = true;

            /// <summary>... also for the merged areas of a normal bite splint.</summary>
            public static bool BiteSplintToothSegmentationInWizardForNormalBiteSplint { get; set; }

            /// <summary>The program runs as the duplicate denture application.</summary>
            public static bool DuplicateDentureMode { get; set; }

            /// <summary>How a duplicate denture's teeth are made (2: the whole tooth is constructed); a tooth's own parameter overrides it.</summary>
            public static int DuplicateDentureToothGenerationMode { get; set; }

            /// <summary>
            /// Carries a path into an older installation's library folder (".../library/...") over to the current LibDir: the part after
            /// the last "\library" is put under LibDir. False (path unchanged) without LibDir, without such a part, or, when asked,
            /// when the translated file does not exist. The jaw is the scene the path came from (not needed here).
            /// </summary>
            public static bool LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref string path, Jaw jawOfOldScene, bool onlyIfTranslatedFileExists)
            {
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(LibDir))
                    return false;
                string normalized = path.Replace('/', '\\');
                int position = normalized.ToLowerInvariant().LastIndexOf("\\library\\", System.StringComparison.Ordinal);
                if (position < 0)
                    return false;
                string translated = LibDir.TrimEnd('\\', '/') + normalized.Substring(position + "\\library".Length);
                if (onlyIfTranslatedFileExists && !System.IO.File.Exists(translated))
                    return false;
                path = translated;
                return true;
            }

            /// <summary>The cylinders that meshes are made of get closed ends (rings of their caps; 0: open).</summary>
            public static int AddRemoveMeshCreateCylinderCloseEnds { get; set; } = 1;

            /// <summary>Where the implant libraries are downloaded from (none set).</summary>
            public static string AbutmentMatchingDownloadURL { get; set; }

            /// <summary>The model implant step shows no prototype warning.</summary>
            public static bool ModelCreatorHidePrototypeWarningImplants { get; set; }

            /// <summary>The waxup multi-tooth segmentation step is offered.</summary>
            public static bool WaxupMultiToothSegmentationAllowed { get; set; } = true;

            /// <summary>The wizard offers the waxup multi-tooth segmentation first for waxups.</summary>
            public static bool WaxupMultiToothSegmentationAllowedInWizard { get; set; } = true;

            /// <summary>The step also applies to generic visualization scans it did not convert itself.</summary>
            public static bool WaxupMultiToothSegmentationAlwaysAllowOnGenericVisualizationScan { get; set; }

            /// <summary>The segmented waxup stays with all its teeth.</summary>
            public static bool WaxupMultiToothSegmentationAlwaysKeepInAllTeeth { get; set; }

            /// <summary>A segmented waxup is always converted to a generic visualization scan.</summary>
            public static bool WaxupMultiToothSegmentationAlwaysConvertToGenericVisualizationScan { get; set; }

            /// <summary>A converted waxup's name shows that it is a generic visualization.</summary>
            public static bool WaxupMultiToothSegmentationAlwaysConvertToGenericVisualizationScanSetName { get; set; }

            /// <summary>Whether the tooth models' bottoms are marked below the cervical line after loading (to correct their centre of bottom).</summary>
            public static bool LoadToothmodelCorrectCenterOfBottom { get; set; }

            /// <summary>The abutment design's implementation version new designs use (null: not set).</summary>
            public static int? AbutmentDesignImplementationVersion { get; set; } = 2;

            /// <summary>The highest abutment design implementation version that a construction parameter may ask for (null: not set).</summary>
            public static int? AbutmentDesignImplementationVersionMaxSupported { get; set; }

            public static int ThimbleCrownDesignModeDefault { get; set; }
        }

        /// <summary>The colours by name. No colour table is loaded here: every name gives no colour (Color.Empty).</summary>
        public static class ColorParams
        {
            public static System.Drawing.Color GetColor(string name)
            {
                return System.Drawing.Color.Empty;
            }

            /// <summary>The material a part of the type is drawn with while it is freeformed (named after the type).</summary>
            public static DentalBaseDotNet.RenderMaterial GetFreeformRenderMaterial(ToothPartType type)
            {
                return new DentalBaseDotNet.RenderMaterial("Freeform" + type);
            }

            /// <summary>The material a part of the type is drawn with (named after the type).</summary>
            public static DentalBaseDotNet.RenderMaterial GetRenderMaterial(ToothPartType type)
            {
                return new DentalBaseDotNet.RenderMaterial(type.ToString());
            }

            /// <summary>The named material.</summary>
            public static DentalBaseDotNet.RenderMaterial GetRenderMaterial(string name)
            {
                return new DentalBaseDotNet.RenderMaterial(name);
            }

            /// <summary>A plain material of the colour.</summary>
            public static DentalBaseDotNet.RenderMaterial GetRenderMaterialForColor(System.Drawing.Color color)
            {
                return DentalBaseDotNet.RenderMaterial.GetDefaultRenderMaterial(color);
            }

            /// <summary>The named colour, or the default when the table has none (always, here).</summary>
            public static System.Drawing.Color GetColor(string name, System.Drawing.Color defaultColor)
            {
                return defaultColor;
            }

            /// <summary>The named colour of the look or of the configuration: none is loaded here (Color.Empty).</summary>
            public static System.Drawing.Color GetColorFromXamlOrConfig(string name)
            {
                return System.Drawing.Color.Empty;
            }

            /// <summary>The colour of the named part while it is freeformed: no colour table is loaded, so none (Color.Empty).</summary>
            public static System.Drawing.Color GetColorFreeform(string name)
            {
                return System.Drawing.Color.Empty;
            }

            /// <summary>The colour definition of the name: no colour table is loaded here, so one of no colour (Color.Empty), fully opaque.</summary>
            public static DentalConfig.ColorDefinition GetColorDefinition(string name)
            {
                return new DentalConfig.ColorDefinition { Name = name };
            }

            /// <summary>The material of the colour definition (named after it, of its colour).</summary>
            public static DentalBaseDotNet.RenderMaterial GetRenderMaterial(DentalConfig.ColorDefinition color)
            {
                return new DentalBaseDotNet.RenderMaterial(color.Name) { ColorDiffuse = color.Color };
            }
        }

        /// <summary>The construction parameters' defaults by parameter (0 for one without a default; none is set here).</summary>
        public static ConstructionParamDefaults DefaultParameters { get; } = new ConstructionParamDefaults();

        /// <summary>The features behind a licence question of the configuration.</summary>
        public enum FeatureConfig
        {
            LBbridge,
        }

        /// <summary>A licence question (whether the feature may be used): handed on to the licence, which refuses.</summary>
        public static bool CanUsePaging(FeatureConfig feature)
        {
            return DentalHelperLib.DongleChecks.IsFeatureLicensed(feature.ToString());
        }
    }
}
