/*
 * Specializes DICOM-to-DICOM registration for the static (lower) jaw. It selects the static-jaw
 * prosthesis mesh and becomes available only after its own one-time dongle check, when both jaws
 * are planned, the user chose the workflow in which upper-jaw registration is not necessary, and a
 * static-jaw mesh came from the static-jaw load processor. After the base applies a static
 * registration transform, an already performed moving-jaw registration is carried along: upper
 * parts, viewer objects, the initial alignment and the checksum are updated with the same
 * transform.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DentalProcessors
{
    public class RegisterDicomToDicomForStaticJawProcessor : RegisterDicomToDicomProcessor
    {
        #region Public Properties

        /// <summary>
        /// Fixed to Static, so base logic works on the static jaw's data.
        /// </summary>
        public override JawType CurrentWorkingJaw
        {
            get
            {
                return JawType.Static;
            }
        }

        #endregion Public Properties

        #region Protected Properties

        /// <summary>
        /// Returns the first ExtractedProsthesisMesh whose JawType is Static; null when none exists
        /// or planning data is missing.
        /// </summary>
        protected override ToothPart ExtractedProsthesisMesh
        {
            get
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
                {
                    foreach (ToothPart tp in GetJaw().AllPartsOfType(ToothPartType.ExtractedProsthesisMesh))
                    {
                        if (tp.JawType != JawType.Static)
                        {
                            continue;
                        }

                        GC.KeepAlive(this);
                        return tp;
                    }
                }

                GC.KeepAlive(this);
                return null;
            }
        }

        #endregion Protected Properties

        #region Public Methods

        /// <summary>
        /// After base preparation, hides the moving jaw's prosthesis scan when one is loaded.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            if (GetJaw() != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan != null)
            {
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan.Visible = false;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Unlike the moving-jaw class, this reads RegistrationInformation directly instead of
        /// going through GetDicomRegistrationInformation.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> apTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Uses its own state field, so this check runs independently of the moving-jaw one
            // while following the same 0/1/2 rule; a failure leaves it at 1, which blocks every
            // later call.
            if (Dongle.RegisterDicomToDicomForStaticJawCheckState == 0)
            {
                Dongle.RegisterDicomToDicomForStaticJawCheckState = 1;

                if (!Dongle.DongleActivatorCheckSyncT(11, 0))
                {
                    Dongle.ReportActivatorCheckFailure();

                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                Dongle.RegisterDicomToDicomForStaticJawCheckState = 2;
            }
            else if (Dongle.RegisterDicomToDicomForStaticJawCheckState == 1)
            {
                return new List<Tooth>();
            }

            if (apTeeth.Count > 0 && apTeeth[0].Jaw != null && apTeeth[0].Jaw.ImplantPlanningData != null && apTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null)
            {
                Jaw jaw = apTeeth[0].Jaw;

                // Requires both jaws to be selected; Upper alone or Lower alone hides the
                // processor.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // Requires exactly the UpperJawRegistrationNotNecessary workflow; any other choice
                // returns an empty list.
                if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.UpperJawRegistrationNotNecessary)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // check if at least one extracted prothesis mesh for the static jaw has the LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor registered
                foreach (ToothPart tp in jaw.AllPartsOfType(ToothPartType.ExtractedProsthesisMesh))
                {
                    if (tp.GetProcessorsUsed(typeof(LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor)))
                    {
                        return apTeeth;
                    }
                }

                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        /// <summary>
        /// Accepts a tooth purely by IsLower, passing null through as null.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? retVal = t.IsLower;

            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// Runs the base transformation first, then carries an existing moving-jaw registration
        /// along with the same transform.
        /// </summary>
        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            base.ApplyDicomTransformationToOtherParts(transformation, regInfo, jaw, scene);

            if (jaw != null && jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject != null)
            {
                Matrix4 regMatrix = ((DicomRegistrationInformation)jaw.ImplantPlanningData.RegistrationInformationForMovingJaw).MatrixOfPerformedRegistration;

                // Skipped while the moving registration matrix is still identity (no moving
                // registration performed) or while a scene orientation update is in progress.
                if (!regMatrix.isIdentity && !IsSceneOrientationUpdateOnGoing)
                {
                    // Only upper parts are moved, and the moving alignment object is excluded by
                    // reference identity.
                    foreach (ToothPart tp in GetJaw().AllPartsOfTypes(ToothPartTypeCollection.ApplyDicomRegistrationTransformationForMovingJawTo))
                    {
                        if (tp.IsUpper == true && !ReferenceEquals(tp, jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject))
                            TransformToothPart(tp, transformation);
                    }

                    TransformViewerObjectsOnDemand(transformation, scene, jaw.ImplantPlanningData.RegistrationInformationForMovingJaw);

                    // Folds the transform into the moving registration's initial alignment and
                    // recomputes its checksum from the moving alignment object after the other
                    // updates.
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.Initial, transformation, false);
                    ((DicomRegistrationInformation)jaw.ImplantPlanningData.RegistrationInformationForMovingJaw).ChecksumOfRegistrationObject = ImplantPlanningHelper.GetChecksumOfMesh(jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject);

                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps only static-jaw extracted prosthesis meshes; a second match is reported but still
        /// returned.
        /// </summary>
        public override List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> regObjects = base.GetRegistrationObjects();

            List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> retVal = new List<ImplantPlanning.RegisterDicomProcessorRegistrationObject>();

            foreach (ImplantPlanning.RegisterDicomProcessorRegistrationObject regObject in regObjects)
            {
                if ((regObject.RegistrationObjectInPrimaryView.PartType == ToothPartType.ExtractedProsthesisMesh) && (regObject.RegistrationObjectInPrimaryView.JawType == JawType.Static))
                    retVal.Add(regObject);
            }

            if (retVal.Count > 1)
            {
                ErrorReporting.HandleException(new Exception("More than one extracted prosthesis mesh for the static jaw as registration object!"), false);
            }

            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// Removes lower ExtractedProsthesisMesh2 parts before the base discard; unlike the
        /// moving-jaw class, it leaves the moving-jaw registration information untouched.
        /// </summary>
        public override void DiscardAllAlignmentInformation(Jaw jaw, Scene scene, DicomRegistrationInformation regInfo)
        {
            if (jaw != null && scene != null && regInfo != null && regInfo.DicomScan != null)
            {
                foreach (ToothPart tp in jaw.AllPartsOfType(ToothPartType.ExtractedProsthesisMesh2))
                {
                    if (tp.IsLower == true)
                    {
                        tp.RemovePart();
                        scene.RemoveObject(tp, true);
                    }
                }

                base.DiscardAllAlignmentInformation(jaw, scene, regInfo);
            }

            GC.KeepAlive(this);
        }

        #endregion Public Methods
    }
}
