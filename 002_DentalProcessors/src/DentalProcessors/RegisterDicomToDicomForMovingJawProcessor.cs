/*
 * Specializes DICOM-to-DICOM registration for the moving (dynamic, upper) jaw by routing every
 * registration lookup to the moving-jaw entries of the jaw's ImplantPlanningData.
 * GetApplicableTeeth makes the processor available only after a one-time dongle check, when the
 * upper jaw is selected for planning and some extracted prosthesis mesh was produced by the
 * moving-jaw load processor. Applying a registration transform moves the configured upper tooth
 * parts (except the moving alignment object), then the on-demand viewer objects, then refreshes
 * implant labels and ruler points. The save and restore overrides add the accumulated subsequent
 * patient scan matrix to the base snapshot, so restoring rolls that matrix back as well.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DentalProcessors
{
    public class RegisterDicomToDicomForMovingJawProcessor : RegisterDicomToDicomProcessor
    {
        #region Public Properties

        /// <summary>
        /// Returns false, so the patient DICOM scan is not treated as already aligned when working
        /// on the moving jaw.
        /// </summary>
        public override bool PatientDicomScanWillAlwaysBeAligned
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed to Dynamic; AdditionalObjectsToTransformOnDemand compares against this value, so
        /// in this class that comparison is always true.
        /// </summary>
        public override JawType CurrentWorkingJaw
        {
            get
            {
                return JawType.Dynamic;
            }
        }

        /// <summary>
        /// Maps the base prosthesis DICOM slot to the moving-jaw entry. The getter yields null when
        /// there is no jaw or no planning data, but the setter dereferences both directly, so
        /// assign only once a jaw with ImplantPlanningData exists.
        /// </summary>
        public override SecondDICOMObjectInformation ProsthesisDICOMInfo
        {
            get
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
                {
                    SecondDICOMObjectInformation retVal = GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw;

                    // GC.KeepAlive(this) keeps the processor reachable up to this point; the same
                    // call precedes most returns in these classes.
                    GC.KeepAlive(this);
                    return retVal;
                }

                GC.KeepAlive(this);
                return null;
            }
            set
            {
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForMovingJaw = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Starts from the base list and appends the jaw's scene-imported implant planning parts,
        /// passing true because CurrentWorkingJaw is Dynamic. The Contains test prevents
        /// duplicates: a part already in the base list is not added a second time.
        /// </summary>
        public override List<ViewerObject> AdditionalObjectsToTransformOnDemand
        {
            get
            {
                List<ViewerObject> retVal = base.AdditionalObjectsToTransformOnDemand;

                foreach (ToothPart tp in GetJaw().AllPartsOfTypes(ToothPartTypeCollection.ImplantPlanningImportFromSceneTypes, CurrentWorkingJaw == JawType.Dynamic))
                {
                    if (!retVal.Contains(tp))
                        retVal.Add(tp);
                }

                GC.KeepAlive(this);
                return retVal;
            }
        }

        #endregion Public Properties

        #region Protected Properties

        /// <summary>
        /// Returns the first ExtractedProsthesisMesh whose JawType is Dynamic, skipping static-jaw
        /// meshes; null when none exists or planning data is missing.
        /// </summary>
        protected override ToothPart ExtractedProsthesisMesh
        {
            get
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
                {
                    foreach (ToothPart tp in GetJaw().AllPartsOfType(ToothPartType.ExtractedProsthesisMesh))
                    {
                        if (tp.JawType != JawType.Dynamic)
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

        /// <summary>
        /// Takes the moving-jaw transformation set and removes the scene-imported planning types,
        /// leaving those types to the on-demand viewer object path instead of
        /// TransformDicomRelatedToothParts.
        /// </summary>
        protected override ToothPartTypeCollection ToothPartsToApplyRegistrationTransformation
        {
            get
            {
                ToothPartTypeCollection toothPartsToApplyRegistrationTransformation = ToothPartTypeCollection.ApplyDicomRegistrationTransformationForMovingJawTo;
                toothPartsToApplyRegistrationTransformation.RemoveCollection(ToothPartTypeCollection.ImplantPlanningImportFromSceneTypes);

                GC.KeepAlive(this);
                return toothPartsToApplyRegistrationTransformation;
            }
        }

        #endregion Protected Properties

        #region Public Methods

        /// <summary>
        /// After the base preparation, hides the static jaw's prosthesis scan when one is loaded,
        /// so only the moving-jaw dataset stays visible.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            if (GetJaw() != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw != null && GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan != null)
            {
                GetJaw().ImplantPlanningData.ProsthesisDICOMInfoForStaticJaw.DicomScan.Visible = false;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the base result unchanged when every gate passes, otherwise an empty list; the
        /// priority set by the base call is left as it is.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> apTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // The check state lives on Dongle and is shared across calls: 0 means not yet checked,
            // 1 means a check is running or has failed, 2 means it passed. A failed check leaves
            // the state at 1, so every later call also returns an empty list.
            if (Dongle.RegisterDicomToDicomForMovingJawCheckState == 0)
            {
                Dongle.RegisterDicomToDicomForMovingJawCheckState = 1;

                if (!Dongle.DongleActivatorCheckSyncT(11, 0))
                {
                    Dongle.ReportActivatorCheckFailure();

                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                Dongle.RegisterDicomToDicomForMovingJawCheckState = 2;
            }
            else if (Dongle.RegisterDicomToDicomForMovingJawCheckState == 1)
            {
                return new List<Tooth>();
            }

            // Only the first tooth's jaw is examined, and its moving-jaw registration information
            // (via GetDicomRegistrationInformation) must already exist.
            if (apTeeth.Count > 0 && apTeeth[0].Jaw != null && apTeeth[0].Jaw.ImplantPlanningData != null && GetDicomRegistrationInformation(apTeeth[0].Jaw) != null)
            {
                Jaw jaw = apTeeth[0].Jaw;

                // Any planning selection other than Upper, including Both, hides this processor.
                if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Upper)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // A user choice of static-jaw-only registration also hides it.
                if (GetDicomRegistrationInformation(jaw).SelectedDICOMAlignmentWorkflowByUser == DicomRegistrationInformation.DICOMAlignmentWorkflowOptions.StaticJawRegistrationOnly)
                {
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }

                // check if at least one extracted prothesis mesh for the moving jaw has the LoadProsthesisDicomDatasetAndExtractMeshForMovingJawProcessor registered
                foreach (ToothPart tp in jaw.AllPartsOfType(ToothPartType.ExtractedProsthesisMesh))
                {
                    if (tp.GetProcessorsUsed(typeof(LoadProsthesisDicomDatasetAndExtractMeshForMovingJawProcessor)))
                    {
                        // The first matching mesh is enough; if none was produced by the
                        // moving-jaw load processor, the empty list below is returned.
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
        /// Accepts a tooth purely by IsUpper; a null value is passed through as null.
        /// </summary>
        public override bool? IsApplicableTooth(Tooth t, List<Tooth> tryTeeth, ref int toothPriority)
        {
            bool? retVal = t.IsUpper;

            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// Acts only on a usable transform (not identity, zero, NaN or infinite) with jaw, regInfo,
        /// scene and planning data present, and does not call the base. It marks the registration
        /// as changed, moves tooth parts, moves on-demand viewer objects, and then refreshes
        /// implant and anchor pin labels and invalidates space ruler points so they follow the
        /// moved geometry.
        /// </summary>
        public override void ApplyDicomTransformationToOtherParts(Matrix4 transformation, DicomRegistrationInformation regInfo, Jaw jaw, Scene scene)
        {
            if (jaw != null && regInfo != null && !transformation.isIdentity && !transformation.isZero && !transformation.isNaN_Or_Infinity && scene != null && jaw.ImplantPlanningData != null)
            {
                RegistrationHasChangedSinceProcessorStart = true;

                ToothPartTypeCollection toothPartsToApplyRegistrationTransformation = ToothPartsToApplyRegistrationTransformation;
                TransformDicomRelatedToothParts(transformation, toothPartsToApplyRegistrationTransformation);

                TransformViewerObjectsOnDemand(transformation, scene, regInfo);

                ImplantPlanningHelper.UpdateImplantTextObjects();
                ImplantPlanningHelper.UpdateAnchorPinTextObjects();
                ImplantPlanningHelper.OnActionInvalidatedSpaceRulerPoints();

                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Keeps only base registration objects that are dynamic-jaw extracted prosthesis meshes.
        /// More than one match is reported through ErrorReporting without rethrowing (false), and
        /// all matches are still returned.
        /// </summary>
        public override List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> GetRegistrationObjects()
        {
            List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> regObjects = base.GetRegistrationObjects();

            List<ImplantPlanning.RegisterDicomProcessorRegistrationObject> retVal = new List<ImplantPlanning.RegisterDicomProcessorRegistrationObject>();

            foreach (ImplantPlanning.RegisterDicomProcessorRegistrationObject regObject in regObjects)
            {
                if ((regObject.RegistrationObjectInPrimaryView.PartType == ToothPartType.ExtractedProsthesisMesh) && (regObject.RegistrationObjectInPrimaryView.JawType == JawType.Dynamic))
                    retVal.Add(regObject);
            }

            if (retVal.Count > 1)
            {
                ErrorReporting.HandleException(new Exception("More than one extracted prosthesis mesh for the moving jaw as registration object!"), false);
            }

            GC.KeepAlive(this);
            return retVal;
        }

        /// <summary>
        /// Removes upper ExtractedProsthesisMesh2 parts from both the jaw and the scene before the
        /// base discard runs, then replaces the moving-jaw registration information with a fresh
        /// object built on the same DicomScan. Nothing happens unless jaw, scene, regInfo and its
        /// DicomScan are all non-null.
        /// </summary>
        public override void DiscardAllAlignmentInformation(Jaw jaw, Scene scene, DicomRegistrationInformation regInfo)
        {
            if (jaw != null && scene != null && regInfo != null && regInfo.DicomScan != null)
            {
                foreach (ToothPart tp in jaw.AllPartsOfType(ToothPartType.ExtractedProsthesisMesh2))
                {
                    if (tp.IsUpper == true)
                    {
                        tp.RemovePart();
                        scene.RemoveObject(tp, true);
                    }
                }

                base.DiscardAllAlignmentInformation(jaw, scene, regInfo);

                DicomRegistrationInformationForMovingJaw regInfoUpper = new(regInfo.DicomScan);
                if (jaw.ImplantPlanningData != null)
                    jaw.ImplantPlanningData.RegistrationInformationForMovingJaw = regInfoUpper;
            }

            GC.KeepAlive(this);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Redirects base registration lookups to RegistrationInformationForMovingJaw; returns null
        /// without a jaw or planning data.
        /// </summary>
        protected override DicomRegistrationInformation GetDicomRegistrationInformation(Jaw jaw)
        {
            if (jaw != null && jaw.ImplantPlanningData != null)
            {
                DicomRegistrationInformation retVal = jaw.ImplantPlanningData.RegistrationInformationForMovingJaw;

                GC.KeepAlive(this);
                return retVal;
            }

            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Transforms every part of the given types except the registration's
        /// MovingAlignmentObject, which is skipped by reference identity rather than by equality.
        /// </summary>
        protected override void TransformDicomRelatedToothParts(Matrix4 transformation, ToothPartTypeCollection toothPartsToApplyRegistrationTransformation)
        {
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null && RegInfo != null)
            {
                foreach (ToothPart tp in GetJaw().AllPartsOfTypes(toothPartsToApplyRegistrationTransformation))
                {
                    if (ReferenceEquals(tp, RegInfo.MovingAlignmentObject))
                    {
                        continue;
                    }

                    TransformToothPart(tp, transformation);
                }
            }
        }

        /// <summary>
        /// Skips null parts, zero or identity matrices, and parts whose tooth is not upper (false
        /// or null). Otherwise the world matrix becomes MatrixToWorld * transformation; operand
        /// order matters because matrix products do not commute. The mesh and axes are then rebuilt
        /// from the new matrix.
        /// </summary>
        protected override void TransformToothPart(ToothPart tp, Matrix4 transformation)
        {
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null && tp != null && !transformation.isZero && !transformation.isIdentity)
            {
                if (tp.Tooth.IsUpper != true)
                {
                    GC.KeepAlive(this);
                    return;
                }

                Matrix4 rm = transformation;
                Matrix4 wm = tp.MatrixToWorld;

                Matrix4 newMatrix = wm * rm;

                tp.MatrixToWorld = newMatrix;
                tp.ApplyTransformationToMeshAndToothPartAxes();

                GC.KeepAlive(this);
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Takes the base snapshot first, then copies the accumulated matrix. The cast requires
        /// RegInfo to be a DicomRegistrationInformationForMovingJaw; any other type throws
        /// InvalidCastException.
        /// </summary>
        protected override void SaveRegistrationInformationAtProcessorStart()
        {
            if (RegInfo != null)
            {
                base.SaveRegistrationInformationAtProcessorStart();

                Matrix4 accumulatedSubsequentPatientDicomScanTransformationsMatrix = ((DicomRegistrationInformationForMovingJaw)RegInfo).AccumulatedSubsequentPatientDicomScanTransformationMatrix;
                _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart = accumulatedSubsequentPatientDicomScanTransformationsMatrix;

                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Mirrors the save: the base state is restored first, then the accumulated matrix is
        /// written back from the snapshot field.
        /// </summary>
        protected override void RestoreRegistrationInformationAtProcessorStart()
        {
            if (RegInfo != null)
            {
                base.RestoreRegistrationInformationAtProcessorStart();

                ((DicomRegistrationInformationForMovingJaw)RegInfo).AccumulatedSubsequentPatientDicomScanTransformationMatrix = _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;

                GC.KeepAlive(this);
            }
        }

        #endregion Protected Methods

        #region Private Variables

        /// <summary>
        /// Written only by SaveRegistrationInformationAtProcessorStart and read only by
        /// RestoreRegistrationInformationAtProcessorStart.
        /// </summary>
        private Matrix4 _accumulatedSubsequentPatientDicomScanTransformationsMatrixAtProcessorStart;

        #endregion Private Variables
    }
}
