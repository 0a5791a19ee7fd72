/*
 * Runs the jaw ridge definition step of implant planning, in which the jaw ridge spline and the
 * jaw plane are edited over loaded DICOM data. GetApplicableTeeth and GetForbiddenParts first pass
 * a license check whose result is kept in static state on Module1, then decide whether the step is
 * offered and with what priority. PrepareAction sets the viewer threshold and takes one-time
 * backups of the spline control points and the jaw plane vectors. UndoAction restores those
 * backups, ShutDownImplantProcessor resets viewer settings, and disposal releases the spline
 * backup.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalProcessors
{
    public class JawRidgeDefinitionProcessor : ImplantPlanningProcessorBase
    {
        /// <summary>
        /// Undo/redo state handed to this processor; it is created in the constructor and is not
        /// read elsewhere in this class.
        /// </summary>
        public UndoRedoControlInformation m_UndoRedoControlInformation;

        /// <summary>
        /// Set by the first StoreSplineCurveBackup call, even when no spline existed; later
        /// non-overwriting calls are then skipped.
        /// </summary>
        public bool _BackupCreated;

        /// <summary>
        /// Control points of the jaw ridge spline captured by StoreSplineCurveBackup; null means no
        /// spline existed when the backup was taken, or no backup is held.
        /// </summary>
        private List<Vec3> _splineBackup;

        /// <summary>
        /// Zoom lock disposed and cleared in ShutDownImplantProcessor.
        /// </summary>
        private DentalBaseDotNet.Viewer.SuppressUserZoomLock m_zoomLock;

        private Vec3 _jawPlanePositionBackup;

        private Vec3 _jawAxisTopBackup;

        private Vec3 _jawAxisFrontBackup;

        /// <summary>
        /// Set only once jaw plane position and axes were actually read from ImplantPlanningData,
        /// unlike _BackupCreated, which is set before any data is checked.
        /// </summary>
        private bool _isJawPlaneBackupCreated;

        public JawRidgeDefinitionProcessor()
        {
            var constructed = false;
            // If any initialization step throws, constructed stays false and the finally block
            // disposes the base before the exception propagates.
            try
            {
                this.ControlTypeName = "DentalProcessorControls.JawRidgeDefinitionProcessorControl";
                base.m_DongleModuleID = 0xb;
                base.MultithreadAction = false;
                this.m_UndoRedoControlInformation = new UndoRedoControlInformation();
                this._BackupCreated = false;
                this._splineBackup = null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    base.Dispose(true);
                }
            }
        }

        public override List<Tooth> GetApplicableTeeth(List<Tooth> tryTeeth, ref int priority)
        {
            var teeth = base.GetApplicableTeeth(tryTeeth, ref priority);
            // Static license check state shared by every instance: 0 means not yet checked, 1
            // means a check was started or failed, and 2 means it passed. Because 1 is written
            // before the check runs, a failed check leaves 1 and later calls return an empty list
            // without checking again.
            if (Module1.ApplicableTeethLicenseCheckState == 0)
            {
                Module1.ApplicableTeethLicenseCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.HandleLicenseCheckFailure();
                    GC.KeepAlive(this);
                    return new List<Tooth>();
                }
                else
                {
                    Module1.ApplicableTeethLicenseCheckState = 2;
                }
            }
            else if (Module1.ApplicableTeethLicenseCheckState == 1)
            {
                return new List<Tooth>();
            }
            // Offers the step only when the first tooth's jaw has planning data, a valid jaw
            // plane, implant planning mode on and DICOM objects loaded.
            if ((teeth.Count > 0) && (teeth[0].Jaw.ImplantPlanningData != null))
            {
                var jawPlane = teeth[0].Jaw.ImplantPlanningData.JawPlane;
                if (jawPlane.IsValid && ApplicationSettings.ImplantPlanningMode && ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
                {
                    var isSpline = false;
                    foreach (var tooth in teeth)
                    {
                        // Teeth with a real implant (not Graft, not None) mark the spline as
                        // needed.
                        if (tooth.ImplantType != ImplantType.Graft && tooth.ImplantType != ImplantType.None)
                        {
                            if (!ApplicationSettings.ImplantPlanningMode)
                            {
                                var buttonPart = tooth[ToothPartType.Button];
                                if ((buttonPart != null) && !buttonPart.GetProcessorsUsed(typeof(ImplantPositioningProcessor)))
                                {
                                    GC.KeepAlive(this);
                                    return new List<Tooth>();
                                }
                            }
                            isSpline = true;
                        }
                    }
                    if (isSpline || ApplicationSettings.ImplantPlanningMode)
                    {
                        // With no spline yet, the step is requested at high priority. Once a
                        // spline exists, priority drops to 0, and the step is hidden while
                        // inspection mode is on.
                        if (teeth[0].Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve == null)
                        {
                            priority = base.HighPriority;
                        }
                        else
                        {
                            if (base.GetCurrentInspectionModeState(teeth[0].Jaw) == InspectionModeState.InspectModeOn)
                            {
                                GC.KeepAlive(this);
                                return new List<Tooth>();
                            }
                            priority = 0;
                        }
                        return teeth;
                    }
                }
            }
            GC.KeepAlive(this);
            return new List<Tooth>();
        }

        public override void PrepareAction()
        {
            base.PrepareAction();
            // The preset is chosen by DefaultVisualizationPreset, which depends on the current
            // inspection mode.
            ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = this.DefaultVisualizationPreset;
            if (base.DicomObject != null)
            {
                // When the scan has a soft tissue reference density, it becomes the inner iso
                // threshold, and listeners are notified so the view picks up the change.
                var softTissueDensity = base.DicomObject.GetDensityReferenceValue(VoxelationObject.density_t.softTissue);
                if (softTissueDensity != null)
                {
                    var dicomObject = base.DicomObject;
                    var threshold = (float)softTissueDensity;
                    dicomObject.IsoInnerThreshold = threshold;
                    base.DicomObject.NotifyParametersChanged();
                }
            }
            // Passing false keeps an existing backup, so the undo state is the one captured at the
            // first preparation, not at later ones.
            this.StoreSplineCurveBackup(false);
            this.StoreJawPlaneBackup(false);
        }

        public override void FinalizeAction()
        {
            var jaw = this.GetJaw();
            if (jaw != null)
            {
                foreach (var dicomScan in jaw.DicomHeadScans)
                {
                    dicomScan.SetProcessorUsed(base.GetType());
                }
                GC.KeepAlive(this);
            }
        }

        public override void UndoAction()
        {
            // Spline and jaw plane are restored from the backups taken in PrepareAction.
            this.RestoreSplineCurveBackup();
            this.RestoreJawPlaneBackup();
            // Only when the wizard manager created this processor is the imported panoramic curve
            // information cleared as well.
            if (this._WizardManagerCreatedThisProcessor == true)
            {
                var implantPlanningData = this.GetJaw().ImplantPlanningData;
                implantPlanningData.PanoramicCurveInformationFromDICOMDataWasImported = null;
            }
            GC.KeepAlive(this);
        }

        public override void ShutDownImplantProcessor()
        {
            base.ShutDownImplantProcessor();
            // The lock is disposed at most once; the field is nulled so that a second shutdown
            // skips it.
            var zoomLock = this.m_zoomLock;
            if (zoomLock != null)
            {
                zoomLock.Dispose();
            }
            this.m_zoomLock = null;
            if (base.DicomObject != null)
            {
                base.DicomObject.ResetClipPlane(0);
            }
            // Slice thickness for every planning view type is set to 5, and the mouse view move is
            // put back on the third button.
            ImplantPlanningHelper.SetSliceThickness(ImplantPlanningViewTypeCollection.All, 0x5L);
            if (this.GetScene() != null)
            {
                this.GetScene().MouseViewMove = ViewerMouseButtons.Third;
            }
            GC.KeepAlive(this);
        }

        protected override void Dispose(bool disposing)
        {
            // On the disposing path, managed cleanup runs DisposeUnmanagedResources, which deletes
            // the spline backup. The finally blocks make sure the base is disposed even if that
            // cleanup throws.
            if (disposing)
            {
                try
                {
                    this.DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
                return;
            }
            try
            {
                this.DisposeUnmanagedResources();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Speichert wenn benötigt das Backup des Splines
        /// </summary>
        public void StoreSplineCurveBackup(bool overWriteExistingBackup)
        {
            // Runs on the first call or when overwriting. The flag is set before the jaw is
            // checked, so a jaw with no spline still counts as backed up, and _splineBackup then
            // stays null.
            if (!this._BackupCreated || overWriteExistingBackup)
            {
                this._BackupCreated = true;
                if (this._splineBackup != null)
                {
                    this.DeleteSplineBackup();
                }
                var jaw = this.GetJaw();
                if (jaw != null && jaw.ImplantPlanningData != null && jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve != null)
                {
                    var implantPlanningData = jaw.ImplantPlanningData;
                    this._splineBackup = new List<Vec3>();
                    var index = 0;
                    // Copies each control point in order into a new list; for example, a curve
                    // with 4 points yields a 4-entry backup with indexes 0 to 3.
                    while (index < implantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints.Count)
                    {
                        this._splineBackup.Add(implantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints[index]);
                        index = index + 1;
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Sichert wenn notwendig das Restore des Splines
        /// </summary>
        public void RestoreSplineCurveBackup()
        {
            var jaw = this.GetJaw();
            if (jaw != null)
            {
                var implantPlanningData = jaw.ImplantPlanningData;
                if (implantPlanningData != null)
                {
                    var splineCurve = implantPlanningData.ImplantJawRidgeSplineCurve;
                    if (splineCurve != null)
                    {
                        // Removes points from the front until the curve is empty, so the restored
                        // curve holds only the backed-up points.
                        while (implantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints.Count > 0)
                        {
                            implantPlanningData.ImplantJawRidgeSplineCurve.RemoveControlPoint(0);
                        }
                        if ((this._splineBackup != null) || (implantPlanningData.ImplantJawRidgeSplineCurve == null))
                        {
                            var index = 0;
                            // All backup points but the last are added with AddControlPoint, and
                            // the last with AddControlPointManually, each with Vec3.AxisZ. For 3
                            // stored points, indexes 0 and 1 go through the loop and index 2
                            // through the call below. An empty backup leaves the curve with no
                            // points.
                            while (index < (this._splineBackup.Count - 1))
                            {
                                implantPlanningData.ImplantJawRidgeSplineCurve.AddControlPoint(this._splineBackup[index], Vec3.AxisZ);
                                index = index + 1;
                            }
                            if (this._splineBackup.Count > 0)
                            {
                                implantPlanningData.ImplantJawRidgeSplineCurve.AddControlPointManually(this._splineBackup[this._splineBackup.Count - 1], Vec3.AxisZ);
                            }
                        }
                        else
                        {
                            // With no backup list, the spline did not exist when the backup was
                            // taken, so the current curve is disposed and removed from the
                            // planning data.
                            implantPlanningData.ImplantJawRidgeSplineCurve.Dispose();
                            implantPlanningData.ImplantJawRidgeSplineCurve = null;
                        }
                        GC.KeepAlive(this);
                        return;
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Löscht das Backup des Splines
        /// </summary>
        public void DeleteSplineBackup()
        {
            var splineBackup = this._splineBackup;

            if (splineBackup != null)
            {
                // The list is emptied before the field is cleared, which also clears any other
                // holder of the same list instance.
                while (this._splineBackup.Count > 0)
                {
                    this._splineBackup.RemoveAt(0);
                }
                var disposable = (this._splineBackup as IDisposable);
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                this._splineBackup = null;
            }
        }

        public void StoreJawPlaneBackup(bool overwriteExistingBackup)
        {
            // Without overwrite, a backup taken earlier is kept unchanged.
            if (!overwriteExistingBackup)
            {
                if (this._isJawPlaneBackupCreated)
                {
                    return;
                }
            }
            var jaw = this.GetJaw();

            if (jaw != null)
            {
                var implantPlanningData = jaw.ImplantPlanningData;

                if (implantPlanningData != null)
                {
                    var jawPlanePosition = implantPlanningData.JawPlanePosition;
                    this._jawPlanePositionBackup = jawPlanePosition;
                    this._jawAxisTopBackup = implantPlanningData.JawAxisTop;
                    this._jawAxisFrontBackup = implantPlanningData.JawAxisFront;
                    this._isJawPlaneBackupCreated = true;
                }
            }
        }
        public void RestoreJawPlaneBackup()
        {
            var jaw = this.GetJaw();

            if (jaw != null)
            {
                var implantPlanningData = jaw.ImplantPlanningData;

                if (implantPlanningData != null)
                {
                    // Writes the stored values back without checking _isJawPlaneBackupCreated; if
                    // no backup was taken, the fields still hold their default values.
                    implantPlanningData.JawPlanePosition = this._jawPlanePositionBackup;
                    implantPlanningData.JawAxisTop = this._jawAxisTopBackup;
                    implantPlanningData.JawAxisFront = this._jawAxisFrontBackup;
                }
            }
            GC.KeepAlive(this);
        }

        private void DisposeManagedResources()
        {
            this.DisposeUnmanagedResources();
        }
        private void DisposeUnmanagedResources()
        {
            this.DeleteSplineBackup();
        }

        public override ToothPartTypeCollection GetForbiddenParts()
        {
            // Same license check state machine as in GetApplicableTeeth, kept in its own static
            // state. When the check fails, every part type is reported as forbidden.
            if (Module1.ForbiddenPartsLicenseCheckState == 0)
            {
                Module1.ForbiddenPartsLicenseCheckState = 1;
                if (!Module1.DongleActivatorCheckSyncT(11, 0))
                {
                    Module1.HandleLicenseCheckFailure();
                    var allParts = ToothPartTypeCollection.All;
                    GC.KeepAlive(this);
                    return allParts;
                }
                else
                {
                    Module1.ForbiddenPartsLicenseCheckState = 2;
                }
            }
            else if (Module1.ForbiddenPartsLicenseCheckState == 1)
            {
                var allParts = ToothPartTypeCollection.All;
                GC.KeepAlive(this);
                return allParts;
            }
            // Outside implant planning mode, the model parts are forbidden; in planning mode,
            // nothing is forbidden.
            if (!ApplicationSettings.ImplantPlanningMode)
            {
                var forbiddenParts = new ToothPartTypeCollection(ToothPartType.Model, ToothPartType.ModelWithoutColor);
                GC.KeepAlive(this);
                return forbiddenParts;
            }
            var noParts = ToothPartTypeCollection.None;
            GC.KeepAlive(this);
            return noParts;
        }

        #region InformationGetterProperty

        public SplineCurveDrawingInterface SplineCurve
        {
            get
            {
                // GetJaw() is used without a null check. The getter returns null only when the jaw
                // has no planning data, and the setter assumes the planning data exists.
                if (this.GetJaw().ImplantPlanningData != null)
                {
                    var splineCurve = this.GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve;
                    GC.KeepAlive(this);
                    return splineCurve;
                }
                GC.KeepAlive(this);
                return null;
            }
            set
            {
                this.GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve = value;
                GC.KeepAlive(this);
            }
        }

        #endregion

        public override bool IsCriticallyInfluencingOutputData
        {
            get
            {
                return false;
            }
        }

        public override bool? DicomDataIsInputPart { get { return true; } }

        protected override ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                ImplantPlanningVisualizationPreset defaultPreset;
                // The base preset depends on inspection mode. A user-defined preset for this
                // processor replaces it only if that preset opens the 3D viewer.
                if (this.CurrentInspectionModeState == InspectionModeState.InspectModeOn)
                {
                    defaultPreset = ImplantPlanningVisualizationPreset.InspectionModeDefaultPreset;
                }
                else
                {
                    defaultPreset = ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorVisualizationDefaultPreset;
                }
                var mode = defaultPreset;

                var preset = ImplantPlanningHelper.GetUserDefinedVisualizationPresetForInspectionMode(this.ProcessorName);
                if (preset != null)
                {
                    if (preset.OpenedViews.Contains(ImplantPlanningViewType.Viewer3D))
                    {
                        mode = preset;
                    }
                }
                GC.KeepAlive(this);
                return mode;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                GC.KeepAlive(this);
                return DentalData.ToothPartTypeCollection.VisibleInJawRidgeDefinitionProcessor;
            }
        }

        protected override DentalData.ImplantPlanning.ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                GC.KeepAlive(this);
                return DentalData.ImplantPlanning.ViewerObjectVisibilities.JawRidgeDefinitionProcessorVisibilities;
            }
        }

        protected override ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get
            {
                GC.KeepAlive(this);
                return DentalData.ToothPartTypeCollection.MouseColliderInJawRidgeDefinitionProcessor;
            }
        }

        protected override DentalData.ImplantPlanning.ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                GC.KeepAlive(this);
                return DentalData.ImplantPlanning.ViewerObjectMouseColliders.JawRidgeDefinitionProcessorMouseColliders;
            }
        }

        protected override int DisabledDicomVisualizationTypes
        {
            get { return base.DisabledDicomVisualizationTypes; }
        }

        protected override VoxelationObject.VisualizationMode DefaultVisualizationType
        {
            get { return base.DefaultVisualizationType; }
        }

        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass
        {
            get { return false; }
        }
    }
}
