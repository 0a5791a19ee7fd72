/*
 * Derives from RegisterDicomProcessor and fixes the working jaw to Static. Availability depends on
 * a one-time dongle check with its own shared state and on the planning state, and only lower
 * teeth are accepted. After the base applies the static transform, an existing moving-jaw
 * registration is carried along: upper parts, that registration's DicomRegistrationMesh, viewer
 * objects, initial alignment and checksum all receive the same transform.
 */
using DentalHelperLib;
using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using System.Diagnostics.CodeAnalysis;

namespace DentalProcessors
{
    /// <summary>
    /// Registers the patient CT volume to a surface mesh for the static jaw. It is offered only
    /// while both jaws are planned and the user has not marked upper-jaw registration as
    /// unnecessary.
    /// </summary>
    public class RegisterDicomToMeshForStaticJawProcessor : RegisterDicomProcessor
    {
        #region Public Properties

        /// <summary>
        /// Fixed to Static, so base logic reads the static jaw's data.
        /// </summary>
        public override JawType CurrentWorkingJaw
        {
            get
            {
                return JawType.Static;
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> apTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Same 0/1/2 protocol as the DICOM-to-DICOM processors but with a separate state
            // field; a failed check leaves the state at 1 and keeps the processor unavailable.
            if (Dongle.RegisterDicomToMeshForStaticJawCheckState == 0)
            {
                Dongle.RegisterDicomToMeshForStaticJawCheckState = 1;

                if (!Dongle.DongleActivatorCheckSyncT(11, 0))
                {
                    Dongle.ReportActivatorCheckFailure();

                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                Dongle.RegisterDicomToMeshForStaticJawCheckState = 2;
            }
            else if (Dongle.RegisterDicomToMeshForStaticJawCheckState == 1)
            {
                return new List<Tooth>();
            }

            if (apTeeth.Count > 0 && apTeeth[0].Jaw != null && apTeeth[0].Jaw.ImplantPlanningData != null && apTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null)
            {
                Jaw jaw = apTeeth[0].Jaw;

                // Both jaws must be selected for planning.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // This is the inverse of the static DICOM-to-DICOM processor's condition, so for a
                // given workflow choice only one of the two static-jaw processors is offered.
                if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.UpperJawRegistrationNotNecessary)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // Unlike the DICOM-to-DICOM variants, no prosthesis-mesh origin check is made
                // here.
                return apTeeth;
            }

            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        /// <summary>
        /// Accepts a tooth by IsLower; null passes through as null.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? retVal = t.IsLower;

            GC.KeepAlive(this);
            return retVal;
        }

        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            base.ApplyDicomTransformationToOtherParts(transformation, regInfo, jaw, scene);

            if (jaw != null && jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject != null)
            {
                Matrix4 emptyMatrix4 = Matrix4.Identity;

                // Compares the moving registration matrix with Matrix4.Identity through
                // AreTwoMatricesEqual; an identity matrix (no moving registration yet) or an
                // ongoing scene orientation update skips the carry-along step.
                if (!ImplantPlanningData.AreTwoMatricesEqual(((DicomRegistrationInformation)jaw.ImplantPlanningData.RegistrationInformationForMovingJaw).MatrixOfPerformedRegistration, emptyMatrix4) && !IsSceneOrientationUpdateOnGoing)
                {
                    foreach (ToothPart tp in GetJaw().AllPartsOfTypes(ToothPartTypeCollection.ApplyDicomRegistrationTransformationForMovingJawTo))
                    {
                        if (tp.IsUpper == true && !ReferenceEquals(tp, jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject))
                            TransformToothPart(tp, transformation);
                    }

                    // The moving registration's DicomRegistrationMesh is post-multiplied by the
                    // transform, but only its MatrixToWorld changes here;
                    // ApplyTransformationToMeshAndToothPartAxes is not called for it.
                    if (((DicomRegistrationInformation)jaw.ImplantPlanningData.RegistrationInformationForMovingJaw).DicomRegistrationMesh != null)
                    {
                        ToothPart mesh = ((DicomRegistrationInformation)jaw.ImplantPlanningData.RegistrationInformationForMovingJaw).DicomRegistrationMesh;
                        mesh.MatrixToWorld = mesh.MatrixToWorld * transformation;
                    }

                    TransformViewerObjectsOnDemand(transformation, scene, jaw.ImplantPlanningData.RegistrationInformationForMovingJaw);

                    // Records the transform in the moving registration's initial alignment, then
                    // recomputes the checksum from its moving alignment object.
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.Initial, transformation, false);
                    ((DicomRegistrationInformation)jaw.ImplantPlanningData.RegistrationInformationForMovingJaw).ChecksumOfRegistrationObject = ImplantPlanningHelper.GetChecksumOfMesh(jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject);
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Filters only by JawType Static, so registration objects of any part type are kept, and
        /// multiple matches are returned without any error report.
        /// </summary>
        public override List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> regObjects = base.GetRegistrationObjects();

            List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> retVal = new List<ImplantPlanning.RegisterDicomProcessorRegistrationObject>();

            foreach (ImplantPlanning.RegisterDicomProcessorRegistrationObject regObject in regObjects)
            {
                if (regObject.RegistrationObjectInPrimaryView.JawType == JawType.Static)
                    retVal.Add(regObject);
            }

            GC.KeepAlive(this);
            return retVal;
        }

        #endregion Public Methods
    }
}
