/*
 * Runs the implant-planning step in which the user edits the jaw ridge spline and can adjust the
 * jaw plane. GetApplicableTeeth and GetForbiddenParts each pass a once-only licence gate before
 * deciding whether the step is offered. PrepareAction sets up the view, allows jaw ridge edits,
 * raises the inner iso threshold to the high-density reference value, and snapshots the spline
 * control points and the three jaw plane vectors. UndoAction writes both snapshots back.
 * FinalizeAction marks the DICOM head scans as processed. ShutDownImplantProcessor resets view
 * settings and blocks further jaw ridge edits. Each snapshot is taken once per instance unless an
 * overwrite is requested.
 */
using System;
using System.Collections.Generic;
using Viewer = DentalBaseDotNet.Viewer;

namespace DentalProcessors
{
    /// <summary>
    /// Sets priority to high until a jaw ridge spline exists, then to 0 so the step stays available
    /// for re-editing.
    /// </summary>
    public class JawRidgeDefinitionProcessor : DentalHelperLib.ImplantPlanningProcessorBase
    {
        public DentalHelperLib.UndoRedoControlInformation m_UndoRedoControlInformation;
        /// <summary>
        /// Set by the first StoreSplineCurveBackup even when there is no spline to copy. Later
        /// non-overwriting calls then keep a null backup, which RestoreSplineCurveBackup reads as
        /// "no spline existed".
        /// </summary>
        public bool _BackupCreated;
        /// <summary>
        /// Spline control points in their original order, or null when no spline existed at backup
        /// time.
        /// </summary>
        private List<DentalBaseDotNet.Vec3> _splineBackup;
        /// <summary>
        /// Disposed and cleared in ShutDownImplantProcessor.
        /// </summary>
        private Viewer.SuppressUserZoomLock m_zoomLock;
        private DentalBaseDotNet.Vec3 _jawPlanePositionBackup;
        private DentalBaseDotNet.Vec3 _jawAxisTopBackup;
        private DentalBaseDotNet.Vec3 _jawAxisFrontBackup;
        /// <summary>
        /// Guards the first jaw plane snapshot; it stays false until jaw planning data was actually
        /// available to copy.
        /// </summary>
        private bool _isJawPlaneBackupCreated;

        /// <summary>
        /// Configures the control shown for this step and the licence module ID, and starts with no
        /// spline backup.
        /// </summary>
        public JawRidgeDefinitionProcessor() : base()
        {
            // Configure the processor. See IPreProcessor for details.
            ControlTypeName = "DentalProcessorControls.JawRidgeDefinitionProcessorControl";
            m_DongleModuleID = 11;
            MultithreadAction = false;

            //Instance of undo-redo control information
            m_UndoRedoControlInformation = new DentalHelperLib.UndoRedoControlInformation();
            // Starting with the flag false lets the first PrepareAction take the spline snapshot.
            _BackupCreated = false;
            _splineBackup = null;
        }

