/*
 * Edits a surgical-guide sleeve through a native edit object, which each method fetches through
 * GetObject3D and casts to a SurgicalGuideSleeveEditObject pointer, doing nothing or returning NaN
 * or false when it is null. InitMatrixToWorld builds MatrixToWorld from either the cached sleeve
 * rotation and height or the sleeve's rotation marker, combined with an implant matrix. It then
 * refreshes positions, the cache and the measurement reference size. Mouse hover and leave
 * handlers change the native tag's hovered state and raise FocusedTagChanged, whose handler hides
 * other transformable objects and dims the drag object while the tag is focused. The height and
 * measurement properties read native measurement lengths through cached indices, where a negative
 * index means the measurement is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConstruction;
using DentalData;
using DentalData.SurgicalGuide;

namespace DentalProcessors
{
    public partial class SurgicalGuideSleeveEditInterface : BasicEditInterface
    {
        ViewerObject _draggObject;
        /// <summary>
        /// Objects that move with the edit, kept in sync with drill-handle parts added to or
        /// removed from the tooth by OnOnChanged.
        /// </summary>
        List<ViewerObject> transformableObjects;
        List<ViewerObject> _otherObjects;
        List<ViewerObject.DisappearLock> tmpDissapearLocks = new List<ViewerObject.DisappearLock>(); // used in FocusedTagChanged to dissapear alle non-draggObjects
        /// <summary>
        /// Opacity of _draggObject saved before it is dimmed; _OpacityChanged marks that the saved
        /// value is pending restore.
        /// </summary>
        double _opacityBackup;
        bool _OpacityChanged = false;
        int cachedLocation;
        float cachedHeight;
        float cachedRotation;
        /// <summary>
        /// True when the sleeve moves, false when the implant moves; this decides matrix
        /// composition and whether UpdatePositions runs before or after the matrix is built.
        /// </summary>
        bool _sleeveMovableElseImplant;
        bool _disableRotationWhenImplantAndSleeveHaveMarker;
        bool _alwaysShowImplantConnectionMeasurementIfApplicable;
        /// <summary>
        /// Native measurement indices; a negative value makes the matching height property return
        /// NaN.
        /// </summary>
        int _connectionMeasurementIndex;
        int _boneLevelMeasurementIndex;
        int _drillHeightMeasurementIndex;
        Sleeve _sleeve;
        Kit _kit;
        ImplantConfig _implantConfig;


        public bool ShowMeasurements;

        /// <summary>
        /// Composes MatrixToWorld as Identity times a correction times the implant-library matrix,
        /// so the correction applies before the cached implant matrix. It then updates the cache
        /// and viewer and scales measurements to otherObject's footprint.
        /// </summary>
        public unsafe void InitMatrixToWorld(ViewerObject otherObject)
        {
            unsafe
            {
                SurgicalGuideSleeveEditObject* dental=(SurgicalGuideSleeveEditObject*)GetObject3D();
                if (dental == null)
                    return;
                // A movable sleeve needs its positions updated before the cached rotation and
                // height are read below.
                if (_sleeveMovableElseImplant)
                {
                    UpdatePositions();
                }
                MatrixToWorld = Matrix4.Identity;
                Matrix4? m4; //draggObjectCachedMatrix
                // The implant matrix comes from the drag object when the sleeve moves, otherwise
                // from otherObject; a missing matrix becomes identity further down.
                if (_sleeveMovableElseImplant)
                    m4 = _draggObject.GetMeshData_Matrix4("ImplantMatrixLibrary");
                else
                    m4 = otherObject.GetMeshData_Matrix4("ImplantMatrixLibrary");
                if (_sleeveMovableElseImplant)
                {
                    // Undoes the cached sleeve rotation about Z and then the cached height along
                    // Z.
                    Matrix4 m3 = Matrix4.Rotation(Vec3.AxisZ, -cachedRotation);
                    MatrixToWorld = MatrixToWorld * m3;
                    Matrix4 m2 = Matrix4.Translation(Vec3.AxisZ * -cachedHeight); // Height
                    MatrixToWorld = MatrixToWorld * m2;
                }
                else
                {
                    // Restores sleeve rotation only when the sleeve has a marker angle and the
                    // selected marker offset is a number.
                    if (_sleeve.RotationMarkerAngleSpecified && !Double.IsNaN(_implantConfig.SelectedRotationMarkerToReferenceOffset))
                    {
                        // Angle in degrees, e.g. marker offset 30 plus reference offset 10 minus
                        // sleeve marker angle 15 gives 25; it is converted to radians and the
                        // rotation is inverted.
                        double angleToWorld = _implantConfig.SelectedRotationMarkerToReferenceOffset + _implantConfig.SelectedReferenceRotationOffset - (float)_sleeve.RotationMarkerAngle!;
                        Matrix4 m1 = Matrix4.Rotation(Vec3.AxisZ, angleToWorld / 180.0 * Math.PI).Inverse(); // SleeveRotation-Restore
                        MatrixToWorld = MatrixToWorld * m1;
                    }
                }

                Matrix4 draggObjectCachedMatrix = m4 ?? Matrix4.Identity;
                MatrixToWorld = MatrixToWorld * draggObjectCachedMatrix;

                // With a movable implant, positions are updated only after MatrixToWorld reflects
                // the new implant matrix.
                if (!_sleeveMovableElseImplant)
                {
                    UpdatePositions();
                }
                UpdateCacheAndViewerAndNotify();

                if (otherObject != null)
                {
                    // Takes otherObject's bounding box in the plane across the matrix's Z
                    // direction and uses its larger side, e.g. sides 6 and 4 give a reference size
                    // of 6.
                    var oBox = otherObject.GetBoundingBoxO_XY(MatrixToWorld.MultDirMatrix(Vec3.AxisZ));
                    double boundingBoxMax = Math.Max(oBox.AxisLengths[0], oBox.AxisLengths[1]);
                    SleeveEditNative.SetMeasurementReferenceSize(dental, (float)boundingBoxMax);
                }
                SetMeasurementPoints();
            }
        }

        /// <summary>
        /// Mirrors the sender's visibility, but ignores a null or already disposed sender.
        /// </summary>
        private void OnVisibilityChangedHandler(ViewerObject sender)
        {
            if (sender != null && !sender.IsDisposedViewerObject)
                Visible = sender.Visible;
        }

        private void DisposeManaged()
        {
            DisposeEventHandler();
        }

        /// <summary>
        /// Detaches every handler this class attaches, so it can run from both Dispose paths.
        /// </summary>
        private void DisposeEventHandler()
        {
            if (_draggObject != null)
            {
                _draggObject.OnMouseMoveOverObject -= OnOnMouseMoveOverObject;
                _draggObject.OnMouseLeaveObject -= OnOnMouseLeaveObject;
            }
            EditActionStepEvent -= OnEditActionStepEvent;
            EditActionFinishedEvent -= OnEditActionFinished;
            FocusedTagChanged -= FocusedTagChangedHandler;
            {
                Sleeve s;
                // Reads _sleeve into a local once for the null check before unsubscribing its
                // events.
                if ((s = _sleeve) != null)
                {
                    s.PropertyChanged -= OnSleeveChanged;
                    if (_sleeve.Tooth != null)
                        _sleeve.Tooth.OnChanged -= OnOnChanged;
                }
            }
            IsAddedToViewer = false;
        }
        private void OnEditActionFinished(BasicEditInterface sender)
        {
            UpdatePositions();
            UpdateCacheAndViewerAndNotify();
        }

        /// <summary>
        /// When the tag is neither active nor hovered, releases all disappear locks and restores
        /// the saved opacity; otherwise hides the other objects and, if active, dims the drag
        /// object.
        /// </summary>
        private unsafe void FocusedTagChangedHandler(BasicEditInterface sender)
        {
            unsafe
            {
                SurgicalGuideSleeveEditObject* dental=(SurgicalGuideSleeveEditObject*)GetObject3D();
                if (dental == null)
                    return;
                if (!SleeveEditNative.IsTagActive(dental) && !SleeveEditNative.IsTagHovered(dental))
                {
                    foreach (var dl in tmpDissapearLocks)
                        dl?.Dispose();
                    tmpDissapearLocks.Clear();
                    if (_OpacityChanged)
                        _draggObject.Opacity = _opacityBackup;
                    _OpacityChanged = false;
                }
                else
                {
                    // Locks are acquired only while the list is empty, so repeated focus events do
                    // not stack locks; the loop skips the first entry and objects with no
                    // triangles.
                    if (tmpDissapearLocks.Count == 0)
                    {
                        for (int i = 1; i < transformableObjects.Count; i++)
                        {
                            var o = transformableObjects[i];
                            if (o != null && !o.IsDisposedViewerObject && o.TriangleCount > 0)
                                tmpDissapearLocks.Add(o.AcquireDisappearLock());
                        }
                    }
                    // The opacity is saved only once per focus, so the backup keeps the undimmed
                    // value instead of 0.5.
                    if (SleeveEditNative.IsTagActive(dental) && !_OpacityChanged)
                    {
                        _opacityBackup = _draggObject.Opacity;
                        _draggObject.Opacity = 0.5;
                        _OpacityChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Marks the tag hovered only when visible, not already active, and no left or right button
        /// is held; null args count as no button.
        /// </summary>
        private unsafe void OnOnMouseMoveOverObject(ViewerMouseEventArgs argsMayBeNull)
        {
            unsafe
            {
                if (!Visible)
                    return;

                SurgicalGuideSleeveEditObject* editObject = (SurgicalGuideSleeveEditObject*)GetObject3D();
                if (editObject != null && !SleeveEditNative.IsTagActive(editObject) && (argsMayBeNull == null || (argsMayBeNull.Button != MouseButtons.Left && argsMayBeNull.Button != MouseButtons.Right)))
                {
                    SleeveEditNative.SetTagHovered(editObject);
                    raise_FocusedTagChanged(this);
                }
            }
        }

        /// <summary>
        /// Clears the hover even when not visible, so leaving always releases focus.
        /// </summary>
        private unsafe void OnOnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
        {
            unsafe
            {
                SurgicalGuideSleeveEditObject* editObject=(SurgicalGuideSleeveEditObject*)GetObject3D();
                if (editObject != null)
                {
                    SleeveEditNative.ClearTagHovered(editObject);
                    raise_FocusedTagChanged(this);
                }
            }
        }
        /// <summary>
        /// Re-raises the sleeve's change through SleevePropertyChanged, keeping the sleeve as
        /// sender.
        /// </summary>
        private void OnSleeveChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            this.raise_SleevePropertyChanged(sender, args);
        }

        /// <summary>
        /// Selects the position whose drill length and handle keywords both match pos, passes its
        /// list index to the native object and ends the edit. If none matches and pos has a
        /// bone-level offset, retries with the position of similar offset; a null pos does nothing.
        /// </summary>
        public unsafe void SetSleevePosition(PositionProperty pos)
        {
            if (pos != null)
            {
                unsafe
                {
                    SurgicalGuideSleeveEditObject* sg=(SurgicalGuideSleeveEditObject*)GetObject3D();
                    if (sg == null)
                        return;
                    var array = _sleeve.GetPossiblePositions(_kit?.KitKeyword, _implantConfig);
                    for (int i = 0; i < array.Count; i++)
                    {
                        var position = array[i];
                        if (position != null && position.DrillLengthKeyword == pos.DrillLengthKeyword && position.DrillHandleKeyword == pos.DrillHandleKeyword)
                        {
                            SleeveEditNative.SetPositionIndex(sg, i);
                            raise_EditActionFinishedEvent(this);
                            // Keeps this instance reachable up to here, so finalization cannot run
                            // while its native object is still in use.
                            GC.KeepAlive(this);
                            return;
                        }
                    }
                    if (pos.OffsetSleeveReferenceToImplantBoneLevelSpecified)
                    {
                        var array2 = pos.OffsetSleeveReferenceToImplantBoneLevel!.Value;
                        pos = Sleeve.PositionWithSimilarOffset(array, array2);
                        if (pos != null)
                        {
                            this.SetSleevePosition(pos);
                        }
                    }
                }
            }
        }

        public Kit GetKit() => _kit;

        public Sleeve GetSleeve() => _sleeve;

        public ImplantConfig GetImplantConfig() => _implantConfig;

        /// <summary>
        /// Returns the field's list itself, so callers see and affect later additions and removals.
        /// </summary>
        public List<ViewerObject> GetTransformableObjects() => transformableObjects;

        public event System.ComponentModel.PropertyChangedEventHandler SleevePropertyChanged;
        protected void raise_SleevePropertyChanged(object value0, System.ComponentModel.PropertyChangedEventArgs value1)
        {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot leave it null.
            var evt = SleevePropertyChanged;
            if (evt != null)
                evt(value0, value1);
        }
        public event EventHandler OnUnsignedDoNotUse;
        protected void raise_OnUnsignedDoNotUse(object value0, EventArgs value1)
        {
            var evt = OnUnsignedDoNotUse;
            if (evt != null)
                evt(value0, value1);
        }

        /// <summary>
        /// Returns false when there is no native object.
        /// </summary>
        public unsafe bool AreMeasurementsVisible()
        {
            unsafe
            {
                SurgicalGuideSleeveEditObject* sg=(SurgicalGuideSleeveEditObject*)GetObject3D();
                if (sg == null)
                    return false;
                return SleeveEditNative.AreMeasurementsVisible(sg, true);
            }
        }

        /// <summary>
        /// Both paths detach event handlers, and finally ensures the base dispose runs even if
        /// detaching throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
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
                    DisposeEventHandler();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// True only when rotation is not disabled, the sleeve has a marker angle, the marker
        /// offset is a number, and the jaw lacks imported precisely-registered planning; null or
        /// false both count as lacking it, because the test is != true.
        /// </summary>
        public bool RotateSleeveAndImplant
        {
            get
            {
                // Checks _sleeve for null before reading its members, so a null sleeve returns
                // false.
                return !_disableRotationWhenImplantAndSleeveHaveMarker && _sleeve!=null && _sleeve.RotationMarkerAngleSpecified && !Double.IsNaN(_implantConfig.SelectedRotationMarkerToReferenceOffset) &&
                    _sleeve.Tooth!=null && _sleeve.Tooth.Jaw!=null && _sleeve.Tooth.Jaw.HasImportedImplantPlanningInformationWithPreciseRegistration != true;
            }
        }
        /// <summary>
        /// False when position changes are forbidden or exactly one position exists; true for
        /// several positions and also for a null or empty list.
        /// </summary>
        public bool HeightChangePossible
        {
            get
            {
                if (!IsPositionChangeAllowed)
                    return false;
                var positions = _sleeve.GetPossiblePositions(_kit?.KitKeyword, _implantConfig);
                if (positions != null && positions.Count > 0)
                {
                    return positions.Count > 1;
                }
                return true;
            }
        }

        /// <summary>
        /// Reads the bone-level measurement with the flag false; NaN means there is no object or no
        /// measurement.
        /// </summary>
        public unsafe float HeightFromBoneLevel
        {
            get
            {
                unsafe
                {
                    var dental=(SurgicalGuideSleeveEditObject*)GetObject3D();
                    if (dental == null)
                        return float.NaN;
                    var index = _boneLevelMeasurementIndex;
                    if (index < 0)
                        return float.NaN;
                    return SleeveEditNative.GetMeasurementLength(dental, index, false);
                }
            }
        }

        public unsafe float HeightFromApicalPeak
        {
            get
            {
                unsafe
                {
                    var dental = (SurgicalGuideSleeveEditObject*)GetObject3D();
                    if (dental == null)
                        return float.NaN;
                    var index = _drillHeightMeasurementIndex;
                    if (index < 0)
                        return float.NaN;
                    return SleeveEditNative.GetMeasurementLength(dental, index, false);
                }
            }
        }
        /// <summary>
        /// Calls the getter twice, so each check makes its own native read.
        /// </summary>
        public bool HeightFromApicalPeakAvailable => !Double.IsNaN(HeightFromApicalPeak) && !Double.IsInfinity(HeightFromApicalPeak);

        /// <summary>
        /// Falls back to the bone-level index when there is no connection measurement. Read
        /// directly, it is the bone-level length with the flag true; otherwise the connection
        /// length is added to HeightFromBoneLevel, e.g. 3.0 plus 1.5 gives 4.5.
        /// </summary>
        public unsafe float HeightFromConnection
        {
            get
            {
                unsafe
                {
                    var dental = (SurgicalGuideSleeveEditObject*)GetObject3D();
                    if (dental == null)
                        return float.NaN;
                    var index = _connectionMeasurementIndex;
                    if (index < 0)
                    {
                        index = _boneLevelMeasurementIndex;
                        if (index < 0)
                            return float.NaN;
                    }
                    if (index == _boneLevelMeasurementIndex)
                        return SleeveEditNative.GetMeasurementLength(dental, index, true);
                    else
                        return (float)(HeightFromBoneLevel + SleeveEditNative.GetMeasurementLength(dental, index, true));
                }
            }
        }

        /// <summary>
        /// Takes degrees and passes radians, e.g. 90 becomes about 1.5708. It only applies when the
        /// object exists and CanBeRotated holds, then raises EditActionFinishedEvent so handlers
        /// such as OnEditActionFinished refresh positions.
        /// </summary>
        public unsafe float Angle
        {
            set
            {
                unsafe
                {
                    SurgicalGuideSleeveEditObject* dental = (SurgicalGuideSleeveEditObject*)GetObject3D();
                    if (dental != null)
                        if (CanBeRotated)
                        {
                            SleeveEditNative.SetAngle((AngleEditObject*)dental, (float)(value / 180.0 * (float)Math.PI));
                            raise_EditActionFinishedEvent(this);
                        }
                }
            }
        }
        /// <summary>
        /// Reacts only to parts whose DrillHandlePart value is above zero and whose WasAdded is
        /// set. It adds or removes them while keeping the list free of duplicates.
        /// </summary>
        private unsafe void OnOnChanged(object sender, ChangedEventArgs e)
        {
            if (e.Part != null && e.WasAdded.HasValue && e.Part.GetMeshData_Int("DrillHandlePart") > 0)
            {
                if (e.WasAdded.Value)
                {
                    if (!transformableObjects.Contains(e.Part))
                        transformableObjects.Add(e.Part);
                }
                else
                {
                    if (transformableObjects.Contains(e.Part))
                        transformableObjects.Remove(e.Part);
                }
            }
        }
    }
}
