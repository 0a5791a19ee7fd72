/*
 * Registers a second DICOM dataset to the first for the static jaw, using a prosthesis mesh
 * already extracted by LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor as the
 * registration object. It is offered only for lower teeth, and only when both jaws are planned and
 * the user chose the existing-prosthetic-DICOM workflow. That makes it the counterpart of
 * RegisterDicomToMeshForStaticJawProcessor. If the moving jaw was registered earlier, the
 * static-jaw transformation is carried over to the upper parts and the moving-jaw alignment data.
 * That keeps both jaws consistent with each other. Discarding alignment also removes guide parts
 * flagged as lower.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using System;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class RegisterDicomToDicomForStaticJawProcessor : RegisterDicomToDicomProcessor
    {
        /// <summary>
        /// Hides the moving jaw's prosthesis scan after base preparation. It mirrors the moving-jaw
        /// load processor, which hides the static one.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            if (base.GetJaw() != null && base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw != null && base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan != null)
            {
                base.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw.DicomScan.Visible = false;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Same three-state gate as the other processors, but on its own counter Module1.wpw. A
            // failed first check returns empty and leaves wpw at 1, so every later call is
            // refused. Only 2 lets evaluation continue.
            if (Module1.wpw == 0)
            {
                Module1.wpw = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.anit();
                    return new List<Tooth>();
                }
                Module1.wpw = 2;
            }
            else
            {
                if (Module1.wpw == 1)
                {
                    return new List<Tooth>();
                }
            }
            if (applicableTeeth.Count > 0)
            {
                if (applicableTeeth[0].Jaw != null && applicableTeeth[0].Jaw.ImplantPlanningData != null && applicableTeeth[0].Jaw.ImplantPlanningData.RegistrationInformation != null)
                {
                    Jaw jaw = applicableTeeth[0].Jaw;
                    if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.BOTH)
                    {
                        return new List<Tooth>();
                    }
                    // Any other workflow belongs to RegisterDicomToMeshForStaticJawProcessor, so
                    // the two never apply at the same time.
                    if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.UseExistingProstheticDicomForRegistration)
                    {
                        return new List<Tooth>();
                    }
                    // Applicable only once some prosthesis part was produced by the static-jaw
                    // load processor. Without an extracted mesh there is nothing to register
                    // against.
                    foreach (ToothPart item in jaw.AllPartsOfType(ToothPartType.PROSTHESIS))
                    {
                        if (item.GetProcessorsUsed(typeof(LoadProsthesisDicomDatasetAndExtractMeshForStaticJawProcessor)))
                        {
                            return applicableTeeth;
                        }
                    }
                    return new List<Tooth>();
                }
                return new List<Tooth>();
            }
            return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            return t.IsLower;
        }

        /// <summary>
        /// After the base moves the static-jaw parts, this also carries the moving-jaw results
        /// along, but only if a moving-jaw alignment object exists and its performed registration
        /// matrix is not identity. An identity matrix means no moving-jaw registration has been
        /// done yet, so nothing is touched.
        /// </summary>
        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            base.ApplyDicomTransformationToOtherParts(transformation, regInfo, jaw, scene);

            if (jaw != null && jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject != null)
            {
                Matrix4 matrix4 = jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MatrixOfPerformedRegistration;
                if (!matrix4.isIdentity)
                {
                    // Parts are taken from GetJaw(), not from the jaw parameter. Of the
                    // ApplyDicomRegistrationTransformationForMovingJawTo types, only those flagged
                    // upper are moved.
                    Jaw jaw2 = GetJaw();
                    foreach (ToothPart item in jaw2.AllPartsOfTypes(ToothPartTypeCollection.ApplyDicomRegistrationTransformationForMovingJawTo))
                    {
                        if (item.IsUpper == true)
                        {
                            TransformToothPart(item, transformation);
                        }
                    }
                    if (jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.DicomRegistrationMesh != null)
                    {
                        TransformToothPart(jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.DicomRegistrationMesh, transformation);
                    }
                    TransformViewerObjectsOnDemand(transformation, scene, jaw.ImplantPlanningData.RegistrationInformationForMovingJaw);
                    // The moving-jaw alignment is updated with the new transformation as a
                    // mesh-shape-based alignment. Its checksum is then recomputed from the moved
                    // object, so a later comparison matches its new position.
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.MeshShapeBased, transformation, false);
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.ChecksumOfRegistrationObject = ImplantPlanningHelper.GetChecksumOfMesh(jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject);
                }
            }
        }

        /// <summary>
        /// Keeps only static-jaw prosthesis objects from the base list. More than one is reported
        /// through ErrorReporting, but all of them are still returned.
        /// </summary>
        public override List<RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            List<RegisterDicomProcessorRegistrationObject> registrationObjects = base.GetRegistrationObjects();
            List<RegisterDicomProcessorRegistrationObject> list = new List<RegisterDicomProcessorRegistrationObject>();
            foreach (RegisterDicomProcessorRegistrationObject item in registrationObjects)
            {
                if (item.RegistrationObjectInPrimaryView.PartType == ToothPartType.PROSTHESIS && item.RegistrationObjectInPrimaryView.JawType == JawType.STATIC)
                {
                    list.Add(item);
                }
            }
            if (list.Count > 1)
            {
                ErrorReporting.HandleException(new Exception("More than one extracted prosthesis mesh for the static jaw as registration object!"), false);
            }
            return list;
        }

        public override void DiscardAllAlignmentInformation(Jaw jaw, Scene scene, DicomScan dicomScan, DicomRegistrationInformation regInfo)
        {
            // Nothing is discarded unless all inputs are present. Guide parts are removed only
            // when SurgicalGuideData is present.
            if (jaw != null && scene != null && dicomScan != null && regInfo != null)
            {
                if (jaw.SurgicalGuideData != null)
                foreach (ToothPart item in jaw.AllPartsOfType(ToothPartType.UPPER_JAW_GUIDE))
                {
                    // Only UPPER_JAW_GUIDE parts flagged as lower are removed, both from the jaw
                    // and from the scene, before the base discards its alignment data.
                    if (item.IsLower == true)
                    {
                        item.RemovePart();
                        scene.RemoveObject(item, true);
                    }
                }
                base.DiscardAllAlignmentInformation(jaw, scene, dicomScan, regInfo);
            }
        }

        /// <summary>
        /// Returns the first prosthesis part on the static jaw. It returns null if there is none or
        /// if the jaw or its planning data is missing.
        /// </summary>
        protected override ToothPart ExtractedProsthesisMesh
        {
            get
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
                {
                    foreach (ToothPart item in GetJaw().AllPartsOfType(ToothPartType.PROSTHESIS))
                    {
                        if (item.JawType != JawType.STATIC)
                        {
                            continue;
                        }
                        return item;
                    }
                    return null;
                }
                return null;
            }
        }
    }
}
