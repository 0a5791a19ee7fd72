/*
 * Runs the jaw-plane step. GetApplicableTeeth offers it when licensed, in planning mode, with
 * teeth and loaded DICOM data, at high priority until a valid jaw plane exists. PrepareAction
 * saves the plane position and its top and front axes once, and sets the scan's inner iso
 * threshold from its density references. UndoAction writes that saved plane back. Helper methods
 * add display-only spheres and arrows to the scene. GetForbiddenParts applies its own licence gate
 * and forbids every part type while that gate is failed or pending.
 */
using System;
using System.Collections.Generic;
using DentalData;
using static DentalData.ImplantPlanning;
using DentalHelperLib;
using System.Drawing;
using DentalBaseDotNet;

namespace DentalProcessors
{
    public class JawPlaneProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Created in the constructor and released in DisposeImplementation.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;
        
        #region Backup

        /// <summary>
        /// True once CreateJawPlaneBackup has run. UndoAction restores only when it is set, and
        /// later backups are skipped unless overwriting is requested.
        /// </summary>
        public bool m_BackupCreated;

        /// <summary>
        /// NaN until a backup copies real values from the jaw's planning data.
        /// </summary>
        public Vec3 m_BackupJawPlanePosition;
        public Vec3 m_BackupJawAxisTop;
        public Vec3 m_BackupJawAxisFront;

        #endregion

        #region Prozessor Methoden

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public JawPlaneProcessor()
            : base()
        {
            this.ControlTypeName = "DentalProcessorControls.JawPlaneProcessorControl";
            m_UndoRedoControlInformation = new UndoRedoControlInformation();

            m_DongleModuleID = 11;
            this.MultithreadAction = false;

            #region Backups

            m_BackupCreated = false;
            m_BackupJawPlanePosition = Vec3.NaN;
            m_BackupJawAxisTop = Vec3.NaN;
            m_BackupJawAxisFront = Vec3.NaN;

            #endregion
        }

        /// <summary>
        /// Both paths end in DisposeImplementation (the disposing path through AlternativeDispose),
        /// and the finally blocks still dispose the base class if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.AlternativeDispose();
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
                    this.DisposeImplementation();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeImplementation()
        {
            // The field is nulled before the old object is cleaned up, so a second Dispose finds
            // null and skips this. Backups are removed before the object itself is disposed.
            UndoRedoControlInformation l_UndoRedoControlInformationObject = m_UndoRedoControlInformation;
            m_UndoRedoControlInformation = null;
            if (l_UndoRedoControlInformationObject != null)
            {
                l_UndoRedoControlInformationObject.RemoveBackupsAfterUndoRedoControlInformationUsage();
                l_UndoRedoControlInformationObject.Dispose();
            }
            GC.KeepAlive(this);
        }

        private void AlternativeDispose()
        {
            this.DisposeImplementation();
        }

        #endregion

        #region ================================ Configure ProcessorBase

        /// <summary>
        /// Returns an empty list when the licence gate fails or is pending, planning mode is off,
        /// there are no teeth, or no DICOM object is loaded. Otherwise it returns the base result,
        /// with priority set from the state of the jaw plane.
        /// </summary>
        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            List<Tooth> l_TeethToProcess = base.GetApplicableTeeth(tryTeeth, ref priority);

            #region dongle control

            // Module1.nug uses the same three-state scheme as other gates: 0 unchecked, 1 started
            // and not passed, 2 passed. Because the flag is set to 1 before the check, a failure
            // blocks all later calls.
            if (Module1.nug == 0)
            {
                    Module1.nug = 1;
                    if (!Module1.DongleActivatorCheckSyncT(11, 0))
                    {
                        Module1.auog();
                        GC.KeepAlive(this);
                        return new List<Tooth>();
                    }
                    Module1.nug = 2;
            }
            else if (Module1.nug == 1)
            {
                return new List<Tooth>();
            }

