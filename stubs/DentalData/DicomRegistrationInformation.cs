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
    }
}
