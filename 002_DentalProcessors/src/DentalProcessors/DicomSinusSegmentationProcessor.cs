/*
 * Runs sinus segmentation in implant planning on DICOM head scans and keeps collision colouring in
 * step with it. GetApplicableTeeth offers the upper teeth only after an activation check, and only
 * when planning data and DICOM objects are loaded and the upper jaw is selected. PrepareAction
 * takes the first head scan, records a baseline checksum on each untouched sinus mesh and backs up
 * accepted collisions. FinalizeAction marks the scans as used, flags meshes whose checksum changed
 * as edited, and recolours parts by collision. UndoAction recolours, restores the collision backup
 * and cleans up. AddBox relies on the scan set by PrepareAction.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalProcessors
{
    public class DicomSinusSegmentationProcessor : DicomSegmentationProcessorBase
    {
        public enum Method
        {
            GAUSS,
            MEDIAN,
            MAX
        }

        /// <summary>
        /// Plain container for segmentation settings. The setter replaces the whole object rather
        /// than copying values into it.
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

            public Vec3 clickPointSecondViewAxial;

            public bool writeDebugFiles;
        }

        DicomSegmentationProcessorParameters m_params = new DicomSegmentationProcessorParameters();
        public DicomSegmentationProcessorParameters Parameters
        {
            get { return m_params; }
            set { m_params = value; }
        }

        public override bool IsAvailableInImplantPlanning
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return true; }
        }
        public override bool? DicomDataIsInputPart
        {
            get { return true; }
        }
        public override List<ImplantPlanningVisualizationPreset> DefaultArrangementPresets
        {
            get { return ImplantPlanningVisualizationPresetSet.MainWindowsPresetButtonsSetForDicomSinusSegmentationProcessor4; }
        }

        public CollisionDetectionService CollisionDetection
        {
            get { return m_collisionDetectionService; }
        }

        public ToothPartTypeCollection CollisionDetectionToothParts
        {
            // Parts tested for collisions: the implant planning collision set minus nerve parts.
            get { return ToothPartTypeCollection.TestForCollisionsInImplantPlanning.Minus(ToothPartTypeCollection.ImplantPlanningNerveToothParts); }
        }

        private DicomScan m_Scan;

        private Vec3 m_Seedpoint;

        private CollisionDetectionService m_collisionDetectionService;

        public DicomSinusSegmentationProcessor()
        {
            ControlTypeName = "DentalProcessorControls.DicomSinusSegmentationProcessorControl";
            // The collision service takes the jaw and scene returned when the processor is
            // constructed.
            m_collisionDetectionService = new CollisionDetectionService(GetJaw(), GetScene(), true, true, false, false);
        }

        public override List<VoxelationObject.VisualizationMode> GetSecondaryViewsVisualizationMode()
        {
            List<VoxelationObject.VisualizationMode> list = new List<VoxelationObject.VisualizationMode>();
            list.Add(VoxelationObject.VisualizationMode.Axial2D);
            list.Add(VoxelationObject.VisualizationMode.MIP_Transparent);
            return list;
        }
        public override List<VoxelationObject.VisualizationMode> GetSecondaryViewsVisualizationModePanoramic()
        {
            List<VoxelationObject.VisualizationMode> list = new List<VoxelationObject.VisualizationMode>();
            list.Add(VoxelationObject.VisualizationMode.SagittalLeft_for_TMJ_cutter);
            list.Add(VoxelationObject.VisualizationMode.MIP_CoronalAxialShaded);
            return list;
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Module1.mxa uses the same latch pattern as in the abutment processor: 0 checks once,
            // a failure leaves 1 and blocks every later call, 2 means success.
            if (Module1.mxa == 0)
            {
                Module1.mxa = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.auog();
                    return new List<Tooth>();
                }
                Module1.mxa = 2;
            }
            else if (Module1.mxa == 1)
            {
                return new List<Tooth>();
            }
            // Only the first base tooth is used to find the jaw; an empty base list yields no
            // teeth.
            if (teeth.Count == 0 || teeth[0].Jaw == null || !teeth[0].Jaw.HasImplantPlanningData || !ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
            {
                return new List<Tooth>();
            }
            Jaw jaw = teeth[0].Jaw;
            if (jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.Lower || jaw.ImplantPlanningData.SelectedJawForPlanning == JawType.None)
            {
                return new List<Tooth>();
            }
            // The following conditions lower priority to 0 but still return the teeth: a
            // segmentation already exists, inspection mode is active, no sinus definition is
            // required, or any head scan was already processed by this type.
            if (jaw.AllPartsOfType(ToothPartType.SinusSegmentation).Count > 0 || jaw.ImplantPlanningData.CurrentInspectionModeState == InspectionModeState.Active)
            {
                priority = 0;
            }
            if (!DentalData.ImplantPlanningData.SinusDefinitionRequired(jaw.UpperTeeth))
            {
                priority = 0;
            }
            foreach (DicomScan scan in jaw.DicomHeadScans)
            {
                if (scan.GetProcessorUsed(GetType()))
                {
                    priority = 0;
                }
            }
            // The result is all upper teeth of the jaw, not the filtered base list.
            return jaw.UpperTeeth;
        }

        public override ToothPartTypeCollection GetModifiedParts()
        {
            return new ToothPartTypeCollection(ToothPartType.SinusSegmentation);
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            InitializeVoxelationDicomSegmentationDataManager();
            Jaw jaw = GetJaw();
            // Indexes the first head scan directly; a null entry skips the checksum baseline, the
            // scan assignment and the collision backup.
            if (jaw.DicomHeadScans[0] == null)
            {
                return;
            }
            foreach (ToothPart part in GetJaw().AllPartsOfType(ToothPartType.SinusSegmentation))
            {
                int? wasManuallyEdited = part.GetMeshData_Int("WasManuelEdited");
                // The baseline is stored once, only for meshes not flagged as edited, so running
                // PrepareAction again keeps the original checksum. The key strings must match
                // those used in FinalizeAction.
                if (wasManuallyEdited.GetValueOrDefault(0) == 0 && part.GetMeshData_String("SinusMeshInitialChecksum") == null)
                {
                    string checksum = ImplantPlanningHelper.GetChecksumOfMesh(part);
                    part.SetMeshData_String("SinusMeshInitialChecksum", checksum);
                }
            }
            m_Scan = jaw.DicomHeadScans[0];
            CollisionDetection.StoreAcceptedCollisionsBackup(GetJaw());
            CollisionDetectionService.UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw(), GetScene(), false);
        }

        /// <summary>
        /// Restores the colour-keeping backup and refreshes sinus and invasive part collisions;
        /// shared by FinalizeAction and UndoAction.
        /// </summary>
        public void Cleanup()
        {
            CollisionDetection.RestoreKeepsOriginalColorEvenOnCollisionBackup();
            CollisionDetection.UpdateSinusSegmentationAndInvasivePartsCollisions(GetJaw(), GetScene());
        }

        public override void FinalizeAction()
        {
            base.FinalizeAction();
            foreach (DicomScan scan in GetJaw().DicomHeadScans)
            {
                // The use count is set to 1 rather than incremented, which later makes
                // GetApplicableTeeth drop this processor's priority to 0.
                scan.SetProcessorUseCount(GetType(), 1);
            }
            Cleanup();
            foreach (ToothPart part in GetJaw().AllPartsOfType(ToothPartType.SinusSegmentation))
            {
                string checksum = ImplantPlanningHelper.GetChecksumOfMesh(part);
                // A mesh without a stored baseline compares unequal to any non-null checksum, so
                // it is flagged as edited.
                if (part.GetMeshData_String("SinusMeshInitialChecksum") != checksum)
                {
                    part.SetMeshData_Int("WasManuelEdited", 1);
                }
            }
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(CollisionDetectionToothParts, GetJaw(), GetScene());
        }

        public override void UndoAction()
        {
            base.UndoAction();
            CollisionDetectionService.RunCollisionDetectionAndColorToothPartsAccordingly(CollisionDetectionToothParts, GetJaw(), GetScene());
            // The accepted collisions saved in PrepareAction are restored after recolouring and
            // before Cleanup.
            CollisionDetection.RestoreAcceptedCollisionsBackup();
            Cleanup();
        }

        /// <summary>
        /// The box is given in scan space and moved to world space with m_Scan's matrix, so
        /// PrepareAction must have set m_Scan. The box is excluded from serialization.
        /// </summary>
        public void AddBox(OBox3 box)
        {
            BoxObject boxObject = new BoxObject(GetScene());
            boxObject.SerializationDisabled = true;
            boxObject.SetColorDiffuseAndSpecular(Color.Green);
            boxObject.Wireframe = true;
            boxObject.NameShort = "ROI";
            boxObject.LineThickness = 2.0;
            boxObject.DrawStyle3D = DrawStyle3D.Lines;
            boxObject.IsAddedToViewer = false;
            boxObject.Box = box;
            boxObject.Transform(m_Scan.MatrixToWorld);
            GetScene().AddObject(boxObject);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasValidSegmentationMesh()
        {
            return GetJaw().AllPartsOfType(ToothPartType.SinusSegmentation).Count > 0;
        }

        /// <summary>
        /// Asks the base segmentation state, unlike HasValidSegmentationMesh, which counts sinus
        /// parts on the jaw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasTemporarySegmentation()
        {
            return HasSegmentation();
        }

        public override void SetCriticalColorTheme(DicomScan dicomScan)
        {
            // Sinus voxels get the configured colour; the other two scheme colours are
            // transparent.
            Color transparent = Color.Transparent;
            Color color = DentalData.Config.ColorParams.GetColor("Dicom.SinusSegmentation.Color");
            dicomScan.SetCriticalColorScheme(color, transparent, transparent);
        }
    }
}
