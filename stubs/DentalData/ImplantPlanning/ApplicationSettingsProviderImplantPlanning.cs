// Stand-in for the CAD host's DentalData.ImplantPlanning.ApplicationSettingsProviderImplantPlanning
// (the implant planning settings); not the host's code. Plain properties with the default that
// their callers imply.
namespace DentalData
{
    public static partial class ImplantPlanning
    {
        public class ApplicationSettingsProviderImplantPlanning
        {
            public static ApplicationSettingsProviderImplantPlanning Instance { get; } = new ApplicationSettingsProviderImplantPlanning();

            public bool StartImplantPlanningInInspectionMode { get; set; }

            /// <summary>Stacked guides are cut where they intersect unless the user chose otherwise.</summary>
            public bool CutIntersectingAreasBetweenStackedGuidesByDefault { get; set; } = true;

            /// <summary>The cut target (a SurgicalGuideData.CutTargetsForStackableGuideIntersections value) taken by default.</summary>
            public int CutTargetForStackableGuideIntersectionsByDefault { get; set; }

            /// <summary>Changing a safety distance shows the safety distance objects.</summary>
            public bool ShowSafetyDistancesWhenChangingDistanceValue { get; set; } = true;

            /// <summary>The density reference step always asks the user (no automatic step).</summary>
            public bool AlwaysPromptForDensityReferenceDefinition { get; set; }

            /// <summary>The recently used density references are suggested (and saved after the step).</summary>
            public bool LoadRecentlyUsedDensityValuesAsSuggestedValues { get; set; } = true;

            /// <summary>The suggested density references (HU) when none was used recently.</summary>
            public double DefaultSuggestionDensityTissue { get; set; } = 50;

            public double DefaultSuggestionDensityBone { get; set; } = 700;

            public double DefaultSuggestionDensityEnamel { get; set; } = 2000;

            public double DefaultSuggestionDensityThreshold { get; set; } = 300;

            /// <summary>The jawbone segmentation step is offered in the planning's workflow.</summary>
            public bool EnableJawBoneSegmentationWorkflow { get; set; } = true;

            /// <summary>The wizard offers the reference objects step.</summary>
            public bool ShowDefineReferenceObjectsInWizard { get; set; } = true;

            /// <summary>The distance (mm) at which the registration's distance colours reach their last colour.</summary>
            public double RegisterDicomProcessorFalseColorMaxDistance { get; set; } = 1.0;

            /// <summary>Pieces of a mesh taken from a DICOM volume with fewer vertices are dropped as noise.</summary>
            public int RemoveMeshComponentsFromExtractedProsthesisMeshWithLessThanThisNumberOfVertices { get; set; } = 100;

            /// <summary>Whether the distance colours stay still while the user aligns by hand.</summary>
            public bool DisableDistanceVisualizationUpdateDuringManualAlignment { get; set; }

            /// <summary>A mesh extracted from a prosthesis volume with fewer triangles is not simplified further.</summary>
            public int MinimumTriangleCountForMeshSimplificationOfExtractedProsthesisMesh { get; set; } = 10000;

            /// <summary>The radius (mm) of the control points of a nerve canal's curve.</summary>
            public double NerveCanalControlPointRadius { get; set; } = 0.5;

            /// <summary>The user defines the jaw plane (no automatic jaw plane in the prospective inspection mode).</summary>
            public bool DefineJawPlaneManually { get; set; }

            /// <summary>Aligning about a pivot point turns about the top part's reference point (else the implant's).</summary>
            public bool UseTopReferencePointAsPivotPointForParallelizationAroundPivotPoint { get; set; }

            /// <summary>Parallelizing prosthetic directions aligns the axes directly, without the two-step turn about the implant axis.</summary>
            public bool SuppressOptimizedParallelizationCalculationForParallelizingProstheticDirection { get; set; }

            /// <summary>The inspection mode starts with the implant placement offered first.</summary>
            public bool InspectionModeStartsWithImplantPlacementByDefault { get; set; }

            /// <summary>The radius of the helping arrows of the implant positioning, as a share of their length.</summary>
            public double ImplantPositioningArrowRadiusToLengthRatio { get; set; } = 0.02;

            /// <summary>The safety distance (mm) around implants that a warning starts at.</summary>
            public double ImplantPlanningInitialSafetyDistanceImplants { get; set; } = 1.0;

            /// <summary>Whether the wizard offers the single tooth model step for backward planning where it can (then a bridge needs two teeth still to plan).</summary>
            public bool ShowLoadSingleToothmodelProcessorNewInWizardWhenPossible { get; set; }

            /// <summary>A step saves the user's arrangement of the planning views when it ends.</summary>
            public bool SaveImplantPlanningViewUserArrangement { get; set; }
        }
    }
}
