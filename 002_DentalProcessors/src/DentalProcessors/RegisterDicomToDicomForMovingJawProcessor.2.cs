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
    public class RegisterDicomToDicomForMovingJawProcessor : RegisterDicomToDicomProcessor
    {
        #region Constructor
        /// <summary>
        /// Adds no setup of its own; all initialisation happens in the base processor.
        /// </summary>
        public RegisterDicomToDicomForMovingJawProcessor() : base()
        {
        }
        #endregion
        #region Action

        /// <summary>
        /// Value of the accumulated moving-jaw scan matrix taken at processor start, so a cancel
        /// can write it back in RestoreRegistrationInformationAtProcessorStart.
        /// </summary>
        private Matrix4 _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;
        /// <summary>
        /// Hides the static-jaw prosthesis scan while the moving jaw is registered. Each link of
        /// the chain is null-checked, so nothing is hidden when the jaw or that scan is missing.
        /// </summary>
        public override void PrepareAction()
        {
            // The base preparation runs first, so the hidden state set below is what remains
            // afterwards.
            base.PrepareAction();

            if (GetJaw() != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan != null)
            {
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan.Visible = false;
            }

            // GC.KeepAlive keeps this instance reachable up to this point. The same call before
            // each return in this class has the same effect.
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
        public override System.Collections.Generic.List<Tooth> GetApplicableTeeth(System.Collections.Generic.List<Tooth> tryTeeth, ref int priority)
        {
            // The base filter runs first. Every check below only narrows its result and never adds
            // teeth.
            System.Collections.Generic.List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // The check state is shared static data. At 0 it is set to 1, then checked once, and
            // it only reaches 2 if the check passes. A failed check leaves 1, so later calls
            // return an empty list without checking again.
            if (DentExtraWatermarks.wpt == 0)
            {
                DentExtraWatermarks.wpt = 1;
                if (!DentExtraWatermarks.DongleActivatorCheckSyncT(11, 0))
                {
                    DentExtraWatermarks.anit();
                    GC.KeepAlive(this);
                    return new System.Collections.Generic.List<Tooth>();
                }
                DentExtraWatermarks.wpt = 2;
            }

            else if (DentExtraWatermarks.wpt == 1)
            {
                return new System.Collections.Generic.List<Tooth>();
            }

            // The first tooth's jaw stands for the whole list. An empty list, or a jaw without
            // planning or moving-jaw registration data, gives no applicable teeth.
            if (teeth.Count > 0 && teeth[0].Jaw != null && teeth[0].Jaw.ImplantPlanningData != null && GetDicomRegistrationInformation(teeth[0].Jaw) != null)
            {
                Jaw jaw = teeth[0].Jaw;

                JawType selectedJawForPlanning = jaw.ImplantPlanningData.SelectedJawForPlanning;
                // This processor only applies while the static jaw is selected for planning, even
                // though it registers the moving jaw.
                if (selectedJawForPlanning != JawType.Static)
                {
                    GC.KeepAlive(this);
                    return new System.Collections.Generic.List<Tooth>();
                }

                // The partial-manual-only workflow excludes this step.
                if (GetDicomRegistrationInformation(jaw).SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.PartialManualOnly)
                {
                    GC.KeepAlive(this);
                    return new System.Collections.Generic.List<Tooth>();
                }

                // The step applies only once some prosthesis has been through the moving-jaw
                // load-and-extract processor. Without one, there is no mesh to register.
                System.Collections.Generic.List<ToothPart> prostheses = jaw.AllPartsOfType(ToothPartType.ArtificialProsthesis);
                foreach (ToothPart prosthesis in prostheses)
                {
                        if (prosthesis.GetProcessorsUsed(typeof(LoadProsthesisDicomDatasetAndExtractMeshForMovingJawProcessor)))
                        {
                            return teeth;
                        }

                }

                GC.KeepAlive(this);
                return new System.Collections.Generic.List<Tooth>();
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
            // Only upper-jaw teeth are reported as applicable. A null IsUpper is passed through
            // unchanged.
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
            // Identity, zero, NaN or infinite matrices are skipped, so the change flag is set only
            // by a real transformation.
            if (jaw != null && regInfo != null)
            {
                if (transformation != Matrix4.Identity && !transformation.isZero && !transformation.isNaN_Or_Infinity && scene != null && jaw.ImplantPlanningData != null)
                {
                    // Set before the parts move. If this flag were not set, finishing the
                    // processor could not tell that a revert is needed.
                    RegistrationHasChangedSinceProcessorStart = true; //At ProcessorFinish we need this to decide if we have to revert everything to the original data.
                    ToothPartTypeCollection toothPartsToApplyTransformations = ToothPartsToApplyRegistrationTransformation;
                    // Order: the parts are moved first, then the viewer objects, then the implant
                    // and anchor-pin labels and ruler points are refreshed from the new positions.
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
            // Keeps only the moving-jaw artificial prosthesis objects from the base list.
            System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject> objects = base.GetRegistrationObjects();

            System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject> retVal = new System.Collections.Generic.List<RegisterDicomProcessorRegistrationObject>();

            foreach (RegisterDicomProcessorRegistrationObject obj in objects)
            {
                if (obj.RegistrationObjectInPrimaryView.PartType == ToothPartType.ArtificialProsthesis
                    && obj.RegistrationObjectInPrimaryView.JawType == JawType.Moving)
                {
                    retVal.Add(obj);
                }
            }

            // More than one match is reported but not thrown (false argument). All matches are
            // still returned.
            if (retVal.Count > 1)
            {
                ErrorReporting.HandleException(new Exception("More than one extracted prosthesis mesh for the moving jaw as registration object!"), false);
            }

            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// Removes the upper-jaw surgical guides before the base discards the alignment. If any
        /// argument or the guide data is null, nothing is discarded at all.
        /// </summary>
        public override void DiscardAllAlignmentInformation(Jaw jaw, Scene scene, DicomScan dicomScan, DicomRegistrationInformation regInfo)
        {
            if (jaw != null && scene != null && dicomScan != null && regInfo != null&& jaw.SurgicalGuideData != null)
            {
                //Remove the surgical guides of the upper jaw
                foreach (ToothPart tp in jaw.AllPartsOfType(ToothPartType.SurgicalGuide))
                {
                    // IsUpper is nullable, so guides with an unknown side are kept.
                    if (tp.IsUpper == true)
                    {
                        // The part is removed from the jaw and also from the scene, so the viewer
                        // holds no stale object.
                        tp.RemovePart();
                        scene.RemoveObject(tp, true);
                    }
                }

                base.DiscardAllAlignmentInformation(jaw, scene, dicomScan, regInfo);
            }

            else
            {
                GC.KeepAlive(this);
            }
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
        /// Access the second Dicom object (prosthesis) information used for this processor.
        /// </summary>
        public override SecondDICOMObjectInformation ProsthesisDICOMInfo
        {
            get
            {
                if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
                {
                    SecondDICOMObjectInformation retVal = this.GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw;
                    GC.KeepAlive(this);
                    return retVal;
                }

                GC.KeepAlive(this);
                return null;
            }
            // The setter has no null checks. It needs a jaw with planning data.
            set
            {
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The extracted part
        /// </summary>
        protected override ToothPart ExtractedProsthesisMesh
        {
            get
            {
                // Returns the first moving-jaw artificial prosthesis in jaw order, or null if
                // there is none.
                if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null)
                {
                    System.Collections.Generic.List<ToothPart> prostheses = this.GetJaw().AllPartsOfType(ToothPartType.ArtificialProsthesis);
                    foreach (ToothPart pros in prostheses)
                    {
                        if (pros.JawType == JawType.Moving)
                        {
                            GC.KeepAlive(this);
                            return pros;
                        }
                    }
                }

                GC.KeepAlive(this);
                return null;
            }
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

                // The registration mesh is transformed separately, because it need not be among
                // the collected part types.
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
            // Zero and identity matrices are ignored. The caller already filters these, but this
            // method can also be reached directly.
            if (this.GetJaw() != null && this.GetJaw().ImplantPlanningData != null && tp != null && transformation.isZero == false && transformation.isIdentity == false)
            {
                //No transformation for lower jaw (TeethDicomMesh & CompleteLowerJaw tooth parts).
                if (tp.Tooth.IsUpper == true)
                {
                    Matrix4 tpMatrix = tp.MatrixToWorld;

                    Matrix4 toothTransform = transformation;

                    // The part's current matrix is multiplied by the registration, in the order
                    // tpMatrix * transformation. Swapping the operands gives a different result
                    // for non-commuting matrices.
                    Matrix4 newMatrix = tpMatrix * toothTransform;

                    tp.MatrixToWorld = newMatrix;

                    // The mesh and axes are refreshed from the new matrix. Without this call only
                    // the matrix would change.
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

                // The as-cast gives null for a RegInfo that is not moving-jaw data, and the next
                // line would then throw.
                DicomRegistrationInformationForMovingJaw regInfoForMovingJaw = RegInfo as DicomRegistrationInformationForMovingJaw;
                this._accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart = regInfoForMovingJaw.AccumulatedSubsequentPatientDicomScanTransformationsMatrix;

                GC.KeepAlive(this);

            }
        }


        /// <summary>
        /// Mirrors the save: the base state is restored first, then the accumulated matrix saved at
        /// start.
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
        #endregion


    }
}