            #endregion

            if (Config.ApplicationSettings.ImplantPlanningMode == false)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (l_TeethToProcess.Count == 0)
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            if (!ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
            {
                GC.KeepAlive(this);
                return new List<Tooth>();
            }

            // Priority stays high while there is no planning data or the plane is invalid, and
            // drops to 0 once a valid plane exists. Only the first tooth's jaw is consulted.
            if (l_TeethToProcess[0].Jaw.ImplantPlanningData == null)
            { 
                priority = HighPriority;
            }
            else
            {
                CPlane l_JawPlane = l_TeethToProcess[0].Jaw.ImplantPlanningData.JawPlane;
                if (l_JawPlane.IsValid)
                {
                    priority = 0;
                }
                else
                {
                    priority = HighPriority;
                }
            }
            GC.KeepAlive(this);
            return l_TeethToProcess;
            
        }
        #endregion

        #region Hilfe-Methoden

        /// <summary>
        /// Fügt einen Vec3 als Sphere dem Viewer hinzu.
        /// </summary>
        /// <param name="center">Vektor für den Mittelpunkt der Sphäre.</param>
        /// <param name="radius">Radius der Sphere.</param>
        /// <param name="color">Farbe der Sphere.</param>
        /// <param name="listToAddItemTo">Liste für den Fall, daß die Sphere auch dort hinzugefügt werden soll.</param>
        public SphereObject AddSphereToViewer(Vec3 center, double radius, Color color, List<ViewerObject> listToAddItemTo)
        {
            // The sphere is clickable but excluded from serialization and context menus. It is
            // always added to the scene, and also to the caller's list when one is given.
            SphereObject sphereObject = new SphereObject(this.GetScene(), center, radius, false);
            sphereObject.ColorAmbient = color;
            sphereObject.SetColorDiffuseAndSpecular(color);
            sphereObject.ColorShininess = 1.0;
            sphereObject.Opacity = 1.0;
            sphereObject.IsMouseCollider = MouseColliderState.CreateDefaultMouseClickCollision; 
            sphereObject.SerializationDisabled = true;
            sphereObject.DontCreateContextMenuEntry = true;
            if (listToAddItemTo != null)
            {
                listToAddItemTo.Add(sphereObject);
            }

            this.GetScene().AddObject(sphereObject);

            GC.KeepAlive(this);
            return sphereObject;
        }

        /// <summary>
        /// Fügt ein ArrowObject an die gegebenen Vektorpositionen in den Viewer ein 
        /// </summary>
        /// <param name="color">Color of the Arrow</param>
        /// <param name="radius">Radius of the Arrow</param>
        /// <param name="listToAddItemTo">Liste für den Fall, daß der Pfeil auch dort hinzugefügt werden soll.</param>
        /// <param name="hideHead">Soll der pfeilkopf nicht angezeigt werden?</param>
        public ArrowObject Add3DArrowToViewer(Vec3 vStart, Vec3 vEnd, Color color, double radius, List<ViewerObject> listToAddItemTo, bool hideHead)
        {
            // Builds an opaque arrow between two points with the same scene, list and
            // serialization handling as AddSphereToViewer.
            LineSegment l_LineSegment = new LineSegment(vStart, vEnd);

            ArrowObject l_newArrow = new ArrowObject(this.GetScene(), l_LineSegment);

            Vec3 l_vec = vStart - vEnd;
            // The body radius is stored relative to length: radius 0.5 on a 10-unit arrow gives
            // 0.05. Equal start and end give length 0, which makes the ratio infinite or NaN.
            l_newArrow.BodyRadiusToLengthRatio = radius / l_vec.Length;

            l_newArrow.DrawStyle3D = DrawStyle3D.Opaque3D;
            l_newArrow.Opacity = 1.0;
            l_newArrow.SetColorDiffuseAndSpecular(color);
            l_newArrow.ColorAmbient = color;
            l_newArrow.ColorShininess = 1.0;
            l_newArrow.SerializationDisabled = true;
            l_newArrow.DontCreateContextMenuEntry = true;
           
            // A hidden head is shrunk to a near-zero length, with a head radius just above the
            // body radius, so only the shaft remains visible.
            if (hideHead)
            {
                l_newArrow.BodyHeadLengthRatio = 0.000001;
                l_newArrow.HeadRadiusToBodyRadiusRatio = 1.0 + 1e-7;
            }
            else
            {
                l_newArrow.BodyHeadLengthRatio = 0.15;
            }

            if (listToAddItemTo != null)
            {
                listToAddItemTo.Add(l_newArrow);
            }

            this.GetScene().AddObject(l_newArrow);

            GC.KeepAlive(this);
            return l_newArrow;
        }

