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
        }

        /// <summary>The colours by name. No colour table is loaded here: every name gives no colour (Color.Empty).</summary>
        public static class ColorParams
        {
            public static System.Drawing.Color GetColor(string name)
            {
                return System.Drawing.Color.Empty;
            }
        }
    }
}
