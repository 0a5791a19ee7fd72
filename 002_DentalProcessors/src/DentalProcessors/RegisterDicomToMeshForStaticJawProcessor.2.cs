/*
 * Registers DICOM data to a mesh for the static jaw and is offered only for lower teeth when both
 * jaws are planned. It takes every workflow except the existing-prosthetic-DICOM one, which
 * RegisterDicomToDicomForStaticJawProcessor handles. Registration objects are limited to
 * static-jaw objects of any part type. After registration, existing moving-jaw alignment data is
 * updated with the same transformation.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ImplantPlanning;
using DentalHelperLib;
using System.Collections.Generic;

namespace DentalProcessors
{
    public class RegisterDicomToMeshForStaticJawProcessor : RegisterDicomProcessor
    {
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Three-state gate on Module1.wum. The first call sets it to 1 and runs the check:
            // failure calls anit and returns empty for good, and success sets it to 2.
            if (Module1.wum == 0)
            {
                Module1.wum = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.anit();
                    return new List<Tooth>();
                }
                Module1.wum = 2;
            }
            else
            {
                if (Module1.wum == 1)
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
                    // This is the exact complement of the DICOM-to-DICOM static processor's test,
                    // so for a both-jaw plan only one of the two offers itself.
                    if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.UseExistingProstheticDicomForRegistration)
                    {
                        return applicableTeeth;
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
        /// Unlike the DICOM-to-DICOM variant, no upper parts or registration mesh are moved here.
        /// Only the viewer objects, the moving-jaw alignment and its checksum follow the
        /// transformation, and only when the moving-jaw matrix is not identity.
        /// </summary>
        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            base.ApplyDicomTransformationToOtherParts(transformation, regInfo, jaw, scene);

            if (jaw != null && jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw != null && jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject != null)
            {
                Matrix4 matrix4 = jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MatrixOfPerformedRegistration;
                if (!matrix4.isIdentity)
                {
                    TransformViewerObjectsOnDemand(transformation, scene, jaw.ImplantPlanningData.RegistrationInformationForMovingJaw);
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.UpdateAlignmentByType(DicomRegistrationInformation.AlignmentType.MeshShapeBased, transformation, false);
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.ChecksumOfRegistrationObject = ImplantPlanningHelper.GetChecksumOfMesh(jaw.ImplantPlanningData.RegistrationInformationForMovingJaw.MovingAlignmentObject);
                }
            }
        }

        /// <summary>
        /// Filters by jaw type alone, so any static-jaw part type qualifies and there is no count
        /// check. An empty list is returned unchanged.
        /// </summary>
        public override List<RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            List<RegisterDicomProcessorRegistrationObject> registrationObjects = base.GetRegistrationObjects();
            List<RegisterDicomProcessorRegistrationObject> list = new List<RegisterDicomProcessorRegistrationObject>();
            foreach (RegisterDicomProcessorRegistrationObject item in registrationObjects)
            {
                if (item.RegistrationObjectInPrimaryView.JawType == JawType.STATIC)
                {
                    list.Add(item);
                }
            }
            return list;
        }
    }
}