        /// <summary>
        /// Starts from the base class list, then applies the licence gate. Only the first tooth's
        /// jaw is examined: it needs planning data with a valid jaw plane, implant planning mode
        /// on, and loaded DICOM objects, otherwise an empty list hides the step. If no jaw ridge
        /// spline exists yet, priority becomes HighPriority. If one exists, the step is hidden
        /// while an inspection mode is active, and otherwise offered with priority 0.
        /// </summary>
        public override List<DentalData.Tooth> GetApplicableTeeth(List<DentalData.Tooth> tryTeeth, ref int priority)
        {
            var applicableTeeth = base.GetApplicableTeeth(tryTeeth, ref priority);

            // Licence dongle check, done once
            if (ModuleGlobals.JawRidgeApplicableTeethLicenseState == 0)
            {
                // Writing 1 before the check means a failed check leaves the state at 1, so every
                // later call returns an empty list without checking again. Success moves the state
                // to 2, and the check is then skipped for good.
                ModuleGlobals.JawRidgeApplicableTeethLicenseState = 1;
                if (!ModuleGlobals.DongleActivatorCheckSyncT(11, 0))
                {
                    ModuleGlobals.ReportDongleCheckFailure();
                    // An empty list keeps the step from being offered.
                    return new List<DentalData.Tooth>();
                }
                ModuleGlobals.JawRidgeApplicableTeethLicenseState = 2;
            }
            else if (ModuleGlobals.JawRidgeApplicableTeethLicenseState == 1)
            {
                return new List<DentalData.Tooth>();
            }

            DentalBaseDotNet.CPlane jawPlane;
            // An empty base list falls straight through to the empty result.
            if (applicableTeeth.Count > 0 && applicableTeeth[0].Jaw.ImplantPlanningData is not null)
            {
                // Only available if JawPlane is valid - this also offers JawRidgeDefinition after user-defined plane has been set
                jawPlane = applicableTeeth[0].Jaw.ImplantPlanningData.JawPlane;
                // The jaw plane must already be valid, so the step also appears after a
                // user-defined plane has been set.
                if (jawPlane.IsValid && DentalData.Config.ApplicationSettings.ImplantPlanningMode && DentalHelperLib.ImplantPlanningHelper.AnyDicomObjectsAvailableAndLoaded())
                {
                    // only if real implant positioning has not been executed on any of the teeth
                    // Show the processor with high priority in Implant Planning mode
                    var otherProcessorWasExecuted = false;
                    // Records whether any tooth carries an implant type other than Bone or
                    // Undefined.
                    foreach (var tooth in applicableTeeth)
                    {
                        if (tooth.ImplantType != DentalData.ImplantType.Bone && tooth.ImplantType != DentalData.ImplantType.Undefined)
                        {
                            if (!DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                            {
                                var implantPositioning = tooth[DentalData.ToothPartType.PlanningImplantPart];
                                if (implantPositioning is not null && implantPositioning.GetProcessorsUsed(typeof(ImplantPositioningProcessor)) == false)
                                {
                                    // the implantPositioning processor was not yet executed
                                    return new List<DentalData.Tooth>();
                                }

                            }
                            otherProcessorWasExecuted = true;
                        }
                    }
                    if (DentalData.Config.ApplicationSettings.ImplantPlanningMode == false && otherProcessorWasExecuted == false)
                    {
                        // in classic planning show only after first implant
                        return new List<DentalData.Tooth>();
                    }

                    // In Implantplanning mode show only when it has been created and is not yet generated
                    if (applicableTeeth[0].Jaw.ImplantPlanningData.ImplantJawRidgeSplineCurve is null)
                    {
                        priority = HighPriority;
                    }
                    else
                    {
                        // Only reached when a spline already exists; any inspection mode other
                        // than None hides the step.
                        if (GetCurrentInspectionModeState(applicableTeeth[0].Jaw) != DentalData.InspectionModeState.None)
                        {
                            // in twisted mode do not show jaw ridge definition processor
                            return new List<DentalData.Tooth>();
                        }
                        // Priority 0 keeps the step offered without pushing it to the front.
                        priority = 0;
                    }

                    return applicableTeeth;
                }
            }

            return new List<DentalData.Tooth>();
        }

        /// <summary>
        /// Order matters: the base class prepares first, then the preset and permission are set,
        /// then the snapshots are taken. Both snapshots are called with overwrite false, so a
        /// repeated PrepareAction on the same instance keeps the state from before the first one.
        /// </summary>
        public override void PrepareAction()
        {
            base.PrepareAction();
            DentalHelperLib.ImplantPlanningHelper.CurrentImplantPlanningVisualizationPreset = DefaultVisualizationPreset;
            DentalHelperLib.ImplantPlanningHelper.AllowJawRidgeModification = true;

            // Set high density threshold for visualization
            if (base.DicomObject is not null)
            {
                // When the DICOM object has no high-density reference value, the threshold is left
                // unchanged and no change is announced.
                var referenceDensity = base.DicomObject.GetDensityReferenceValue(DentalBaseDotNet.VoxelationObject.density_t.HighDensity);
                if (referenceDensity.HasValue)
                {
                    base.DicomObject.IsoInnerThreshold = referenceDensity.Value;
                    // Lets listeners on the DICOM object react to the new threshold.
                    base.DicomObject.NotifyParametersChanged();
                }
            }

            // Create backup of spline curve
            StoreSplineCurveBackup(false);

            // Create jawPlane backup
            StoreJawPlaneBackup(false);
        }

        /// <summary>
        /// Runs only when the jaw and its planning data exist.
        /// </summary>
        public override void FinalizeAction()
        {
            // Mark the monitored process
            if (GetJaw() is not null && GetJaw().ImplantPlanningData is not null)
            {
                // Every head scan of the jaw records this processor type as used.
                foreach (var dicomHeadScan in GetJaw().DicomHeadScans)
                    dicomHeadScan.SetProcessorUsed(GetType());

                // Clears the request to regenerate the spline, since this step has just produced
                // it.
                GetJaw().ImplantPlanningData.JawRidgeSplineCurveWasDeletedAndMustBeGeneratedInJawRidgeDefinitionProcessorAgain = false;
            }
        }

        /// <summary>
        /// Restores the spline first, then the jaw plane vectors, from the snapshots taken in
        /// PrepareAction.
        /// </summary>
        public override void UndoAction()
        {
            RestoreSplineCurveBackup();

            RestoreJawPlaneBackup();

            // When the wizard manager created this processor, undo also drops the imported
            // panoramic curve information.
            if (_WizardManagerCreatedThisProcessor == true)
            {
                GetJaw().ImplantPlanningData.PanoramicCurveInformationFromDICOMDataWasImported = null;
            }
        }

        /// <summary>
        /// Base shutdown runs first, then the zoom lock is released and the view state is reset.
        /// </summary>
        public override void ShutDownImplantProcessor()
        {
            base.ShutDownImplantProcessor();
            // Clearing the field after Dispose keeps a second shutdown from disposing the lock
            // again.
            m_zoomLock?.Dispose();
            m_zoomLock = null;

            if (DicomObject is not null)
            {
                DicomObject.ResetClipPlane(0);
            }

            DentalHelperLib.ImplantPlanningHelper.SetSliceThickness(DentalHelperLib.ImplantPlanningViewTypeCollection.All, 5);
            if (GetScene() is not null)
            {
                // Lets both the left and the right mouse button move the view.
                GetScene().MouseViewMove = DentalBaseDotNet.ViewerMouseButtons.LeftButton | DentalBaseDotNet.ViewerMouseButtons.RightButton;
            }

            // Takes back the edit permission granted in PrepareAction.
            DentalHelperLib.ImplantPlanningHelper.AllowJawRidgeModification = false;
        }

        // Holds a backup of the current implant jaw ridge spline
        public void StoreSplineCurveBackup(bool overWriteExistingBackup)
        {
            // backup only once
            if (_BackupCreated == false || overWriteExistingBackup == true)
            {
                // The flag is set before the jaw is checked, so a jaw without a spline still
                // counts as backed up, with a null list.
                _BackupCreated = true;
                // Delete an existing backup
                if (_splineBackup is not null)
                {
                    // Any old snapshot is emptied and dropped before a new one is made.
                    DeleteSplineBackup();
                }

                // Copy all existing control points of the spline into a list
                if (GetJaw() is not null && GetJaw().ImplantPlanningData is not null && GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve is not null)
                {
                    // A new list is created for each snapshot, and points are copied by index in
                    // their stored order.
                    _splineBackup = new List<DentalBaseDotNet.Vec3>();
                    for (var i = 0; i < GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints.Count; i++)
                    {
                        _splineBackup.Add(GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints[i]);
                    }
                }
            }
        }

        // Sets the spline back to its (saved) backup state
        public void RestoreSplineCurveBackup()
        {
            // Restores only while the spline object and the scene both exist; otherwise it does
            // nothing.
            if (GetJaw() is not null && GetJaw().ImplantPlanningData is not null && GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve is not null && GetScene() is not null)
            {
                // Remove all old control points
                if (GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints.Count > 0)
                {
                    // Removes index 0 until the curve has no control points left, so points from
                    // the backup are not added on top of edited ones.
                    do
                    {
                        GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.RemoveControlPoint(0);
                    } while (GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.ControlPoints.Count > 0);
                }
                // A null backup means no spline existed when the snapshot was taken. The spline is
                // removed from the scene and from the planning data, and the shared controller is
                // disposed and cleared.
                if (_splineBackup is null) // was never generated, so delete the spline
                {
                    // remove it from the scene
                    GetScene().RemoveObject(GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve, true);
                    // remove from implantplanning data
                    GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve = null;

                    if (DentalHelperLib.ImplantPlanningHelper.ImplantJawRidgeSplineCurveController is not null)
                    {
                        DentalHelperLib.ImplantPlanningHelper.ImplantJawRidgeSplineCurveController?.Dispose();
                        DentalHelperLib.ImplantPlanningHelper.ImplantJawRidgeSplineCurveController = null;
                    }
                }
                else // was generated so add control points as before
                {
                    // Add the backup control points
                    for (var i = 0; i < _splineBackup.Count - 1; i++)
                    {
                        // All points except the last go through AddControlPoint with AxisZ.
                        // Example: a 4-point backup adds indices 0–2 here, and index 3 comes from
                        // the manual call below. An empty backup list skips both steps, which
                        // leaves a spline with no points.
                        GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.AddControlPoint(_splineBackup[i], DentalBaseDotNet.Vec3.AxisZ);
                    }
                    // Do not recalculate spline for last point
                    if (_splineBackup.Count > 0)
                        GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve.AddControlPointManually(_splineBackup[_splineBackup.Count - 1], DentalBaseDotNet.Vec3.AxisZ);
                }
            }
        }

        // Deletes the current spline backup in memory (but not the backup-flag)
        public void DeleteSplineBackup()
        {
            // Empties and drops the list but leaves _BackupCreated set, so a later
            // StoreSplineCurveBackup(false) will not take a new snapshot.
            if (_splineBackup is not null)
            {
                if (_splineBackup.Count > 0)
                {
                    do
                    {
                        _splineBackup.RemoveAt(0);
                    } while (_splineBackup.Count > 0);
                }
                (_splineBackup as IDisposable)?.Dispose();
                // Setting the field to null makes a later restore treat the spline as never
                // created.
                _splineBackup = null;
            }
        }

        // Store a backup of jaw plane informations
        public void StoreJawPlaneBackup(bool overwriteExistingBackup)
        {
            // Copies only when overwriting is requested or on the first successful attempt.
            // Missing planning data leaves the flag false, so a later call can still take the
            // snapshot.
            if (overwriteExistingBackup || !_isJawPlaneBackupCreated)
            {
                if (GetJaw() is not null && GetJaw().ImplantPlanningData is not null)
                {
                    _jawPlanePositionBackup = GetJaw().ImplantPlanningData.JawPlanePosition;
                    _jawAxisTopBackup = GetJaw().ImplantPlanningData.JawAxisTop;
                    _jawAxisFrontBackup = GetJaw().ImplantPlanningData.JawAxisFront;

                    _isJawPlaneBackupCreated = true;
                }
            }
        }

        // Restores the jaw plane informations
        public void RestoreJawPlaneBackup()
        {
            // Writes the position and both axis vectors back into the jaw's planning data.
            if (GetJaw() is not null && GetJaw().ImplantPlanningData is not null)
            {
                GetJaw().ImplantPlanningData.JawPlanePosition = _jawPlanePositionBackup;
                GetJaw().ImplantPlanningData.JawAxisTop = _jawAxisTopBackup;
                GetJaw().ImplantPlanningData.JawAxisFront = _jawAxisFrontBackup;
            }
        }

        /// <summary>
        /// Gives direct access to the jaw's ridge spline. The getter returns null when the jaw has
        /// no planning data; the setter writes through without that check.
        /// </summary>
        public DentalBaseDotNet.SplineCurveDrawingInterface SplineCurve
        {
            get
            {
                if (GetJaw().ImplantPlanningData is null)
                    return null;
                return GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve;
            }
            set
            {
                GetJaw().ImplantPlanningData.ImplantJawRidgeSplineCurve = value;
            }
        }

        /// <summary>
        /// Uses its own licence state, separate from GetApplicableTeeth, with the same 0/1/2
        /// meaning. A failed check forbids every part. Implant planning mode forbids none;
        /// otherwise JawPlaneDefinition and Crown are forbidden.
        /// </summary>
        public override DentalData.ToothPartTypeCollection GetForbiddenParts()
        {
            // Licence dongle check, done once
            if (ModuleGlobals.JawRidgeForbiddenPartsLicenseState == 0)
            {
                ModuleGlobals.JawRidgeForbiddenPartsLicenseState = 1;
                if (!ModuleGlobals.DongleActivatorCheckSyncT(11, 0))
                {
                    ModuleGlobals.ReportDongleCheckFailure();
                    return DentalData.ToothPartTypeCollection.All;
                }
                ModuleGlobals.JawRidgeForbiddenPartsLicenseState = 2;
            }
            else if (ModuleGlobals.JawRidgeForbiddenPartsLicenseState == 1)
            {
                return DentalData.ToothPartTypeCollection.All;
            }

            if (DentalData.Config.ApplicationSettings.ImplantPlanningMode)
                return DentalData.ToothPartTypeCollection.None;

            return new DentalData.ToothPartTypeCollection(DentalData.ToothPartType.JawPlaneDefinition, DentalData.ToothPartType.Crown);
        }

        public override bool IsCriticallyInfluencingOutputData => false;
        public override bool? DicomDataIsInputPart => true;

        #region DefaultVisualizationSettings

        /// <summary>
        /// Any inspection mode other than None selects the inspection preset, otherwise this step's
        /// own preset; PrepareAction applies the result.
        /// </summary>
        protected override DentalHelperLib.ImplantPlanningVisualizationPreset DefaultVisualizationPreset
        {
            get
            {
                // Return default visualization preset for this processor
                if (CurrentInspectionModeState != DentalData.InspectionModeState.None)
                    return DentalHelperLib.ImplantPlanningVisualizationPreset.InspectionModeDefaultPreset;
                return DentalHelperLib.ImplantPlanningVisualizationPreset.JawRidgeDefinitionProcessorVisualizationDefaultPreset;
            }
        }

        protected override DentalData.ToothPartTypeCollection DefaultToothPartVisibilities
        {
            get
            {
                // Override this property to make ToothParts visible when the processor is called
                return DentalData.ToothPartTypeCollection.VisibleInJawRidgeDefinitionProcessor;
            }
        }

        protected override DentalData.ImplantPlanning.ViewerObjectVisibilities DefaultViewerObjectVisibilities
        {
            get
            {
                // Override this property to make ViewerObjects visible when the processor is called
                return DentalData.ImplantPlanning.ViewerObjectVisibilities.JawRidgeDefinitionProcessorVisibilities;
            }
        }

        protected override DentalData.ToothPartTypeCollection DefaultToothPartMouseColliders
        {
            get
            {
                // Override this property to set which ToothParts in TeethPanoBasedImplantPlanning mode are mouse-colliders while this processor is active
                return DentalData.ToothPartTypeCollection.MouseColliderInJawRidgeDefinitionProcessor;
            }
        }

        protected override DentalData.ImplantPlanning.ViewerObjectMouseColliders DefaultViewerObjectMouseColliders
        {
            get
            {
                // Override this property to set which ViewerObjects in TeethPanoBasedImplantPlanning mode are mouse-colliders while this processor is active
                return DentalData.ImplantPlanning.ViewerObjectMouseColliders.JawRidgeDefinitionProcessorMouseColliders;
            }
        }

        /// <summary>
        /// Both of these overrides return the base class value unchanged.
        /// </summary>
        protected override int DisabledDicomVisualizationTypes => base.DisabledDicomVisualizationTypes;
        protected override DentalBaseDotNet.VoxelationObject.VisualizationMode DefaultVisualizationType => base.DefaultVisualizationType;
        /// <summary>
        /// Returning false keeps the base class from loading the user's view arrangements for this
        /// step.
        /// </summary>
        protected override bool LoadImplantPlanningViewUserArrangementsInBaseClass => false;

        #endregion

        #region Dispose
        /// <summary>
        /// The finally block makes sure base disposal runs even if deleting the spline backup
        /// throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                DeleteSplineBackup();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion
    }
}
