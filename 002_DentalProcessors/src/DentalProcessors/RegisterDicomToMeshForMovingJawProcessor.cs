/*
 * Registers a DICOM dataset for the moving jaw: it reads and resets the moving-jaw registration
 * information instead of the static one, keeps only mandibular registration objects, and moves
 * upper tooth parts by each accepted registration matrix. It becomes applicable only after every
 * head scan has gone through one of the static jaw registration processors, unless the mandibular
 * jaw is fixed. Alongside the base class's start-of-processor snapshot it saves and restores the
 * accumulated subsequent patient scan matrix, so a restore returns that matrix too.
 */
using System.Collections.Generic;
using System.Windows;
using DentalData;
using DentalBaseDotNet;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using DentalNesting;

namespace DentalProcessors
{   
    public class RegisterDicomToMeshForMovingJawProcessor : RegisterDicomProcessor
    {
        private static int _dongleCheckState;

        /// <summary>
        /// Snapshot taken by SaveRegistrationInformationAtProcessorStart; it stays identity until
        /// then, so a restore without a prior save writes identity back.
        /// </summary>
        private DentalBaseDotNet.Matrix4 _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;
        
        public RegisterDicomToMeshForMovingJawProcessor()
        {
            // If the assignment throws, the finally block disposes the base part before the
            // exception leaves the constructor; reaching the end clears the flag so nothing is
            // disposed.
            bool callDispose = true;
            
            try
            {
                _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart    = DentalBaseDotNet.Matrix4.Identity;

                callDispose = false;
            }
            finally
            {
                if (callDispose) base.Dispose(true);
            }
        }

        #region ImplantPlanningProcessorBase methods and properties

        public override bool PatientDicomScanWillAlwaysBeAligned
        {
            get
            {
                return false;
            }
        }

        public override JawType CurrentWorkingJaw
        {
            get
            {
                return JawType.Mandibular;
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Dongle check done once for this class: state 1 is set before checking, so after a
            // failure every call returns an empty list without checking again.
            if (_dongleCheckState == 0)
            {
                _dongleCheckState = 1;

                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();
                    return new List<Tooth>();
                }

                _dongleCheckState = 2;
            }
            else if (_dongleCheckState == 1) return new List<Tooth>();

            if(retVal.Count > 0 && retVal[0].Jaw != null && retVal[0].Jaw.ImplantPlanningData != null && GetDicomRegistrationInformation(retVal[0].Jaw) != null)
            {
                Jaw jaw = retVal[0].Jaw;

                // The workflow test reads the static jaw's registration information and does not
                // depend on the scan, so with None_MandibularJawIsFixed the loop never withdraws;
                // otherwise any head scan not yet handled by either static jaw registration
                // processor withdraws it, and an empty scan list lets it through.
                foreach (DicomScan ds in jaw.DicomHeadScans)
                    if (jaw.ImplantPlanningData.RegistrationInformation.SelectedDICOMAlignmentWorkflowByUser != DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.None_MandibularJawIsFixed && !ds.GetProcessorUsed(typeof(RegisterDicomToMeshForStaticJawProcessor)) && !ds.GetProcessorUsed(typeof(RegisterDicomToDicomForStaticJawProcessor)))
                        return new List<Tooth>();

                // This check uses the moving jaw's own selected workflow rather than the static
                // jaw's.
                if (GetDicomRegistrationInformation(jaw).SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.RegisterPrimaryDicomToMotionDicomBeforePrototypeIsProduced) return new List<Tooth>();

                return retVal;
            }
            else return new List<Tooth>();
        }

        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? retVal = t.IsUpper;

