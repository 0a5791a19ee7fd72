using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalData.ImplantPlanning;
using DentalData.ExtractionCore;
using DentalData.DataExchange;
using DentalBaseDotNet.ColorHelper;
using DentalConfig;
using DentalBaseDotNet.IO;
using DentalHelperLib;
using DentalHelperLib.Threading;

namespace DentalProcessors
{
    /// <summary>
    /// Manual/Semiautomatic (Icp) registration of an extracted prosthesis mesh from Dicom to the corresponding Dicom scans of the same patient.
    /// </summary>
    public class RegisterDicomToMeshForMovingJawProcessor : RegisterDicomProcessor
    {
        #region Construction
        /// <summary>
        /// Constructor.
        /// </summary>
        public RegisterDicomToMeshForMovingJawProcessor()
            : base()
        {
            // Starts from identity, so a restore without an earlier save writes identity back.
            this._accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart = Matrix4.Identity;
            GC.KeepAlive(this);
        }
        #endregion
        #region Access methods
        /// <summary>
        /// Gets if the Dicom scans of the patient will always aligned. E.g. when the Dicom scan data is aligned in 3DCore.
        /// </summary>
        public override bool PatientDicomScanWillAlwaysAligned => false;

        /// <summary>
        /// Gets all teeth where this processor is applicable. Return empty list if no teeth are applicable.
        /// </summary>
        /// <param name="tryTeeth">The teeth for which the popup menu, ribbon bar or control was opened and which will be modified on command execution.</param>
        /// <param name="priority">Priority for this properties node.</param>
        /// <returns>A sub set of teeth where this processor is applicable.</returns>
        public override System.Collections.Generic.List<DentalData.Tooth> GetApplicableTeeth(System.Collections.Generic.List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            // The base result is only narrowed below.
            System.Collections.Generic.List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // The same one-shot check pattern with its own shared state. A failed check leaves 1,
            // and every later call returns an empty list.
            if (DentExtraWatermarks.wuj == 0)
            {
                DentExtraWatermarks.wuj = 1;
                if (!DentExtraWatermarks.DongleActivatorCheckSyncT(11, 0))
                {
                    DentExtraWatermarks.anit();
                    GC.KeepAlive(this);
                    return new System.Collections.Generic.List<Tooth>();
                }
                DentExtraWatermarks.wuj = 2;
            }

            else if (DentExtraWatermarks.wuj == 1)
            {
                return new System.Collections.Generic.List<Tooth>();
            }

            // Needs moving-jaw registration data on the first tooth's jaw.
            if (teeth.Count > 0 && teeth[0].Jaw != null && teeth[0].Jaw.ImplantPlanningData != null && GetDicomRegistrationInformation(teeth[0].Jaw) != null)
            {
                Jaw jaw = teeth[0].Jaw;

                foreach (DicomScan ds in jaw.DicomHeadScans)
                {
                    // Unless the workflow is all-manual, each head scan must already have been
                    // through a static-jaw registration, either to a mesh or to a dicom scan. One
                    // unregistered scan withholds the step. With no head scans the loop does not
                    // block it.
                    if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.AllManually
                        && ds.GetProcessorUsed(typeof(RegisterDicomToMeshForStaticJawProcessor)) == false
                        && ds.GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor)) == false)
                    {
                        GC.KeepAlive(this);
                        return new System.Collections.Generic.List<Tooth>();
                    }
                }

                // The statistical-only workflow excludes this step.
                if (GetDicomRegistrationInformation(jaw).SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.StatisticalOnly)
                {
                    GC.KeepAlive(this);
                    return new System.Collections.Generic.List<Tooth>();
                }

