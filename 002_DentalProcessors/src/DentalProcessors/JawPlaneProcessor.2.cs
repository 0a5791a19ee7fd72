/*
 * Drives the jaw plane step of implant planning, for one jaw at a time. GetApplicableTeeth passes
 * a one-time gate in Module1, then offers the teeth only in implant planning mode with DICOM data
 * loaded. PrepareAction backs up the current plane and sets the DICOM iso threshold. UndoAction
 * restores that backup, and FinalizeAction tags the jaw's DICOM head scans with the processor
 * type. The m_Backup* fields hold the state shared between these calls. AddSphereToViewer and
 * Add3DArrowToViewer add helper objects to the scene that are not serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using DentalHelperLib;
using DentalData;
using static DentalData.Config;
using DentalBaseDotNet;
using System.Drawing;
using DentalData.ImplantPlanning;


namespace DentalProcessors
{
    /// <summary>
    /// Defines jaw plane for implant planning
    /// </summary>
    public class JawPlaneProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Created in the constructor and released in ReleaseUndoRedoControlInformation. That
        /// method clears the field before disposing, so a second release finds null and does
        /// nothing.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>
        /// While this is true, CreateJawPlaneBackup(false) keeps the stored values, so the plane
        /// captured first survives until UndoAction.
        /// </summary>
        public bool m_BackupCreated; // Whether the backup was already created or not
        /// <summary>
        /// The three backup vectors start as Vec3.NaN. They stay NaN if no implant planning data
        /// existed when the backup was taken.
        /// </summary>
        public Vec3 m_BackupJawPlanePosition;
        public Vec3 m_BackupJawAxisTop;
        public Vec3 m_BackupJawAxisFront;

        public JawPlaneProcessor()
        {
            // Stays true unless the whole try body completes, so a throw during setup disposes the
            // base before propagating.
            bool exceptionErrorOccurred = true;
            try
            {
                ControlTypeName = "DentalProcessorControls.JawPlaneProcessorControl";
                m_UndoRedoControlInformation = new UndoRedoControlInformation();
                m_DongleModuleID = 11;
                MultithreadAction = false;

                m_BackupCreated = false;
                m_BackupJawPlanePosition = Vec3.NaN;
                m_BackupJawAxisTop = Vec3.NaN;
                m_BackupJawAxisFront = Vec3.NaN;

                exceptionErrorOccurred = false;
            }
            finally
            {
                if (exceptionErrorOccurred)
                    base.Dispose(true);
            }
        }

        private void ReleaseUndoRedoControlInformation()
        {
            // Detaches the field before any cleanup, so a repeated or re-entrant call sees null.
            // The backups tied to the information are removed before it is disposed.
            UndoRedoControlInformation urci = m_UndoRedoControlInformation;
            m_UndoRedoControlInformation = null;
            if (urci != null)
            {
                urci.RemoveBackupsAfterUndoRedoControlInformationUsage();
                ((IDisposable)urci).Dispose();
            }
            // Keeps this instance reachable up to this point, so the finalizer cannot run while
            // the calls above are still in progress.
            GC.KeepAlive(this);
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Module1.wna is a gate shared across calls. At 0, it is set to 1 and
            // DongleActivatorCheckSyncT(11, 0) runs. On true it becomes 2. On false, Module1.anit
            // runs and an empty list is returned. While wna is 1, every call returns an empty
            // list.
            if (Module1.wna == 0)
            {
                Module1.wna = 1;
                if (Module1.DongleActivatorCheckSyncT(11, 0) == false)
                {
                    Module1.anit();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                Module1.wna = 2;
            }
            else
            {
                if (Module1.wna == 1)
                {
                    return new List<Tooth>();
                }
            }
            // Requires implant planning mode, at least one tooth from the base, and loaded DICOM
            // data. The first tooth's jaw sets the priority: 0 when its jaw plane is valid,
            // HighPriority when the plane is invalid or the jaw has no planning data yet.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode && teeth.Count != 0 && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
            {
                if (teeth[0].Jaw.ImplantPlanningData != null)
                {
                    CPlane jawPlane = teeth[0].Jaw.ImplantPlanningData.JawPlane;
                    if (jawPlane.IsValid)
                        priority = 0;
                    else
                        priority = HighPriority;
                }
                else
                {
                    priority = HighPriority;
                }
                return teeth;
            }
            else
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }
        }

        public SphereObject AddSphereToViewer(Vec3 center, double radius, Color color, List<ViewerObject> listToAddItemTo, string sphereName)
        {
            // Builds an opaque sphere in the current scene that acts as a mouse collider and is
            // excluded from serialization. A non-null list also receives the sphere so the caller
            // can collect what was created.
            SphereObject sphere = new SphereObject(GetScene(), center, radius, false);
            sphere.ColorAmbient = color;
            sphere.SetColorDiffuseAndSpecular(color);
            sphere.ColorShininess = 1.0;
            sphere.Opacity = 1.0;
            sphere.IsMouseCollider = MouseColliderState.IsMouseCollider;
            sphere.NameShort = sphereName;
            sphere.SerializationDisabled = true;
            if (listToAddItemTo != null)
                listToAddItemTo.Add(sphere);
            GetScene().AddObject(sphere);
            GC.KeepAlive(this);
            return sphere;
        }

        public ArrowObject Add3DArrowToViewer(Vec3 vStart, Vec3 vEnd, Color color, double radius, List<ViewerObject> listToAddItemTo, string arrowName, [MarshalAs(UnmanagedType.U1)] bool hideHead)
        {
            LineSegment lineSegment;
            ArrowObject arrow;
            lineSegment = new LineSegment(vStart, vEnd);
            arrow = new ArrowObject(GetScene(), lineSegment);
            // The body radius is stored as a fraction of the arrow length. For example, radius 0.5
            // on a segment of length 10 gives 0.05.
            Vec3 vDiff = vStart - vEnd;
            arrow.BodyRadiusToLengthRatio = radius / vDiff.Length;
            arrow.DrawStyle3D = DrawStyle3D.PhongShadedSurface;
            arrow.Opacity = 1;
            arrow.SetColorDiffuseAndSpecular(color);
            arrow.ColorAmbient = color;
            arrow.ColorShininess = 1.0;
            arrow.NameShort = arrowName;
            arrow.SerializationDisabled = true;
            // Hiding the head shrinks its length ratio to almost nothing and makes its radius just
            // over the body radius, so the head barely shows. Otherwise the head takes ratio 0.15.
            if (hideHead)
            {
                arrow.BodyHeadLengthRatio = 0.000001;
                arrow.HeadRadiusToBodyRadiusRatio = 1.0000001;
            }
            else
            {
                arrow.BodyHeadLengthRatio = 0.15;
            }
            if (listToAddItemTo != null)
                listToAddItemTo.Add(arrow);
            GetScene().AddObject(arrow);
            GC.KeepAlive(this);
            return arrow;
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            // Does not overwrite, so preparing the step again keeps the plane captured first for
            // UndoAction.
            CreateJawPlaneBackup(false);
            // Prefers the bone reference density and falls back to the air reference. If neither
            // exists, the threshold stays as is and no change notification is sent.
            float? bvalue = DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.bone);
            if (bvalue.HasValue)
            {
                float value = bvalue.Value;
                DicomObject.IsoInnerThreshold = value;
                DicomObject.NotifyParametersChanged();
            }
            else
            {
                float? ovalue = DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.air);
                if (ovalue.HasValue)
                {
                    float m_value = ovalue.Value;
                    DicomObject.IsoInnerThreshold = m_value;
                    DicomObject.NotifyParametersChanged();
                }
            }
            GC.KeepAlive(this);
        }

        public override void FinalizeAction()
        {
            // Uses the runtime type, so a subclass instance records its own type. Without a jaw,
            // nothing is tagged.
            if (GetJaw() != null)
            {
                foreach (DicomScan dicomScan in GetJaw().DicomHeadScans)
                {
                    dicomScan.SetProcessorUsed(this.GetType());
                }
                GC.KeepAlive(this);
            }
        }

        public override void UndoAction()
        {
            // Restores only when the jaw and its planning data exist and a backup was taken.
            // Otherwise the plane is left unchanged.
            if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
            {
                if (m_BackupCreated)
                    RestoreJawPlaneBackup();
            }
            else
            {
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// An existing backup is replaced only when overwriteExistingBackup is true.
        /// m_BackupCreated becomes true even when there is no jaw data to copy, and then the stored
        /// vectors keep their earlier values.
        /// </summary>
        public void CreateJawPlaneBackup([MarshalAs(UnmanagedType.U1)] bool overwriteExistingBackup)
        {
            if (m_BackupCreated == false || overwriteExistingBackup)
            {
                if (GetJaw() != null && GetJaw().ImplantPlanningData != null)
                {
                    Vec3 vBackupJawAxisFront;
                    Vec3 vBackupJawAxisTop;
                    Vec3 vBackupJawPlanePosition = GetJaw().ImplantPlanningData.JawPlanePosition;
                    m_BackupJawPlanePosition = vBackupJawPlanePosition;
                    vBackupJawAxisTop = GetJaw().ImplantPlanningData.JawAxisTop;
                    m_BackupJawAxisTop = vBackupJawAxisTop;
                    vBackupJawAxisFront = GetJaw().ImplantPlanningData.JawAxisFront;
                    m_BackupJawAxisFront = vBackupJawAxisFront;
                }
                m_BackupCreated = true;
            }
        }

        /// <summary>
        /// Writes back the three stored vectors and resets DicomCenter to the center of
        /// DicomObject.BoundingBoxO. GetJaw() and its ImplantPlanningData are dereferenced without
        /// checks, and UndoAction tests both before calling.
        /// </summary>
        public void RestoreJawPlaneBackup()
        {
            GetJaw().ImplantPlanningData.JawPlanePosition = m_BackupJawPlanePosition;
            GetJaw().ImplantPlanningData.JawAxisTop = m_BackupJawAxisTop;
            GetJaw().ImplantPlanningData.JawAxisFront = m_BackupJawAxisFront;
            Vec3 dicomCenter = DicomObject.BoundingBoxO.Center; ;
            GetJaw().ImplantPlanningData.DicomCenter = dicomCenter;
            GC.KeepAlive(this);
        }

        private void DynDestructor()
        {
            ReleaseUndoRedoControlInformation();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Uses the same 0, 1, 2 gate as GetApplicableTeeth, but on Module1.wmq. While the gate
            // is at 1, or after a failed check, every part type is returned as forbidden.
            if (Module1.wmq == 0)
            {
                Module1.wmq = 1;
                if (Module1.DongleActivatorCheckSyncT(11, 0) == false)
                {
                    Module1.anit();
                    ToothPartTypeCollection ret = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return ret;
                }
                Module1.wmq = 2;
            }
            else
            {
                if (Module1.wmq == 1)
                {
                    ToothPartTypeCollection ret1 = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return ret1;
                }
            }
            // Outside implant planning mode, only the prosthetic gum and gingiva parts are
            // forbidden. In implant planning mode, none are.
            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode == false)
            {
                ToothPartTypeCollection ret = new ToothPartTypeCollection(ToothPartType.ProstheticGum, ToothPartType.Gingiva);
                GC.KeepAlive(this);
                return ret;
            }
            else
            {
                ToothPartTypeCollection ret = ToothPartTypeCollection.None;
                GC.KeepAlive(this);
                return ret;
            }
        }

        public override bool IsCriticallyInfluencingOutputData
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
        }

        public override bool? DicomDataIsInputPart
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// These default properties each return a fixed preset or collection named for the jaw
        /// plane processor.
        /// </summary>
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                ImplantPlanningVisualizationPreset ret = ImplantPlanningVisualizationPreset.JawPlaneProcessorVisualizationDefaultPreset;
                GC.KeepAlive(this);
                return ret;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                ToothPartTypeCollection ret = ToothPartTypeCollection.VisibleInJawPlaneProcessor;
                GC.KeepAlive(this);
                return ret;
            }
        }

        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                ViewerObjectVisibilities ret = ViewerObjectVisibilities.JawPlaneProcessorVisibilities;
                GC.KeepAlive(this);
                return ret;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get
            {
                ToothPartTypeCollection ret = ToothPartTypeCollection.MouseColliderInJawPlaneProcessor;
                GC.KeepAlive(this);
                return ret;
            }
        }

        protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                ViewerObjectMouseColliders ret = ViewerObjectMouseColliders.JawPlaneProcessorMouseColliders;
                GC.KeepAlive(this);
                return ret;
            }
        }

        /// <summary>
        /// On explicit disposal, the undo/redo information is released through DynDestructor. On
        /// the finalizer path it is released directly. Both paths end in the base Dispose with the
        /// matching flag, even if the release throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                try
                {
                    DynDestructor();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUndoRedoControlInformation();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
