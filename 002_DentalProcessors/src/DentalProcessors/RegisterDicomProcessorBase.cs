using System.Collections.Generic;
using System.ComponentModel;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using static DentalData.ImplantPlanning;

namespace DentalProcessors
{
    /// <summary>
    /// The base of the steps that register a DICOM volume to the case (to a mesh or to another DICOM volume).
    /// The step works on the registration information of its jaw (RegInfo): it keeps it as it was when the step
    /// started and puts it back when the step is undone. A registration moves the DICOM volume; the parts that
    /// live in the volume's space (ToothPartsToApplyRegistrationTransformation), the registration mesh and the
    /// objects handed over on demand follow it through ApplyDicomTransformationToOtherParts.
    /// </summary>
    public class RegisterDicomProcessorBase : ImplantPlanningProcessorBase, INotifyPropertyChanged
    {
        private RegisterDicomProcessorState m_CurrentProcessorState;

        /// <summary>The registration performed on the volume and the best fit part of it when the step started.</summary>
        private Matrix4 m_PerformedRegistrationAtProcessorStart = Matrix4.Identity;
        private Matrix4 m_BestFitRegistrationAtProcessorStart = Matrix4.Identity;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Where the step's registration stands; the step's control follows it.</summary>
        public RegisterDicomProcessorState CurrentProcessorState
        {
            get { return m_CurrentProcessorState; }
            set
            {
                m_CurrentProcessorState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentProcessorState)));
            }
        }

        /// <summary>Set while the step is being undone.</summary>
        public bool IsProcessorRejecting { get; set; }

        /// <summary>Set when a registration moved the volume since the step started.</summary>
        public bool RegistrationHasChangedSinceProcessorStart { get; set; }

        /// <summary>Set while the scene is turned as a whole (the parts are not registered then).</summary>
        public bool IsSceneOrientationUpdateOnGoing { get; set; }

        /// <summary>Whether the registration information of the step's start is kept (see SaveRegistrationInformationAtProcessorStart).</summary>
        protected bool BackupCreatedForDICOMRegistrationInformation { get; private set; }

        /// <summary>The registration information of the step's jaw, or null.</summary>
        public DicomRegistrationInformation RegInfo => GetDicomRegistrationInformation(GetJaw());

        /// <summary>The registration object the user picked, as the primary view shows it, or null.</summary>
        public ToothPart SelectedRegistrationToothPart => RegInfo?.SelectedRegistrationObject?.RegistrationObjectInPrimaryView;

        /// <summary>The jaw whose volume the step registers: the static one unless a step says otherwise.</summary>
        public virtual JawType CurrentWorkingJaw => JawType.Static;

        /// <summary>Whether the patient's volume is always aligned before the step.</summary>
        public virtual bool PatientDicomScanWillAlwaysBeAligned => true;

        /// <summary>The registration the step performs.</summary>
        protected virtual RegisterDicomWorkflow CurrentRegisterDicomWorkflow => RegisterDicomWorkflow.None;

        /// <summary>The parts that live in the volume's space and follow its registration.</summary>
        protected virtual ToothPartTypeCollection ToothPartsToApplyRegistrationTransformation => ToothPartTypeCollection.ApplyDicomRegistrationTransformationTo;

        /// <summary>Further objects that follow the volume's registration.</summary>
        public virtual List<ViewerObject> AdditionalObjectsToTransformOnDemand => new List<ViewerObject>();

        protected virtual DicomRegistrationInformation GetDicomRegistrationInformation(Jaw jaw)
        {
            return jaw?.ImplantPlanningData?.RegistrationInformation;
        }

        /// <summary>Marks the jaw's alignment workflow as the one the step went through (nothing at this level).</summary>
        protected virtual void SetDICOMAlignmentWorkflow(Jaw jaw)
        {
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            SaveRegistrationInformationAtProcessorStart();
        }

        public override void FinalizeAction()
        {
            SetDICOMAlignmentWorkflow(GetJaw());
            base.FinalizeAction();
        }

        /// <summary>
        /// Moves the volume and the parts that follow it back by what the step registered, puts the
        /// registration information of the step's start back and the applicable teeth's parts.
        /// </summary>
        public override void UndoAction()
        {
            Jaw jaw = GetJaw();
            DicomRegistrationInformation regInfo = RegInfo;
            if (jaw != null && regInfo != null && BackupCreatedForDICOMRegistrationInformation)
            {
                // performed = atStart * sinceStart, so the way back is inverse(performed) * atStart.
                Matrix4 back = regInfo.MatrixOfPerformedRegistration.Inverse() * m_PerformedRegistrationAtProcessorStart;
                if (!back.isAlmostEqual(Matrix4.Identity))
                {
                    ApplyDicomTransformationToOtherParts(back, regInfo, jaw, GetScene());
                    regInfo.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.Initial, back, false);
                }
            }
            RestoreRegistrationInformationAtProcessorStart();
            base.UndoAction();
        }

        /// <summary>Keeps the registration information as the step starts with it.</summary>
        protected virtual void SaveRegistrationInformationAtProcessorStart()
        {
            DicomRegistrationInformation regInfo = RegInfo;
            if (regInfo == null)
                return;
            m_PerformedRegistrationAtProcessorStart = regInfo.MatrixOfPerformedRegistration;
            m_BestFitRegistrationAtProcessorStart = regInfo.BestFitRegistrationMatrix;
            BackupCreatedForDICOMRegistrationInformation = true;
            RegistrationHasChangedSinceProcessorStart = false;
        }

        /// <summary>Puts back the best fit matrix kept at the step's start.</summary>
        protected virtual void RestoreRegistrationInformationAtProcessorStart()
        {
            if (RegInfo == null || !BackupCreatedForDICOMRegistrationInformation)
                return;
            RegInfo.BestFitRegistrationMatrix = m_BestFitRegistrationAtProcessorStart;
        }

        /// <summary>The jaw's parts the volume can be registered to.</summary>
        public virtual List<RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            var objects = new List<RegisterDicomProcessorRegistrationObject>();
            if (GetJaw() == null)
                return objects;
            foreach (ToothPart tp in GetJaw().AllPartsOfTypes(ToothPartTypeCollection.RegisterOntoTheseInRegisterDicomProcessor))
                objects.Add(new RegisterDicomProcessorRegistrationObject { RegistrationObjectInPrimaryView = tp });
            return objects;
        }

        /// <summary>
        /// Moves what follows the volume by a registration step: the parts in the volume's space, the
        /// registration mesh and the objects handed over on demand. A step that moves nothing (identity,
        /// zero or not finite) is ignored.
        /// </summary>
        public virtual void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            if (jaw == null || regInfo == null || transformation.isIdentity || transformation.isZero || transformation.isNaN_Or_Infinity)
                return;
            RegistrationHasChangedSinceProcessorStart = true;
            TransformDicomRelatedToothParts(transformation, ToothPartsToApplyRegistrationTransformation);
            if (regInfo.DicomRegistrationMesh != null)
                regInfo.DicomRegistrationMesh.MatrixToWorld = regInfo.DicomRegistrationMesh.MatrixToWorld * transformation;
            TransformViewerObjectsOnDemand(transformation, scene, regInfo);
        }

        /// <summary>
        /// Moves the jaw's parts of the types, except those on the other jaw than the step's teeth (the other
        /// jaw's volume has its own registration).
        /// </summary>
        protected virtual void TransformDicomRelatedToothParts(Matrix4 transformation, ToothPartTypeCollection toothPartsToApplyRegistrationTransformation)
        {
            if (GetJaw() == null)
                return;
            bool? upper = ApplicableTeeth[0].IsUpper;
            foreach (ToothPart tp in GetJaw().AllPartsOfTypes(toothPartsToApplyRegistrationTransformation))
            {
                if (upper == null || tp.IsUpper == null || tp.IsUpper == upper)
                    TransformToothPart(tp, transformation);
            }
        }

        protected virtual void TransformToothPart(ToothPart tp, Matrix4 transformation)
        {
            if (tp == null)
                return;
            tp.MatrixToWorld = tp.MatrixToWorld * transformation;
            tp.ApplyTransformationToMeshAndToothPartAxes();
        }

        /// <summary>Moves the objects handed over on demand (AdditionalObjectsToTransformOnDemand).</summary>
        public void TransformViewerObjectsOnDemand(Matrix4 transformation, Scene scene, DicomRegistrationInformation regInfo)
        {
            foreach (ViewerObject vo in AdditionalObjectsToTransformOnDemand)
            {
                if (vo != null)
                    vo.MatrixToWorld = vo.MatrixToWorld * transformation;
            }
        }

        /// <summary>Sets the matrices of the registration steps back to identity.</summary>
        public virtual void ResetDicomRegistrationMatrices(DicomRegistrationInformation regInfo)
        {
            regInfo.ThreePointRegistrationMatrix = Matrix4.Identity;
            regInfo.BestFitRegistrationMatrix = Matrix4.Identity;
            regInfo.AutomaticCTtoMeshMatrix = Matrix4.Identity;
        }

        /// <summary>Moves the volume and what follows it back to where they stood before any registration.</summary>
        public virtual void RestoreToNonRegistrationState(Jaw jaw, Scene scene, DicomRegistrationInformation regInfo)
        {
            Matrix4 back = regInfo.MatrixOfPerformedRegistration.Inverse();
            if (back.isAlmostEqual(Matrix4.Identity))
                return;
            ApplyDicomTransformationToOtherParts(back, regInfo, jaw, scene);
            regInfo.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.Initial, back, false);
        }

        /// <summary>Forgets the volume's alignment: back to before any registration, the step matrices reset.</summary>
        public virtual void DiscardAllAlignmentInformation(Jaw jaw, Scene scene, DicomRegistrationInformation regInfo)
        {
            RestoreToNonRegistrationState(jaw, scene, regInfo);
            ResetDicomRegistrationMatrices(regInfo);
        }

        /// <summary>Lets the user move the picked registration object by hand.</summary>
        public virtual void TurnOnFreeformingForSelectedRegistrationObject()
        {
            SelectedRegistrationToothPart.FreeformingAllowed = true;
        }

        public virtual void TurnOffFreeformingForSelectedRegistrationObject()
        {
            SelectedRegistrationToothPart.FreeformingAllowed = false;
        }

        /// <summary>The user moved an object by hand; moving the picked registration object changes the registration.</summary>
        public virtual void Scene_OnFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (vobj != null && ReferenceEquals(vobj, SelectedRegistrationToothPart))
                RegistrationHasChangedSinceProcessorStart = true;
        }
    }
}