                return teeth;
            }

            GC.KeepAlive(this);
            return new System.Collections.Generic.List<Tooth>();
        }

        /// <summary>
        /// True: If the tooth is in the applicable teeth list (called by GetApplicableTeeth); False: In all other cases.
        /// </summary>
        /// <param name="t">The tooth.</param>
        /// <param name="tryTeeth">The teeth for which the popup menu, ribbon bar or control was opened and which will be modified on command execution.</param>
        /// <param name="toothPriority">Priority for this tooth.</param>
        /// <returns>True: If the tooth is in the applicable teeth list (called by GetApplicableTeeth); False: In all other cases.</returns>
        public override bool? IsApplicableTooth(Tooth t, System.Collections.Generic.List<Tooth> tryTeeth, ref int toothPriority)
        {
            // Only upper-jaw teeth are reported as applicable.
            bool? retVal = t.IsUpper;

            GC.KeepAlive(this);
            return retVal;
        }
        /// <summary>
        /// Applies a dicom registration to the other parts in the jaw, e.g. surgical guide, axis, etc.
        /// </summary>
        /// <param name="transformation">The transformation</param>
        /// <param name="regInfo">The Dicom registration data.</param>
        /// <param name="jaw">The jaw.</param>
        /// <param name="scene">The scene</param>
        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation,
            DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            // Identity, zero, NaN or infinite matrices are skipped, so the change flag and the
            // refreshes only follow a real transformation.
            if (jaw != null && regInfo != null)
            {
                if (transformation != Matrix4.Identity && !transformation.isZero && !transformation.isNaN_Or_Infinity && scene != null && jaw.ImplantPlanningData != null)
                {
                    // Set before the parts move. If this flag were not set, finishing the
                    // processor could not tell that a revert is needed.
                    RegistrationHasChangedSinceProcessorStart = true; //At ProcessorFinish we need this to decide if we have to revert everything to the original data.
                    ToothPartTypeCollection toothPartsToApplyTransformations = ToothPartsToApplyRegistrationTransformation;
                    TransformDicomRelatedToothParts(transformation, toothPartsToApplyTransformations);
                    TransformViewerObjectsOnDemand(transformation, scene, regInfo);

                    ImplantPlanningHelper.UpdateImplantTextObjects();
                    ImplantPlanningHelper.UpdateAnchorPinTextObjects();
                    ImplantPlanningHelper.OnActionInvalidatedSpaceRulerPoints();
                    
                    GC.KeepAlive(this);
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the registration objects that this processor provides for the RegistrationJob.
        /// </summary>
        public override System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            // Keeps every moving-jaw object of any part type. The dicom-to-dicom variant also
            // limits it to prostheses.
            System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject> objects = base.GetRegistrationObjects();

            System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject> retVal = new System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject>();

            foreach (RegisterDicomProcessorRegistrationObject obj in objects)
            {
                if (obj.RegistrationObjectInPrimaryView.JawType == JawType.Moving)
                {
                    retVal.Add(obj);
                }
            }

            GC.KeepAlive(this);
            return retVal;
        }

        #endregion

        #region Properties
        /// <summary>
        /// The Dicom registration data.
        /// </summary>
        protected override DicomRegistrationInformation GetDicomRegistrationInformation(Jaw jaw)
        {
            // Returns the moving-jaw registration data, or null when the jaw or its planning data
            // is missing.
            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                DicomRegistrationInformationForMovingJaw registrationInformationForMovingJaw = jaw.ImplantPlanningData.RegistrationInformationForMovingJaw;
                GC.KeepAlive(this);
                return registrationInformationForMovingJaw;
            }

            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// These tooth parts share the same transformation of the Dicom scan while they are: 
        /// 1) New requested (a tooth part is requested after a transformation was applied).
        /// 2) The dicom scan transformation is restored on processor cancel.
        /// Note: On processor finalize the Icp registration will be adapted by moving the back to the current tooth part position.
        /// </summary>
        protected override ToothPartTypeCollection ToothPartsToApplyRegistrationTransformation
        {
            get
            {
                ToothPartTypeCollection retVal = ToothPartTypeCollection.ApplyDicomRegistrationTransformationForMovingJawTo;

                GC.KeepAlive(this);
                return retVal;
            }
        }
        #endregion

        #region Functions

        protected override void TransformDicomRelatedToothParts(Matrix4 transformation, ToothPartTypeCollection toothPartsToApplyRegistrationTransformation)
        {
            // Nothing moves without a jaw, planning data and RegInfo.
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null && RegInfo != null)
            {
                foreach (ToothPart tp in this.GetJaw().AllPartsOfTypes(toothPartsToApplyRegistrationTransformation))
                {
                    TransformToothPart(tp, transformation);
                }

                if (RegInfo.DicomRegistrationMesh != null)
                {
                    TransformToothPart(RegInfo.DicomRegistrationMesh, transformation);
                }

                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// Transforms one tooth part (for example because it represents a dicom mesh).
        /// No action for non Upper teeth (e.g. TeethDicomMesh for a complete lower jaw).
        /// </summary>
        /// <param name="tp">The ToothPart.</param>
        /// <param name="transformation">The transformation>.</param>
        protected override void TransformToothPart(ToothPart tp, Matrix4 transformation)
        {
            // Zero and identity matrices are ignored.
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null && tp != null && transformation.isZero == false && transformation.isIdentity == false)
            {
                //No transformation for lower jaw (TeethDicomMesh & CompleteLowerJaw tooth parts).
                if (tp.Tooth == null || tp.Tooth.IsUpper == true)
                {
                    Matrix4 tpMatrix = tp.MatrixToWorld;

                    Matrix4 toothTransform = transformation;

                    // The result is tpMatrix * transformation. The operand order matters for
                    // non-commuting matrices.
                    Matrix4 newMatrix = tpMatrix * toothTransform;

                    tp.MatrixToWorld = newMatrix;

                    // The mesh and axes are refreshed from the new matrix.
                    tp.ApplyTransformationToMeshAndToothPartAxes();

                    GC.KeepAlive(this);
                }

                else
                {
                    GC.KeepAlive(this);
                }

                GC.KeepAlive(this);
            }

            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// A null RegInfo skips both the base save and the moving-jaw save.
        /// </summary>
        protected override void SaveRegistrationInformationAtProcessorStart()
        {
            //Only required for registration of moving jaw. Is called in base class and where the dongle can deactivate itself, which causes a crash here otherwise.
            if (RegInfo != null)
            {
                base.SaveRegistrationInformationAtProcessorStart();

                // The as-cast gives null for non-moving-jaw data, and the next line would then
                // throw.
                DicomRegistrationInformationForMovingJaw regInfoForMovingJaw = RegInfo as DicomRegistrationInformationForMovingJaw;
                this._accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart = regInfoForMovingJaw.AccumulatedSubsequentPatientDicomScanTransformationsMatrix;

                GC.KeepAlive(this);

            }
        }


        /// <summary>
        /// Mirrors the save: the base state first, then the accumulated matrix.
        /// </summary>
        protected override void RestoreRegistrationInformationAtProcessorStart()
        {
            //Only required for registration of moving jaw. Is called in base class and where the dongle can deactivate itself, which causes a crash here otherwise.
            if (RegInfo != null)
            {
                base.RestoreRegistrationInformationAtProcessorStart();

                DicomRegistrationInformationForMovingJaw regInfoForMovingJaw = RegInfo as DicomRegistrationInformationForMovingJaw;

                regInfoForMovingJaw.AccumulatedSubsequentPatientDicomScanTransformationsMatrix =
                    this._accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;

                GC.KeepAlive(this);
            }
        }

        private Matrix4 _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;
        #endregion


    }
}
