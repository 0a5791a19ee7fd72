/*
 * Registers the prosthetic intraoral scan against an occlusal plane. It also restores the jaw and
 * scene when the step is undone. PrepareAction runs first. On a fresh run it seeds identity
 * register metadata on the affected parts, snapshots the jaw tilt matrix, scene view matrix and
 * zoom, and estimates the forward axis. On a redo it moves the parts back using the stored
 * metadata. FinalizeAction applies m_RegistrationMatrix to the parts and tilt-projects the jaw if
 * needed. UndoAction restores the snapshots taken by PrepareAction and transforms tooth-related
 * objects by the resulting tilt change. GetForbiddenParts and GetApplicableTeeth both return their
 * most restrictive result until a check on module 9 passes.
 */
using System.Collections.Generic;

using DentalServices;
using DentalBaseDotNet;
using DentalNesting;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public partial class ProstheticPlaneRegistrationProcessor : AdditionalScanRegistrationProcessor
    {
        /// <summary>
        /// Set to the default instance in the constructor. It can be replaced through the public
        /// property.
        /// </summary>
        private DentalData.Services.IEstimatedForwardAxisMetaDataService _estimatedForwardAxisMetaDataService;

        /// <summary>
        /// Metadata key for each part's register matrix. PrepareAction writes identity here on a
        /// fresh run and reads it back on a redo.
        /// </summary>
        public const string ProstheticPlaneRegisterMatrixOnLoadMetadataName = "ProstheticPlaneRegisterMatrixOnLoad";

        /// <summary>
        /// Snapshots taken on a fresh PrepareAction and restored by UndoAction. The nullable view
        /// matrix and zoom are restored only when they have a value that is not NaN, infinite or,
        /// for the matrix, zero.
        /// </summary>
        private Matrix4 _jawTiltProjectMatrixBeforeProcessorStart;
        private Matrix4? _viewMatrixBeforeProcessorStart;
        private double? _zoomFactorBeforeProcessorStart ;

        public DentalData.Services.IEstimatedForwardAxisMetaDataService EstimatedForwardAxisMetaDataService
        {
            get { return _estimatedForwardAxisMetaDataService;}
            set {_estimatedForwardAxisMetaDataService = value;}
        }

        public override DentalData.ToothPartTypeCollection GetModifiedParts()
        {
            return new DentalData.ToothPartTypeCollection(
                ToothPartType.ProstheticIntraoralScan);
        }

        /// <summary>
        /// Returns All, so every part type counts as indirectly modified.
        /// GetAllPartsToModifyIncludingGetModifiedPartsIndirectly draws on this list.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetModifiedPartsIndirectly()
        {
            return ToothPartTypeCollection.All;
        }

        public override DentalData.ToothPartTypeCollection GetRequiredParts()
        {
            return new DentalData.ToothPartTypeCollection();
        }

        public override DentalData.ToothPartTypeCollection GetInputParts()
        {
            return new DentalData.ToothPartTypeCollection(
                ToothPartType.ProstheticIntraoralScan);
        }

        /// <summary>
        /// Module1.acbu holds three states. At 0 the module-9 check runs once. The state is set to
        /// 1 before the check and stays 1 if the check fails, so this call and every later one
        /// return All. Once the check passes the state is 2, and only RegisteredOcclusalPlane is
        /// forbidden.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            {
				if (Module1.acbu == 0)
				{
					Module1.acbu = 1;
					if (!Module1.DongleActivatorCheckSyncT(9, 0))
					{
						Module1.auog();
						return ToothPartTypeCollection.All;
					}
					Module1.acbu = 2;
				}
				else if (Module1.acbu == 1)
				{
					return ToothPartTypeCollection.All;
				}
			}

            return new DentalData.ToothPartTypeCollection(
                ToothPartType.RegisteredOcclusalPlane);
        }

        /// <summary>
        /// The processor applies only to partial or full-jaw reconstructions.
        /// </summary>
        public override ReconstructionTypeCollection GetRequiredReconstructionType()
        {
            return new ReconstructionTypeCollection(ReconstructionType.PartialReconstruction, ReconstructionType.FullJawReconstruction);
        }

        public ProstheticPlaneRegistrationProcessor()
		{
            EstimatedForwardAxisMetaDataService = DentalData.Services.EstimatedForwardAxisMetaDataService.DefaultInstance;
            // Module ID 9 matches the number passed to DongleActivatorCheckSyncT in the gating
            // checks.
            m_DongleModuleID = 9;
		}

        public override void PrepareAction()
        {
            LogPrepareActionCall();

            StoreIsUnregisteredBackup(false);
            
            // Non-empty from and to lists mean PrepareAction already ran once for this action.
            // That makes this a redo rather than a fresh start.
            if (_CurrentToParts.Count > 0 &&
                _CurrentFromParts.Count > 0)
            {
                //this is a redo of the action, we want to go back to the state where the steps needed to be done again
                foreach (ToothPart currentToPart in GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
                {
                    Matrix4? storedRegisterMatrix = currentToPart.GetMeshData_Matrix4(
                        ProstheticPlaneRegisterMatrixOnLoadMetadataName);
                    if (storedRegisterMatrix.HasValue)
                    {
                        // Algebraically M·(S·M)⁻¹ reduces to S⁻¹, where M is MatrixToWorld and S
                        // is the stored matrix. The part's world matrix therefore becomes the
                        // inverse of the stored register matrix. With the identity seeded on a
                        // fresh run, the result is identity.
                        Matrix4 completeRegisterMatrixInSScene = storedRegisterMatrix.Value * currentToPart.MatrixToWorld;
                        Matrix4 inverted = completeRegisterMatrixInSScene.Inverse();
                        Matrix4 goBackToWorldOriginalProsthetic = currentToPart.MatrixToWorld * inverted;
                        currentToPart.MatrixToWorld = goBackToWorldOriginalProsthetic;
                        currentToPart.IsUnregistered = true;
                    }
                }
            }
            else
            {
                // Reset for a fresh run before the from and to lists are rebuilt.
                UndoActionBackup.ForceDisposeOfUnusedPartsInsteadOfRegistering = false;

                //prepare the parts
                _CurrentFromParts.Clear();
                _CurrentToParts.Clear();

                // The from list is rebuilt from the input parts. This list is what the redo branch
                // later checks for emptiness.
                _CurrentFromParts.AddRange(GetAllPartsForInput(false));

                foreach (ToothPart currentToPart in GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
                {
                    Matrix4? storedRegisterMatrix = currentToPart.GetMeshData_Matrix4(
                        ProstheticPlaneRegisterMatrixOnLoadMetadataName);
                    // Parts without stored metadata get identity, so a later redo always finds a
                    // value under this key.
                    if (!storedRegisterMatrix.HasValue)
                    {
                        storedRegisterMatrix = Matrix4.Identity;
                        currentToPart.SetMeshData_Matrix4(
                        ProstheticPlaneRegisterMatrixOnLoadMetadataName, storedRegisterMatrix);
                    }
                }

                // Captured before EstimateForwardAxis runs. UndoAction therefore returns to the
                // state from before this processor started.
                _jawTiltProjectMatrixBeforeProcessorStart = GetJaw().TiltProjectMatrix;

                _viewMatrixBeforeProcessorStart = GetScene().ViewMatrix;

                _zoomFactorBeforeProcessorStart = GetScene().ZoomFactor;

                EstimateForwardAxis();
            }
        }

        public override void FinalizeAction()
        {
            // A NaN, infinite or zero registration matrix skips all changes and throws
            // ToothProcessorException from the else branch.
            if (!m_RegistrationMatrix.isNaN_Or_Infinity && 
                !m_RegistrationMatrix.isZero)
            {
                foreach (ToothPart currentToPart in GetAllPartsToModifyIncludingGetModifiedPartsIndirectly())
                {
                    // Opposing intraoral scans are left out. They keep their world matrix and
                    // registration flags.
                    if (currentToPart.PartType != ToothPartType.OpposingIntraoralScan1 && 
                        currentToPart.PartType != ToothPartType.OpposingIntraoralScan2)
                    {
                        currentToPart.SetProcessorsUsed(GetType());

                        // The registration matrix is right-multiplied onto the existing world
                        // matrix and then baked into the mesh.
                        currentToPart.MatrixToWorld = currentToPart.MatrixToWorld * m_RegistrationMatrix;
                        currentToPart.ApplyTransformationToMesh();
                        currentToPart.IsUnregistered = false;

                        //correct to default for stl parts loaded as prosthetic IOS, only with reconstructed model
                        if (currentToPart.PartType == ToothPartType.ProstheticIntraoralScan)
                        {
                            // Prosthetic scans get identity stored under
                            // "AfterProstheticPlaneRegistrationMatrix".
                            Matrix4? correctToOriginMatrix = Matrix4.Identity;
                            currentToPart.SetMeshData_Matrix4("AfterProstheticPlaneRegistrationMatrix",
                                         correctToOriginMatrix);
                        }
                    }

                }

                // The to parts are also flagged as processed and registered, including any not
                // returned by the loop above.
                foreach (ToothPart part in CurrentToParts)
                {
                    part.SetProcessorsUsed(GetType());
                    part.IsUnregistered = false;
                }

                // The inverse world matrix of the first from part whose matrix is valid drives the
                // tilt projection. The loop breaks after that part, and the flag is cleared so the
                // projection runs once per finalize.
                if (GetJaw().TiltProjectRequired == true)
                {
                    foreach (ToothPart part in CurrentFromParts)
                    {
                        Matrix4 matrixToWorld = part.MatrixToWorld;
                        if (!matrixToWorld.isNaN_Or_Infinity &&
                            !matrixToWorld.isZero)
                        {
                            GetJaw().TiltProject(matrixToWorld.Inverse(), "ProstheticPlaneRegistrationProcessor");

                            GetJaw().TiltProjectRequired = false;
                            GetJaw().SetAxisOcclusalAfterTiltProject();
                            break;
                        }
                    }
                }
            }
            else
            {
                throw new ToothProcessorException("m_RegistrationMatrix is invalid");
            }
        }

        public override void UndoAction()
        {
            // The current tilt matrix is copied before the snapshot is restored. After
            // base.UndoAction this copy lets the method measure how far the tilt moved.
            Matrix4 copyCurrentTiltProjectMatrix = GetJaw().TiltProjectMatrix;
            GetJaw().TiltProjectMatrix = _jawTiltProjectMatrixBeforeProcessorStart;

            // Only a present, finite, non-zero snapshot is written back. Otherwise the scene keeps
            // its current view.
            if (_viewMatrixBeforeProcessorStart != null &&
                !_viewMatrixBeforeProcessorStart.Value.isNaN_Or_Infinity &&
                !_viewMatrixBeforeProcessorStart.Value.isZero)
            {
                GetScene().ViewMatrix = _viewMatrixBeforeProcessorStart.Value;
            }

            if (_zoomFactorBeforeProcessorStart != null && 
                !double.IsNaN(_zoomFactorBeforeProcessorStart.Value) &&
                !double.IsInfinity(_zoomFactorBeforeProcessorStart.Value))
            {
                GetScene().ZoomFactor = _zoomFactorBeforeProcessorStart.Value;
            }

            // The base undo may change TiltProjectMatrix again, so the comparison below reads it
            // afresh.
            base.UndoAction();

            Matrix4 tiltProjectCut = GetJaw().TiltProjectMatrix;
            if (!copyCurrentTiltProjectMatrix.isAlmostEqual(tiltProjectCut))
            {
                // The delta is copy⁻¹ × restored tilt. When the two are almost equal this block is
                // skipped entirely. Otherwise markups, DICOM head scans, the cut, custom views and
                // smile design helpers are all moved by the same delta so they stay aligned with
                // the jaw.
                Matrix4 lastTiltProjectCutToOriginal = copyCurrentTiltProjectMatrix.Inverse() * tiltProjectCut;
                if (!lastTiltProjectCutToOriginal.isNaN_Or_Infinity &&
                    !lastTiltProjectCutToOriginal.isZero)
                {
                    GetJaw().MarkupObjectsTransformAllToothRelated(lastTiltProjectCutToOriginal, null);
                    GetJaw().TransformDicomHeadScans(lastTiltProjectCutToOriginal);

                    if (GetJaw().CutViewController != null)
                    {
                        GetJaw().CutViewController.TransformCut(lastTiltProjectCutToOriginal);
                    }

                    if (GetScene() != null)
                    {
                        GetScene().CustomViewsTransformByMatrix(lastTiltProjectCutToOriginal);
                    }

                    GetJaw().SmileDesignHelpersTransformAllToothRelated(lastTiltProjectCutToOriginal, false);
                }

                // Forces the next FinalizeAction to redo the tilt projection.
                GetJaw().TiltProjectRequired = true;
            }
        }

        /// <summary>
        /// Uses the same three-state gating as GetForbiddenParts, here on Module1.acbt. Failure
        /// returns an empty list instead of All.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            {
				if (Module1.acbt == 0)
				{
					Module1.acbt = 1;
					if (!Module1.DongleActivatorCheckSyncT(9, 0))
					{
						Module1.auog();
						return new List<Tooth>();
					}
					Module1.acbt = 2;
				}
				else if (Module1.acbt == 1)
				{
					return new List<Tooth>();
				}
			}

            // A null result is rejected just like false.
            bool? isSupported = ProstheticBiteTemplateChecks.IsProstheticBiteTemplateAndAllowed(tryTeeth, true);
            if (isSupported != true)
            {
                return new List<Tooth>();
            }

            if (!ProstheticBiteTemplateChecks.IsOcclusalPlaneRegistrationSupported(tryTeeth))
            {
                return new List<Tooth>();
            }

            List<Tooth> applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            if (applicableTeeth == null || 
                applicableTeeth.Count == 0)
            {
                return applicableTeeth;
            }

            // Priority starts at 0. It is raised to HighPriority if any input part on a remaining
            // tooth has not yet been processed by this type.
            priority = 0;

            for (int i = 0; i < applicableTeeth.Count; i++)
            {
                Tooth aplicableTooth = applicableTeeth[i];
                List<ToothPart> inputParts = aplicableTooth.GetAllPartsByType(GetInputParts());
                // Teeth with no prosthetic scan are removed. The index steps back so the element
                // shifted into slot i is not skipped.
                if (inputParts.Count == 0)
                {
                    applicableTeeth.RemoveAt(i);
                    i--;
                    continue;
                }
                foreach (ToothPart inputPart in inputParts)
                {
                    if (inputPart.GetProcessorsUsed(this.GetType()) == false)
                    {
                        priority = HighPriority;
                    }
                }
            }

            OcclusalPlaneRegistrationMode? occlusalPlaneRegistrationMode =
                ProstheticBiteTemplateChecks.GetOcclusalPlaneRegistrationMode(applicableTeeth);
            // Without a registration mode no tooth qualifies, even if teeth survived the filtering
            // above.
            if (occlusalPlaneRegistrationMode == null)
            {
                return new List<Tooth>();
            }

            // In overall occlusal-plane mode, priority is forced back to 0 even when unprocessed
            // parts raised it.
            if (occlusalPlaneRegistrationMode.Value == OcclusalPlaneRegistrationMode.OcclusalPlaneOverall)
            {
                priority = 0;
            }

            return applicableTeeth;
        }

        private bool IsUnsegmentedJaw(ToothPart tp)
        {
            return (tp.PartType == ToothPartType.IntraoralScan_1);
        }
    }
}