        #endregion

        #region ================================ Configure ProcessorBase

        /// <summary>
        /// Takes the plane backup without overwriting an earlier one, so undo returns to the plane
        /// as it was at the first preparation. It then sets the inner iso threshold to the scan's
        /// mid density reference in HU, falling back to the low one. If neither exists the
        /// threshold is left unchanged.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();

            #region Backups
            this.CreateJawPlaneBackup(false);
            #endregion

            System.Nullable<float> l_midDensity_Hu = this.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.Hu_mid);
            if (l_midDensity_Hu != null)
            {
                // Each threshold change is followed by NotifyParametersChanged.
                this.DicomObject.IsoInnerThreshold = (float)l_midDensity_Hu;
                this.DicomObject.NotifyParametersChanged();
            }
            else
            {
                System.Nullable<float> l_innerThreshold_Hu = this.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.Hu_low);
                if (l_innerThreshold_Hu != null)
                {
                    this.DicomObject.IsoInnerThreshold = (float)l_innerThreshold_Hu;
                    this.DicomObject.NotifyParametersChanged();

                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Marks every head scan of the jaw as used by this processor type; it does nothing without
        /// a jaw.
        /// </summary>
        public override void FinalizeAction()
        {
            Jaw l_Jaw = this.GetJaw();
            if (l_Jaw != null)
            { 
                foreach (DicomScan l_CurrentScan in l_Jaw.DicomHeadScans)
                {
                    l_CurrentScan.SetProcessorUsed(this.GetType());
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns early without a jaw or planning data, and otherwise restores only when a backup
        /// exists. It does not call base.UndoAction.
        /// </summary>
        public override void UndoAction() // virtual
        {
            Jaw l_processorJaw = this.GetJaw();
            if ((l_processorJaw == null) || (l_processorJaw.ImplantPlanningData == null))
            {
                GC.KeepAlive(this);
                return;
            }

            JawPlaneProcessor l_processorObject = this;
                        
            if (l_processorObject.m_BackupCreated == true)
            {
                l_processorObject.RestoreJawPlaneBackup();
            }
        }

        #endregion

        #region public Methoden

        /// <summary>
        /// Copies the front axis, top axis and plane position from the jaw's planning data. It
        /// skips when a backup exists and overwriteExistingBackup is false.
        /// </summary>
        public void CreateJawPlaneBackup(bool overwriteExistingBackup)
        {
            if ((m_BackupCreated == false) || (overwriteExistingBackup == true))
            {
                if ((this.GetJaw() != null) && (this.GetJaw().ImplantPlanningData != null))
                {
                    Vec3 JawAxisFront_Backup = this.GetJaw().ImplantPlanningData.JawAxisFront;
                    this.m_BackupJawAxisFront = JawAxisFront_Backup;
                    Vec3 JawAxisTop_Backup = this.GetJaw().ImplantPlanningData.JawAxisTop;
                    this.m_BackupJawAxisTop = JawAxisTop_Backup;
                    Vec3 JawPlanePosition_Backup = this.GetJaw().ImplantPlanningData.JawPlanePosition;
                    this.m_BackupJawPlanePosition = JawPlanePosition_Backup;
                }
                // Set even when no jaw data was copied, in which case the stored vectors keep
                // their earlier values, or NaN if none were ever taken.
                this.m_BackupCreated = true;
            }
        }

        /// <summary>
        /// Writes the position and both axes back and recentres DicomCenter on the scan's
        /// bounding-box centre. It expects a jaw with planning data, which UndoAction checks before
        /// calling.
        /// </summary>
        public void RestoreJawPlaneBackup()
        {
            this.GetJaw().ImplantPlanningData.JawPlanePosition = m_BackupJawPlanePosition;
            this.GetJaw().ImplantPlanningData.JawAxisTop = m_BackupJawAxisTop;
            this.GetJaw().ImplantPlanningData.JawAxisFront = m_BackupJawAxisFront;

            this.GetJaw().ImplantPlanningData.DicomCenter = this.DicomObject.BoundingBoxO.Center;

            GC.KeepAlive(this);
        }

        #endregion

        #region Zusätzliche Festlegungen

        /// <summary>
        /// Forbids every part type while its gate flag Module1.nri is failed or pending, using the
        /// same three-state scheme as GetApplicableTeeth. Outside planning mode only the upper and
        /// lower gum are forbidden; in planning mode nothing is.
        /// </summary>
        public override ToothPartTypeCollection GetForbiddenParts()
        {
            #region dongle control

            if (Module1.nri == 0)
            {
                    Module1.nri = 1;
                    if (!Module1.DongleActivatorCheckSyncT(11, 0))
                    {
                        Module1.auog();
                        ToothPartTypeCollection l_patTypes_item = ToothPartTypeCollection.All;
                        GC.KeepAlive(this);
                        return l_patTypes_item;
                    }
                    Module1.nri = 2;
            }
            else if (Module1.nri == 1)
            {
                ToothPartTypeCollection l_patTypes_item1 = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return l_patTypes_item1;
            }

            #endregion

            if (!Config.ApplicationSettings.ImplantPlanningMode)
            {
                ToothPartTypeCollection l_patTypes_item2 = new ToothPartTypeCollection(ToothPartType.UpperGum, ToothPartType.LowerGum);
                GC.KeepAlive(this);
                return l_patTypes_item2;
            }
            ToothPartTypeCollection l_patTypes_item3 = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return l_patTypes_item3;
        }

        #endregion

        #region Eigenschaften

        /// <summary>
        /// This step is reported as not critically influencing output data.
        /// </summary>
        public override bool IsCriticallyInfluencingOutputData
        {
            get { return false; }
        }

        public override bool? DicomDataIsInputPart
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Each default below returns a fixed collection specific to this step.
        /// </summary>
        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get 
            {
                ImplantPlanningVisualizationPreset l_preset = ImplantPlanningVisualizationPreset.JawPlaneProcessorVisualizationDefaultPreset;
                GC.KeepAlive(this);
                return l_preset;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartVisibilities 
        {
            get 
            {
                ToothPartTypeCollection l_types = ToothPartTypeCollection.VisibleInJawPlaneProcessor;
                GC.KeepAlive(this);
                return l_types;
            }
        }

        protected override ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                ViewerObjectVisibilities l_vis = ViewerObjectVisibilities.JawPlaneProcessorVisibilities;
                GC.KeepAlive(this);
                return l_vis;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get 
            {
                ToothPartTypeCollection l_types = ToothPartTypeCollection.MouseColliderInJawPlaneProcessor;
                GC.KeepAlive(this);
                return l_types;
            }
        }

        protected override ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                ViewerObjectMouseColliders l_cols = ViewerObjectMouseColliders.JawPlaneProcessorMouseColliders;
                GC.KeepAlive(this);
                return l_cols;
            }
        }
        #endregion
    }
}
