// Stand-in for the CAD host's DentalData.DicomRegistrationInformation (how a DICOM volume is
// aligned to the jaw); not the host's code. The workflow options: every name the sources use.
namespace DentalData
{
    public class DicomRegistrationInformation
    {
        public enum DICOMAlignmentWorkflowOptions
        {
            None,
            AlignDirectlyOnScan,
            AlignmentDisabled,
            AllManually,
            Bypass,
            DICOMAlignmentIsDone,
            DICOMRegistrationInformedByDICOMHeadScan,
            DICOMRegistrationInformedByMeshShape,
            ExactAlignmentBothDICOMScansLoaded,
            JawsHaveAnalogousRelationToTeeth,
            ManualRegistration,
            ManuallyTeethPreparationTipFootAlreadyPerformed,
            ModelSurfaceIsDone,
            None_MandibularJawIsFixed,
            NotSet,
            PartialManualOnly,
            ProsthesisSurfaceIsDone,
            RegisterDicomSeriesWithModel,
            RegisterPrimaryDicomToMotionDicomAfterPrototypeIsProduced,
            RegisterPrimaryDicomToMotionDicomBeforePrototypeIsProduced,
            SecondScanLoadedMeshExtracted,
            ShapeAlign,
            SimpleAlignmentBothDICOMScansLoaded,
            StaticJawRegistrationOnly,
            StatisticalOnly,
            ThreePointAlignment,
            Tomography_Fine_Optimization_Processing_Active,
            UpperJawRegistrationNotNecessary,
            UseExistingProstheticDicomForRegistration,
        }

        /// <summary>The alignment workflow the user chose; None until one is chosen.</summary>
        public DICOMAlignmentWorkflowOptions SelectedDICOMAlignmentWorkflowByUser { get; set; }

        /// <summary>The mesh the volume is registered to, or null.</summary>
        public ImplantPlanning.RegisterDicomProcessorRegistrationObject SelectedRegistrationObject { get; set; }

        /// <summary>The registration mesh was edited after the registration.</summary>
        public bool DicomRegistrationMeshWasEditedAfterRegistration { get; set; }

        /// <summary>Set when the DICOM data was registered onto a prosthesis mesh loaded from outside (an edentulous case).</summary>
        public bool DicomRegistrationWasPerformedOnExternalLoadedProsthesisMeshForEdentulousCase { get; set; }

        /// <summary>The DICOM volume this information aligns.</summary>
        public DicomScan DicomScan { get; set; }

        /// <summary>The surface taken from the volume that the jaw's meshes are registered to, or null.</summary>
        public ToothPart DicomRegistrationMesh { get; set; }

        /// <summary>The density at which the registration mesh was taken from the volume.</summary>
        public double DicomRegistrationMeshIsoThreshold { get; set; } = double.NaN;

        /// <summary>What the three-point alignment used.</summary>
        public ThreePointAlignmentInformation ThreePointAlignmentInfo { get; set; } = new ThreePointAlignmentInformation();

        /// <summary>The matrices of the single registration steps (identity until a step is recorded).</summary>
        public DentalBaseDotNet.Matrix4 ThreePointRegistrationMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        public DentalBaseDotNet.Matrix4 BestFitRegistrationMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        public DentalBaseDotNet.Matrix4 AutomaticCTtoMeshMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        /// <summary>The whole registration the volume was moved by (all recorded steps, in order).</summary>
        public DentalBaseDotNet.Matrix4 MatrixOfPerformedRegistration { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        /// <summary>The part of the moving jaw that the moving jaw's volume is aligned with, or null.</summary>
        public ToothPart MovingAlignmentObject { get; set; }

        /// <summary>The checksum of the registration object's mesh when it was registered.</summary>
        public string ChecksumOfRegistrationObject { get; set; }

        /// <summary>The kinds of registration step.</summary>
        public enum AlignmentType
        {
            Initial,
            ThreePoint,
            AutomaticMeshToToothObjects,
            MeshShapeBased,
        }

        /// <summary>
        /// Records a registration step of the given kind: the step's matrix (three-point, automatic) and the
        /// performed registration are followed by the transformation. The volume is moved by it unless it
        /// keeps its current alignment (then only the record changes).
        /// </summary>
        public void UpdateAlignmentByType(AlignmentType type, DentalBaseDotNet.Matrix4 transformation, bool keepCurrentAlignment)
        {
            if (type == AlignmentType.ThreePoint)
                ThreePointRegistrationMatrix = ThreePointRegistrationMatrix * transformation;
            else if (type == AlignmentType.AutomaticMeshToToothObjects)
                AutomaticCTtoMeshMatrix = AutomaticCTtoMeshMatrix * transformation;
            MatrixOfPerformedRegistration = MatrixOfPerformedRegistration * transformation;
            if (!keepCurrentAlignment && DicomScan != null)
                DicomScan.MatrixToWorld = DicomScan.MatrixToWorld * transformation;
        }

        /// <summary>Whether a registration was performed and was judged precise.</summary>
        public bool RegistrationWasPerformedAndWasPrecise { get; set; }
    }
}
