// Stand-in for the CAD host's case data (DentalData.Jaw): the teeth of both jaws of one case and
// its workflow flags; not the host's code.
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    public class Jaw
    {
        public Jaw(Scene scene)
        {
            Scene = scene;
        }

        public Scene Scene { get; }

        public string ProjectName { get; set; }

        public string ProjectDir { get; set; }

        public List<Tooth> Teeth { get; } = new List<Tooth>();

        public List<Tooth> UpperTeeth => Teeth.Where(t => t.IsUpper == true).ToList();

        public List<Tooth> LowerTeeth => Teeth.Where(t => t.IsUpper == false).ToList();

        public bool? ModelBuildingRequired { get; set; }

        public bool? ThimbleCrownWorkflowTriggeredByUser { get; set; }

        public bool? OverdentureWorkflowTriggeredByUser { get; set; }

        public bool? VirtualPreparationWorkflowTriggeredByUser { get; set; }

        public bool? OrthoWorkflowTriggeredByUser { get; set; }

        public bool SmileDesignOnlyModeRequested { get; set; }

        public void AddTooth(Tooth tooth)
        {
            tooth.Jaw = this;
            Teeth.Add(tooth);
        }

        /// <summary>Every part of the case, each once.</summary>
        public List<ToothPart> AllParts => Teeth.SelectMany(t => t.Parts).Distinct().ToList();

        public List<ToothPart> AllPartsOfType(ToothPartType type)
        {
            return AllParts.Where(p => p.PartType == type).ToList();
        }

        /// <summary>The parts of the given types, of the upper or lower jaw, or of both when upper is null.</summary>
        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types, bool? upper)
        {
            return AllParts.Where(p => types.Contains(p.PartType) && (upper == null || p.Teeth.Any(t => t.IsUpper == upper))).ToList();
        }

        /// <summary>The implant planning data of the case, or null when the case has no implant planning.</summary>
        public ImplantPlanningData ImplantPlanningData { get; set; }

        /// <summary>The parts of the given types, of both jaws.</summary>
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types)
        {
            return AllPartsOfType(types, null);
        }

        public AntagonistType AntagonistType { get; set; }

        /// <summary>Raised by RaiseOnAntagonistTypeChanged after the antagonist type was changed.</summary>
        public event System.EventHandler OnAntagonistTypeChanged;

        public void RaiseOnAntagonistTypeChanged()
        {
            OnAntagonistTypeChanged?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>Set when the jaws have to be tilted into the occlusal plane; null when not known.</summary>
        public bool? TiltProjectRequired { get; set; }

        public bool BiteRegistrationRequired { get; set; }

        public List<ToothPart> AllPartsOfTypes(ToothPartType type)
        {
            return AllPartsOfType(type);
        }

        public List<ToothPart> AllPartsOfTypes(ToothPartType type, bool? upper)
        {
            return AllPartsOfType(new ToothPartTypeCollection(type), upper);
        }

        public List<ToothPart> AllPartsOfType(ToothPartType type, bool? upper)
        {
            return AllPartsOfType(new ToothPartTypeCollection(type), upper);
        }

        public List<ToothPart> AllPartsOfType(ToothPartTypeCollection types)
        {
            return AllPartsOfType(types, null);
        }

        /// <summary>Takes every part of the type off its teeth.</summary>
        public void RemoveParts(ToothPartType type)
        {
            foreach (ToothPart part in AllPartsOfType(type))
                part.RemovePart();
        }

        /// <summary>The tilt that brought the case into the occlusal plane (the product of every TiltProject).</summary>
        public DentalBaseDotNet.Matrix4 TiltProjectMatrix { get; set; } = DentalBaseDotNet.Matrix4.Identity;

        /// <summary>The occlusal axis of the case: the z axis of the tilted case.</summary>
        public DentalBaseDotNet.Vec3 AxisOcclusal { get; set; } = new DentalBaseDotNet.Vec3(0, 0, 1);

        /// <summary>Tilts the whole case: every part is moved by the matrix, which is added to TiltProjectMatrix.</summary>
        public void TiltProject(DentalBaseDotNet.Matrix4 tilt, string reason)
        {
            foreach (ToothPart part in AllParts)
                part.MatrixToWorld = tilt * part.MatrixToWorld;
            TiltProjectMatrix = tilt * TiltProjectMatrix;
        }

        /// <summary>The occlusal axis after a tilt: the z axis moved by the tilt.</summary>
        public void SetAxisOcclusalAfterTiltProject()
        {
            DentalBaseDotNet.Vec3 origin = TiltProjectMatrix.Mult(DentalBaseDotNet.Vec3.Zero);
            AxisOcclusal = (TiltProjectMatrix.Mult(new DentalBaseDotNet.Vec3(0, 0, 1)) - origin).GetNormalized();
        }

        /// <summary>The markup objects of the teeth (labels, axes); the stand-in has none to move.</summary>
        public void MarkupObjectsTransformAllToothRelated(DentalBaseDotNet.Matrix4 m)
        {
        }

        /// <summary>The DICOM head scans of the case; the stand-in has none to move.</summary>
        public void TransformDicomHeadScans(DentalBaseDotNet.Matrix4 m)
        {
        }

        /// <summary>The nasal axis, when one was stored; the stand-in stores none.</summary>
        public void TransformAxisNasalIfStored(DentalBaseDotNet.Matrix4 m)
        {
        }

        /// <summary>The smile design helpers of the teeth; the stand-in has none to move.</summary>
        public void SmileDesignHelpersTransformAllToothRelated(DentalBaseDotNet.Matrix4 m)
        {
        }

        /// <summary>The cut view of the case, or null when none is open.</summary>
        public CutViewController CutViewController { get; set; }

        /// <summary>A full denture case of one arch only.</summary>
        public bool IsSingleArchDentureCase { get; set; }

        /// <summary>The scene file last loaded, or null.</summary>
        public string LastSceneLoadedFileName { get; set; }

        /// <summary>The tooth with the number, or null.</summary>
        public Tooth this[int toothNumber] => Teeth.FirstOrDefault(t => t.ToothNumber == toothNumber);

        /// <summary>Whether the scans are oriented as in the articulator; null when unknown.</summary>
        public bool? HasArticulatorOrientation { get; set; }

        /// <summary>The DICOM volumes (CT scans) of the case's head; empty when none is loaded.</summary>
        public List<DicomScan> DicomHeadScans { get; } = new List<DicomScan>();

        /// <summary>The implant positions come from outside (an external planning), not from the user.</summary>
        public bool ImplantPositionsFromExternalSource { get; set; }

        /// <summary>Takes the tooth out of the case; its parts stay on it.</summary>
        public void RemoveTooth(Tooth tooth)
        {
            Teeth.Remove(tooth);
        }

        /// <summary>The settings of the case's DICOM data.</summary>
        public DicomDataSettings DicomDataSettings { get; set; } = new DicomDataSettings();

        /// <summary>Takes the part off every tooth of the case; a null part is ignored.</summary>
        public void RemovePart(ToothPart part)
        {
            part?.RemovePart();
        }

        /// <summary>The parts of the given types, ordered as the types are listed.</summary>
        public List<ToothPart> GetAllPartsByTypeOrderedByTypeList(ToothPartTypeCollection types)
        {
            return types.Distinct().SelectMany(type => AllPartsOfType(type)).Distinct().ToList();
        }

        private SurgicalGuideData m_SurgicalGuideData;

        /// <summary>The case's surgical guide data.</summary>
        public SurgicalGuideData SurgicalGuideData => m_SurgicalGuideData ?? (m_SurgicalGuideData = new SurgicalGuideData { Jaw = this });

        /// <summary>The types of the jaw's parts, each once.</summary>
        public ToothPartTypeCollection AllPartTypes => new ToothPartTypeCollection(AllParts.Select(p => p.PartType).Distinct());

        /// <summary>The teeth of the upper (true) or lower (false) jaw, or of both (null), whose reconstruction is of one of the types.</summary>
        public List<Tooth> AllTeethOfTypes(ReconstructionTypeCollection types, bool? upper)
        {
            return Teeth.Where(t => types.Contains(t.ReconstructionType) && (upper == null || t.IsUpper == upper)).ToList();
        }

        /// <summary>The user asked to offer the smile design in the wizard whatever else holds; unset: not asked.</summary>
        public bool? SmileDesignForceShowInWizard { get; set; }

        /// <summary>Whether the case has implant planning data.</summary>
        public bool HasImplantPlanningData => ImplantPlanningData != null;

        /// <summary>Whether a tooth of the upper jaw carries a reconstruction.</summary>
        public bool HasReconstructionsInUpperJaw => UpperTeeth.Any(t => !ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType));

        /// <summary>Whether a tooth of the lower jaw carries a reconstruction.</summary>
        public bool HasReconstructionsInLowerJaw => LowerTeeth.Any(t => !ReconstructionTypeCollection.TeethWithoutReconstruction.Contains(t.ReconstructionType));

        /// <summary>The dispatcher of the thread that made the jaw (its user interface thread).</summary>
        public System.Windows.Threading.Dispatcher Dispatcher { get; } = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        /// <summary>Takes each of the parts off its teeth.</summary>
        public void RemoveParts(List<ToothPart> parts)
        {
            foreach (ToothPart part in parts)
                part.RemovePart();
        }

        /// <summary>Which plans the interactive session shows (a treatment plan case); null when the case has none.</summary>
        public TreatmentPlanOptions TreatmentPlanOptions { get; set; }

        /// <summary>Set once the smile design was started on the case.</summary>
        public bool? SmileDesignWasStartedOnce { get; set; }

        /// <summary>The smile design's settings once it made some (their content is the smile design's); null before.</summary>
        public object smileDesignSettings;

        /// <summary>The case has a planning id and a patient for the planning back end.</summary>
        public bool PlanningIdAndPatientForBackendIsAvailable { get; set; }

        /// <summary>The model builder's settings of the jaw; null until a model was set up.</summary>
        public ModelBuilderSettings ModelBuilderSettings { get; set; }

        /// <summary>The parts of the given types of the upper or the lower jaw (as the callers pass the working jaw: true for the upper).</summary>
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types, bool upper)
        {
            return AllPartsOfType(types, upper);
        }

        /// <summary>The case's scans come from a digital impression (intra-oral scan), not from a model.</summary>
        public bool DigitalImpressionScan { get; set; }

        /// <summary>Implant planning information was imported with a precise registration (null: not known).</summary>
        public bool? HasImportedImplantPlanningInformationWithPreciseRegistration { get; set; }

        /// <summary>Both jaws still need their bite registration.</summary>
        public bool BiteRegistrationRequiredBothOfLowerJawAndOfUpperJaw { get; set; }

        /// <summary>The scans are assumed to be aligned as in the articulator.</summary>
        public bool HasArticulatorDataAlignmentAssumed { get; set; }

        /// <summary>The teeth of the upper jaw (true) or of the lower jaw (false); all teeth for null.</summary>
        public List<Tooth> TeethOfSameJaw(bool? upper)
        {
            return Teeth.Where(t => upper == null || t.IsUpper == upper).ToList();
        }

        /// <summary>The occlusal direction of the lower jaw's scans as they are loaded: the case's occlusal axis.</summary>
        public DentalBaseDotNet.Vec3 GetDefaultScanDataOrientationAxisForLowerJaw()
        {
            return AxisOcclusal;
        }

        /// <summary>The markup objects of the teeth but the given ones; the stand-in has none to move.</summary>
        public void MarkupObjectsTransformAllToothRelated(DentalBaseDotNet.Matrix4 m, List<DentalBaseDotNet.ViewerObject> except)
        {
        }

        /// <summary>The smile design helpers of the teeth (with or without the face scans); the stand-in has none to move.</summary>
        public void SmileDesignHelpersTransformAllToothRelated(DentalBaseDotNet.Matrix4 m, bool includeFaceScans)
        {
        }

        /// <summary>The automatic articulator placement must run again (e.g. after the scans were edited).</summary>
        public bool AutoArticulatorRerunRequired { get; set; }

        /// <summary>The tooth of the number; a new tooth of the jaw when there is none.</summary>
        public Tooth GetOrCreateByNumber(int toothNumber)
        {
            Tooth tooth = this[toothNumber];
            if (tooth == null)
                AddTooth(tooth = new Tooth(toothNumber));
            return tooth;
        }

        /// <summary>The teeth of the same jaw as the tooth (all teeth when its jaw is not known).</summary>
        public List<Tooth> TeethOfSameJaw(Tooth tooth)
        {
            return TeethOfSameJaw(tooth?.IsUpper);
        }

        /// <summary>The nasal axis of the jaw (towards the nose) the user set; null when none is set.</summary>
        public DentalBaseDotNet.Vec3? AxisNasal { get; set; }

        /// <summary>The parts of the given types of the upper or lower jaw, or of both when upper is null.</summary>
        public List<ToothPart> AllPartsOfTypes(ToothPartTypeCollection types, bool? upper)
        {
            return AllPartsOfType(types, upper);
        }

        /// <summary>Whether the case has surgical guide data (once any was made).</summary>
        public bool HasSurgicalGuideData => m_SurgicalGuideData != null;

        /// <summary>Whether the case is a full denture (the jaw holds prosthetic teeth) or a single arch denture.</summary>
        public bool IsFullDentureOrSingleArchDentureCase => IsSingleArchDentureCase || AllPartsOfType(ToothPartType.ProstheticTooth).Count > 0;

        /// <summary>Whether tooth model libraries are installed (the library folder has a teeth folder); null while no library folder is set.</summary>
        public bool? HasInstalledToothModelLibraries =>
            string.IsNullOrEmpty(Config.ApplicationSettings.LibDir) ? (bool?)null : System.IO.Directory.Exists(System.IO.Path.Combine(Config.ApplicationSettings.LibDir, "teeth"));

        /// <summary>The DICOM info of the case's volume, or null.</summary>
        public DentalBaseDotNet.DicomInfo DicomInfo { get; set; }

        /// <summary>The name of the tooth library the jaw's models come from (the default library until chosen).</summary>
        public string ToothLibrary
        {
            get { return m_ToothLibrary ?? Config.ApplicationSettings.DefaultToothLibrary; }
            set { m_ToothLibrary = value; }
        }

        private string m_ToothLibrary;

        /// <summary>The jaw's teeth along the arches, from the patient's upper right to lower right.</summary>
        public List<Tooth> TeethSortedAlongJaw => Teeth.Where(t => Tooth.ValidToothNumber(t.ToothNumber)).OrderBy(t => Tooth.ArchPosition(t.ToothNumber)).ToList();

        public List<Tooth> AllTeethOfType(ReconstructionType type)
        {
            return Teeth.Where(t => t.ReconstructionType == type).ToList();
        }

        private readonly Dictionary<int, Tooth> m_RemovedToothStorage = new Dictionary<int, Tooth>();

        /// <summary>Keeps a tooth taken off the jaw (by its number), to give it back later.</summary>
        public void RemovedToothStorageAdd(Tooth tooth, bool overwrite)
        {
            if (tooth != null && (overwrite || !m_RemovedToothStorage.ContainsKey(tooth.ToothNumber)))
                m_RemovedToothStorage[tooth.ToothNumber] = tooth;
        }

        /// <summary>The kept tooth of the number (taken out of the storage when remove is set), or null.</summary>
        public Tooth RemovedToothStorageGet(int toothNumber, bool remove)
        {
            Tooth tooth;
            if (!m_RemovedToothStorage.TryGetValue(toothNumber, out tooth))
                return null;
            if (remove)
                m_RemovedToothStorage.Remove(toothNumber);
            return tooth;
        }

        /// <summary>The objects shown with the jaw in the viewer (the scene's objects).</summary>
        public List<DentalBaseDotNet.ViewerObject> ChildObjects => Scene?.ViewerObjects ?? new List<DentalBaseDotNet.ViewerObject>();

        /// <summary>The jaw's teeth of the reconstruction types, in both jaws.</summary>
        public List<Tooth> AllTeethOfTypes(ReconstructionTypeCollection types)
        {
            return AllTeethOfTypes(types, null);
        }
    }
}
