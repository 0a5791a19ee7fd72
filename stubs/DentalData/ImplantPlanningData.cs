// Stand-in for the CAD host's DentalData.ImplantPlanningData (the implant planning data of a case); not the host's code.
using System.Collections.Generic;

namespace DentalData
{
    public class ImplantPlanningData
    {
        /// <summary>The safety zone around anchor pins, in mm.</summary>
        public double SafetyDistanceAnchorPins { get; set; } = 0.5;

        /// <summary>The safety zone around implants and other invasive parts, in mm.</summary>
        public double SafetyDistanceInvasiveParts { get; set; } = 1.0;

        /// <summary>Mesh checksums of sleeves whose collision with a possible base mesh the user accepted; null while none is.</summary>
        public List<string> SleeveHasCollisionWithPossibleBaseMeshButUserProceeds { get; set; }

        /// <summary>The registration of the DICOM volume to the static jaw, or null.</summary>
        public DicomRegistrationInformation RegistrationInformation { get; set; }

        /// <summary>The registration of the DICOM volume to the moving jaw, or null.</summary>
        public DicomRegistrationInformation RegistrationInformationForMovingJaw { get; set; }

        public InspectionModeState InspectionModeState { get; set; }

        /// <summary>Implants are planned in both jaws.</summary>
        public bool IsDualJawPlanning { get; set; }

        /// <summary>The planning runs on DICOM data alone, without a CAD project (its teeth are dummy teeth).</summary>
        public bool WorkWithoutProjectFile { get; set; }

        /// <summary>The jaw ridge curve has been defined.</summary>
        public bool JawRidgeSplineCurveAvailable { get; set; }

        /// <summary>The jaw plane; not set (NaN) until it is defined.</summary>
        public DentalBaseDotNet.CPlane JawPlane { get; set; } = DentalBaseDotNet.CPlane.NaN;

        /// <summary>The axes of the jaw's frame; not set (NaN) until the jaw plane is defined.</summary>
        public DentalBaseDotNet.Vec3 JawAxisTop { get; set; } = DentalBaseDotNet.Vec3.NaN;

        public DentalBaseDotNet.Vec3 JawAxisLeft { get; set; } = DentalBaseDotNet.Vec3.NaN;

        public DentalBaseDotNet.Vec3 JawAxisFront { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The user skipped the bone reduction of the jaw; null while not asked.</summary>
        public bool? LowerJawBoneReductionWasSkippedByUser { get; set; }

        public bool? UpperJawBoneReductionWasSkippedByUser { get; set; }

        /// <summary>The user skipped the jawbone segmentation of the jaw; null while not asked.</summary>
        public bool? LowerJawBoneSegmentationWasSkippedByUser { get; set; }

        public bool? UpperJawBoneSegmentationWasSkippedByUser { get; set; }

        /// <summary>The user skipped the sinus cavity definition; null while not asked.</summary>
        public bool? SinusCavityDefinitionWasSkippedByUser { get; set; }

        /// <summary>The planning has been approved (it is not changed any more).</summary>
        public bool PlanningIsApproved { get; set; }

        /// <summary>The jaw the implants are planned in; None while not chosen.</summary>
        public JawType SelectedJawForPlanning { get; set; }

        /// <summary>The inspection mode under this name: the same as InspectionModeState.</summary>
        public InspectionModeState CurrentInspectionModeState
        {
            get => InspectionModeState;
            set => InspectionModeState = value;
        }

        /// <summary>The maxillary sinus must be defined when an implant is placed, or is to be placed, in the teeth (the upper ones).</summary>
        public static bool SinusDefinitionRequired(System.Collections.Generic.List<Tooth> teeth)
        {
            return teeth.Exists(tooth => tooth.ImplantType != ImplantType.None || tooth[ToothPartType.ImplantForImplantPlanning] != null);
        }

        /// <summary>The reference directions and reference planes of the planning.</summary>
        public System.Collections.Generic.List<ImplantPlanningReferenceDirectionObject> ReferenceDirectionObjects { get; } = new System.Collections.Generic.List<ImplantPlanningReferenceDirectionObject>();

        public System.Collections.Generic.List<ImplantPlanningGeneralReferencePlane> GeneralReferencePlaneObjects { get; } = new System.Collections.Generic.List<ImplantPlanningGeneralReferencePlane>();

        /// <summary>Whether the two matrices are equal (every entry within 1e-9).</summary>
        public static bool AreTwoMatricesEqual(DentalBaseDotNet.Matrix4 a, DentalBaseDotNet.Matrix4 b)
        {
            return a.isAlmostEqual(b);
        }

        /// <summary>Whether the DICOM data is registered well enough to design a guide: for the planned jaw, and for the moving jaw as well when both jaws are planned.</summary>
        public bool HasEnoughRegistrationInformationToStartSurgicalGuideWorkflow => RegistrationInformation != null && (SelectedJawForPlanning != JawType.Both || RegistrationInformationForMovingJaw != null);

        /// <summary>The second DICOM volume (of the prosthesis) for the static jaw, or null.</summary>
        public SecondDICOMObjectInformation ProsthesisDICOMInfoForStaticJaw { get; set; }

        /// <summary>The second DICOM volume (of the prosthesis) for the moving jaw, or null.</summary>
        public SecondDICOMObjectInformation ProsthesisDICOMInfoForMovingJaw { get; set; }

        /// <summary>The UIDs of the DICOM series used in the planning.</summary>
        public List<string> UsedDicomSeriesUID { get; } = new List<string>();

        /// <summary>The canals' curves were taken from imported DICOM data (null: not known).</summary>
        public bool? LeftMandibularCanalInformationFromDICOMDataWasImported { get; set; }

        public bool? RightMandibularCanalInformationFromDICOMDataWasImported { get; set; }

        /// <summary>The jaw ridge curve the implants are planned along, or null while none is defined.</summary>
        public DentalBaseDotNet.SplineCurveDrawingInterface ImplantJawRidgeSplineCurve { get; set; }

        public ImplantPlanningData()
        {
        }

        /// <summary>The planning data of the jaw for the DICOM volume (its settings at their defaults).</summary>
        public ImplantPlanningData(DicomScan dicomScan, Jaw jaw)
        {
        }

        /// <summary>A point of the jaw plane; not set (NaN) until the jaw plane is defined.</summary>
        public DentalBaseDotNet.Vec3 JawPlanePosition { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The centre of the DICOM volume the planning is shown around; not set (NaN) until the jaw plane is defined.</summary>
        public DentalBaseDotNet.Vec3 DicomCenter { get; set; } = DentalBaseDotNet.Vec3.NaN;

        /// <summary>The jaw (or both) the user chose to design surgical guides for.</summary>
        public JawType SelectedJawForSurgicalGuideWorkflow { get; set; }

        /// <summary>The direction arrow shown for each planned implant.</summary>
        public System.Collections.Generic.Dictionary<ImplantPlanning.PlanningImplant, DentalBaseDotNet.CanvasObject> ImplantDirectionObjects { get; } = new System.Collections.Generic.Dictionary<ImplantPlanning.PlanningImplant, DentalBaseDotNet.CanvasObject>();

        /// <summary>Whether the panoramic curve came with the DICOM data; null when not known.</summary>
        public bool? PanoramicCurveInformationFromDICOMDataWasImported { get; set; }

        /// <summary>The jaw ridge curve was deleted and is to be drawn again in the jaw ridge step.</summary>
        public bool JawRidgeSplineCurveWasDeletedAndMustBeGeneratedInJawRidgeDefinitionProcessorAgain { get; set; }
    }
}
