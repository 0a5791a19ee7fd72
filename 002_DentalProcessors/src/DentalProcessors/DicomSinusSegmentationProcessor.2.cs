/*
 * Drives sinus segmentation on a DICOM head scan inside implant planning: it decides which teeth
 * it applies to, keeps the segmentation parameters and the scan's original display settings, and
 * puts those settings back when the session ends. GetApplicableTeeth first passes a one-time
 * license check. It then offers the upper teeth only when planning data and loaded DICOM objects
 * exist and the planning selection is neither Lower nor Both. FinalizeAction and UndoAction both
 * end through Cleanup. Cleanup writes the saved m_OriginalDicomParams back to the scan and to
 * every open planning view, then clears the segmentation and refreshes collisions.
 * CreateSegmentation and AddBox both work on the scan held in m_Scan.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using DentalBase;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
#nullable enable
// ReSharper disable InconsistentNaming

namespace DentalProcessors
{
    public partial class DicomSinusSegmentationProcessor : IProcessor
    {
        /// <summary>
        /// Explicit values keep each filter choice tied to a fixed integer.
        /// </summary>
        public enum Method
        {
            GAUSS = 0,
            MEDIAN = 1,
            MAX = 2
        }

        /// <summary>
        /// Plain mutable data read when CreateSegmentation runs. The same instance is handed out by
        /// the Parameters property, so edits to its fields apply to later runs.
        /// </summary>
        public class DicomSegmentationProcessorParameters
        {
            public int m_LThreshold;
            public int m_UThreshold;
            public float m_GaussSigma;
            public int m_MorphErosion;
            public int m_MorphDilatation;
            public Method m_Method;
            public OBox3 m_Box;
            public int gradientMagnitudeThreshold;

            public Vec3 seedPoint;
            // Test clickpoint for second view in
            // movement test mode
            public Vec3 clickPointSecondViewAxial;

            public float marchingCubesThreshold;
            public bool writeDebugFiles;
        }
        private DicomScan m_Scan;
        private DicomSegmentationProcessorParameters m_params;

        /// <summary>
        /// Snapshot of the scan's display settings that Cleanup writes back. densityRef is
        /// nullable, so a missing reference value can be told apart from a saved one.
        /// </summary>
        public class DicomScanParamters
        {
            public float solidValue;
            public float solidWidth;
            public Color criticalRed;
            public Color criticalYellow;
            public Color criticalGreen;
            public Color XRayHighlightColorBlack;
            public Color XRayHighlightColorGrey;
            public Color XRayHighlightColorWhite;
            public VoxelationObject.VisualizationMode previousVisualizationMode;
            public float? densityRef;
            public bool stippleAlpha;
        };
        DicomScanParamters m_OriginalDicomParams;
        private bool m_IsSolidCriticalModeEnabled;

        private Vec3 m_Seedpoint;

        /// <summary>
        /// Static, so all instances share it: 0 means not checked yet, 1 means a check started and
        /// has not passed, and 2 means it passed.
        /// </summary>
        private static int s_LicenseCheckState;


        public DicomSinusSegmentationProcessor()
        {
            // If any initialisation step throws, the partly built object is disposed before the
            // exception propagates.
            try
            {
                ControlTypeName = "DentalProcessorControls.DicomSinusSegmentationProcessorControl";

                m_params = new DicomSegmentationProcessorParameters();
                m_OriginalDicomParams = new DicomScanParamters();
                m_IsSolidCriticalModeEnabled = false;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public DicomSegmentationProcessorParameters Parameters
        {
            get { return m_params; }
            set { m_params = value; }
        }

        public override bool IsAvailableInImplantPlanning
        {
            get { return true; }
        }

        public override bool? DicomDataIsInputPart
        {
            get { return true; }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> retVal = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Only the first call runs the dongle check. The state moves to 1 before checking, so
            // a failed check leaves it at 1 and every later call returns an empty list without
            // checking again.
            if (s_LicenseCheckState == 0)
            {
                s_LicenseCheckState = 1;
                if (!DongleActivator.DongleActivatorCheckSyncT(11, 0))
                {
                    DongleActivator.OnLicenseCheckFailed();
                    return new List<Tooth>();
                }
                s_LicenseCheckState = 2;
            }
            else if (s_LicenseCheckState == 1)
            {
                return new List<Tooth>();
            }
            if (retVal.Count > 0)
            {
                if (retVal[0].Jaw != null)
                {
                    if (retVal[0].Jaw.HasImplantPlanningData && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
                    {
                        Jaw jaw = retVal[0].Jaw;

                        // Applies only when the planning selection is neither Lower nor Both.
                        if (jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Lower && jaw.ImplantPlanningData.SelectedJawForPlanning != JawType.Both)
                        {
                            // Filter handling
                            if ((jaw.AllPartsOfType(ToothPartType.SinusSegmentationMesh).Count > 0) || jaw.ImplantPlanningData.CurrentInspectionModeState == InspectionModeState.SinusDefinition)
                            {
                                // Priority drops to 0 when a sinus mesh already exists or sinus
                                // definition mode is active. The later checks can also set it to
                                // 0, but none of them raises it.
                                priority = 0;
                            }

                            // If no sinus definition is required we disable the filter
                            if (!ImplantPlanningData.SinusDefinitionRequired(jaw.UpperTeeth))
                            {
                                priority = 0;
                            }

                            foreach (DicomScan dicomHeadScan in jaw.DicomHeadScans)
                            {
                                // A head scan that reports this processor type as used also drops
                                // priority to 0.
                                if (dicomHeadScan.GetProcessorUsed(GetType()))
                                {
                                    priority = 0;
                                }
                            }

                            // Returns all upper teeth of the jaw, not the filtered retVal list.
                            return jaw.UpperTeeth;
                        }
                    }
                }
            }

            // Any failed precondition yields an empty list rather than null.
            return new List<Tooth>();
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.SinusSegmentationMesh);
        }

        public void Cleanup()
        {
            // With no scan attached, restoring is skipped, but the segmentation is still cleared
            // and collisions are still refreshed.
            if (m_Scan != null)
            {
                m_Scan.SolidHighlightValue = m_OriginalDicomParams.solidValue;
                m_Scan.SolidHighlightWidth = m_OriginalDicomParams.solidWidth;
                m_Scan.StippleAlpha = m_OriginalDicomParams.stippleAlpha;
                m_Scan.SetCriticalColorScheme(m_OriginalDicomParams.criticalRed, m_OriginalDicomParams.criticalYellow, m_OriginalDicomParams.criticalGreen);
                m_Scan.SetXRayHighlightColorScheme(m_OriginalDicomParams.XRayHighlightColorBlack, m_OriginalDicomParams.XRayHighlightColorGrey, m_OriginalDicomParams.XRayHighlightColorWhite);
                // Null means no reference value was saved, so the scan keeps its current one.
                if (m_OriginalDicomParams.densityRef != null)
                {
                    m_Scan.SetDensityReferenceValue(VoxelationObject.density_t.DENSITY_REF_HSV_MAX, m_OriginalDicomParams.densityRef);
                }

                ImplantPlanningProcessorBase.ResetAndRestoreDicomVisualizationModeProperties(m_Scan, m_OriginalDicomParams.previousVisualizationMode);

                // Each open planning view goes back to DICOM-only solid critical mode and its
                // default modes, gets the saved colour schemes and is redrawn.
                foreach (ImplantPlanningView ipv in ImplantPlanningHelper.OpenedImplantPlanningViews)
                {
                    ipv.SetSolidCriticalMode(ImplantPlanningView.SolidCriticalMode.SolidCriticalModeDicomOnly);
                    ipv.SetDefaultVisualizationModes();
                    ipv.DicomObject.SetCriticalColorScheme(m_OriginalDicomParams.criticalRed, m_OriginalDicomParams.criticalYellow, m_OriginalDicomParams.criticalGreen);
                    ipv.DicomObject.SetXRayHighlightColorScheme(m_OriginalDicomParams.XRayHighlightColorBlack, m_OriginalDicomParams.XRayHighlightColorGrey, m_OriginalDicomParams.XRayHighlightColorWhite);
                    ipv.UpdateView(true);
                }
            }

            ClearSegmentation();

            // Must occur after cleanup to prevent from triggering another recursive call of
            // DetectCollisions
            ImplantPositioningProcessor.UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw());
        }

        public override void FinalizeAction()
        {
            // Marks each head scan as processed by this type before Cleanup runs.
            foreach (DicomScan scan in GetJaw().DicomHeadScans)
            {
                scan.SetProcessorUseCount(GetType(), 1);
            }
            Cleanup();

            foreach(ToothPart tp in GetJaw().AllPartsOfType(ToothPartType.SinusSegmentationMesh))
            {
                // Only meshes that carry freeform information get the manual-edit flag, stored as
                // integer mesh data with the value 1.
                if (tp.HasFreeformObjectInformation())
                {
                    int? v = 1;
                    tp.SetMeshData_Int("WasManuelEdited", v);
                }
            }

            Jaw jaw = GetJaw();
            // Collision colouring runs last, after Cleanup has cleared the segmentation state.
            ImplantPositioningProcessor.RunCollisionDetectionAndColorToothPartsAccordingly(ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
        }

        public override void UndoAction()
        {
            // The base undo runs first. Collisions are then recomputed, the saved sinus collision
            // backup is restored, and the scan settings are reset last through Cleanup.
            base.UndoAction();

            Jaw jaw = GetJaw();
            ImplantPositioningProcessor.RunCollisionDetectionAndColorToothPartsAccordingly(
                ToothPartTypeCollection.TestForCollisionsInImplantPlanning, jaw);
            
            ImplantPositioningProcessor.RestoreSinusCollisionsBackup();

            Cleanup();
        }

        public void SetVisualizationModes(ImplantPlanningView ipv)
        {
            List<VoxelationObject.VisualizationMode> visualizationModes = new();
            // Panoramic views get the pano variants of the solid and stipple critical modes; all
            // other views get the 2D variants.
            if (ipv.IsPanoramic)
            {
                visualizationModes.Add(VoxelationObject.VisualizationMode.CriticalSolidPano);
                visualizationModes.Add(VoxelationObject.VisualizationMode.CriticalStipplePano);
            }
            else
            {
                visualizationModes.Add(VoxelationObject.VisualizationMode.CriticalSolid2D);
                visualizationModes.Add(VoxelationObject.VisualizationMode.CriticalStipple2D);
            }

            ipv.SetSolidCriticalMode(ImplantPlanningView.SolidCriticalMode.SolidCriticalModeOn);
            ipv.SetVisualizationModes(visualizationModes);
        }

        public void CreateSegmentation()
        {
            // Uses the stored scan with the current Parameters object, so changes made through
            // that property take effect on the next run.
            CreateSegmentation(m_Scan, m_params);
        }

        public static unsafe double CalculateMeanSquaredError(VoxelationSegmentation* segmentation)
        {
            // A null pointer returns -1 instead of a value from the segmentation.
            if (segmentation != null)
            {
                return segmentation->AverageGradientUnderSize();
            }

            return -1;
        }

        public void AddBox(OBox3 box)
        {
            BoxObject newRoi = new BoxObject(GetScene());
            // The ROI box is for display only: it is not serialised, and it is added to the scene
            // but not to the viewer.
            newRoi.SerializationDisabled = true;
            Color color = Color.Green;
            newRoi.SetColorDiffuseAndSpecular(color);
            newRoi.Wireframe = true;
            newRoi.NameShort = "ROI";
            newRoi.LineThickness = 2;
            newRoi.DrawStyle3D = DrawStyle3D.LinesOnly;
            newRoi.IsAddedToViewer = false;

            // The box is given in scan coordinates and moved into world space by the scan's
            // matrix, so m_Scan must be set before this is called.
            newRoi.Box = box;
            Matrix4 worldMatrix = m_Scan.MatrixToWorld;
            newRoi.Transform(worldMatrix);
            GetScene().AddObject(newRoi);
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns true if the passed jaw has one or more valid sinus
        /// segmentation meshes
        /// </summary>
        /// <returns></returns>
        //////////////////////////////////////////////////////////////////////////
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasValidSegmentationMesh()
        {
            // Counts meshes across the whole jaw, and any count above zero is treated as valid.
            // The result is marshalled as a one-byte bool.
            bool retVal = (GetJaw().AllPartsOfType(ToothPartType.SinusSegmentationMesh).Count > 0);
            return retVal;
        }
        //////////////////////////////////////////////////////////////////////////

        public bool IsSolidCriticalModeEnabled()
        {
            return m_IsSolidCriticalModeEnabled;
        }
    }
}