            return retVal;
        }

        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            // Identity, zero and non-finite matrices are ignored and set no change flag; otherwise
            // the parts and viewer objects are moved first and the implant text, anchor pin text
            // and space ruler helpers are refreshed afterwards.
            if (jaw != null && regInfo != null && !transformation.isIdentity && !transformation.isZero && !transformation.isNaN_Or_Infinity && scene != null && jaw.ImplantPlanningData != null)
            {
                RegistrationHasChangedSinceProcessorStart = true;

                ToothPartTypeCollection toothPartsToApplyRegistrationTransformation = this.ToothPartsToApplyRegistrationTransformation;

                TransformDicomRelatedToothParts(transformation, toothPartsToApplyRegistrationTransformation);

                TransformViewerObjectsOnDemand(transformation, scene, regInfo);

                ImplantPlanningHelper.UpdateImplantTextObjects();
                ImplantPlanningHelper.UpdateAnchorPinTextObjects();
                ImplantPlanningHelper.OnActionInvalidatedSpaceRulerPoints();
            }
        }
        
        public override List<RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            List<RegisterDicomProcessorRegistrationObject> retVal0;
            List<RegisterDicomProcessorRegistrationObject> retVal1 = new List<RegisterDicomProcessorRegistrationObject>();

            retVal0 = base.GetRegistrationObjects();

            // Keeps only entries whose primary-view object is mandibular; for example, three base
            // entries with one mandibular object yield a one-item list.
            for (int i = 0; (i <= (retVal0.Count - 1)); i++)
            {
                if (retVal0[i].RegistrationObjectInPrimaryView.JawType == JawType.Mandibular) retVal1.Add(retVal0[i]);
            }

            return retVal1;
        }

        protected override DicomRegistrationInformation GetDicomRegistrationInformation(Jaw jaw)
        {
            if(jaw != null && jaw.ImplantPlanningData != null)
            {
                return jaw.ImplantPlanningData.RegistrationInformationForMovingJaw;
            }
            else return null;
        }

        public override void DiscardAllAlignmentInformation(Jaw jaw, Scene scene, DicomRegistrationInformation regInfo)
        {
            if(jaw != null && scene != null && regInfo != null && regInfo.DicomScan != null && jaw.ImplantPlanningData != null)
            {
                base.DiscardAllAlignmentInformation(jaw, scene, regInfo);

                // After the base discard, a fresh moving-jaw registration object for the same
                // DICOM scan replaces the old one.
                jaw.ImplantPlanningData.RegistrationInformationForMovingJaw = new DicomRegistrationInformationForMovingJaw(regInfo.DicomScan);
            }
        }

        protected override ToothPartTypeCollection ToothPartsToApplyRegistrationTransformation
        {
            get
            {
                return ToothPartTypeCollection.ApplyDicomRegistrationTransformationForMovingJawTo;
            }
        }

        protected override void TransformDicomRelatedToothParts(Matrix4 transformation, ToothPartTypeCollection toothPartsToApplyRegistrationTransformation)
        {
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null && RegInfo != null)
            {
                foreach (ToothPart tp in GetJaw().AllPartsOfTypes(toothPartsToApplyRegistrationTransformation))
                {
                    // Compared by reference, so the moving alignment object itself gets no
                    // transform from this loop while every other matching part is moved.
                    if(!ReferenceEquals(tp, RegInfo.MovingAlignmentObject))
                    {
                        TransformToothPart(tp, transformation);
                    }
                }
            }
        }

        protected override void TransformToothPart(ToothPart tp, Matrix4 transformation)
        {
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null && tp != null && !transformation.isZero && !transformation.isIdentity)
            {
                // Only parts whose IsUpper is true are moved; false or null leaves the part as it
                // is.
                if (tp.IsUpper == true)
                {
                    // The new world matrix is the current one multiplied on the right by the
                    // registration transform; the mesh and part axes are then rebuilt from it.
                    Matrix4 newMatrixToWorld = tp.MatrixToWorld * transformation;
                    
                    tp.MatrixToWorld = newMatrixToWorld;

                    tp.ApplyTransformationToMeshAndToothPartAxes();
                }
            }
        }

		protected override void SaveRegistrationInformationAtProcessorStart()
		{
			if (RegInfo != null)
			{
				base.SaveRegistrationInformationAtProcessorStart();
                
                // The cast requires RegInfo to be a DicomRegistrationInformationForMovingJaw,
                // otherwise an InvalidCastException is thrown; the same holds on restore.
                _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart = ((DicomRegistrationInformationForMovingJaw) RegInfo).AccumulatedSubsequentPatientDicomScanTransformationMatrix;
			}
		}

		protected override void RestoreRegistrationInformationAtProcessorStart()
		{
			if (RegInfo != null)
			{
				base.RestoreRegistrationInformationAtProcessorStart();

                ((DicomRegistrationInformationForMovingJaw) RegInfo).AccumulatedSubsequentPatientDicomScanTransformationMatrix = _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;
			}
		}
        #endregion
    }
}
