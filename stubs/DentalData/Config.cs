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

            /// <summary>The situation correction step is offered in the wizard.</summary>
            public static bool ShowCorrectSituInWizard { get; set; } = true;

            public static bool ShowCorrectSituInWizardForProvisionalCrownSitus { get; set; }

            public static bool DentalProjectLoadToothModelsSuppressCorrectSitu { get; set; }

            /// <summary>The distances (mm) shown in blue and in red by the tooth intersection indicator.</summary>
            public static double TotalProsthesisToothIntersectionIndicatorFalseColorMinValue { get; set; } = 0.0;

            public static double TotalProsthesisToothIntersectionIndicatorFalseColorMaxValue { get; set; } = 1.0;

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
        }
    }
}
