/*
 * Models the connector mesh between two neighbouring teeth: it resolves which part of each tooth
 * the connector attaches to and keeps event subscriptions on both teeth and both parts so that any
 * change re-runs the connector update. Connector size targets live in tooth1's construction
 * parameters, while geometry, flags and the profile curve are mirrored into mesh metadata so they
 * survive undo/redo and reloads. Static helpers decide tooth-to-tooth mode, block-out and bottom
 * milling compensation from construction parameters and application settings. A compensation mesh
 * is cached per pair of parts and rebuilt only when either part object or its change numbers
 * differ. Vertex colours or a thickness texture mark bad, undersized or measured connectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using System.Runtime.Serialization;
using DentalConfig;
using System.Windows.Forms;
using DentalBase;
using DentalGUIHelper;

namespace DentalProcessors
{
    [Serializable]
    public partial class ConnectorPart : ToothPart
    {
        /// <summary>
        /// Size triple plus attachment distance; fields read back from metadata are NaN when
        /// absent.
        /// </summary>
        [Serializable()]
        public struct ConnectorSize
        {
            public double minArea, attachmentDistance;
            public double minWidth, minHeight;
        };
        /// <summary>
        /// The field target keeps subscribers out of binary serialization, so a deserialized
        /// connector starts with no listeners.
        /// </summary>
        [field: NonSerialized]
        public event OnConnectorPartUpdateEvent OnConnectorPartUpdate;
        /// <summary>
        /// Null means pull-down to gingiva has never been tracked; ResetCenterPoints only resets it
        /// to false when it already holds a value.
        /// </summary>
        public bool? PullDownToGingivaDoneOnce;
        /// <summary>
        /// Set together with PullDownToGingivaDoneOnce in ResetCenterPoints to ask for the
        /// pull-down to be applied again even though a mesh already exists.
        /// </summary>
        [NonSerialized()]
        public bool? PullDownToGingivaRequeryApplyOnNextUpdateCallEvenWhenMeshExists;
        /// <summary>
        /// Checked by InitToothToToothSettings before the native tooth-to-tooth settings are
        /// pushed.
        /// </summary>
        static public bool _ToothToToothSettingsInitialized = false;
        [NonSerialized()]
        private bool _insideConnectorProcessorControl = false;
        /// <summary>
        /// Backing field of SizeConstraintViolated; it is persisted by
        /// StoreConnectorBackupToMeshMetaData and picks the warning colour in
        /// UpdateBadConnectorVisualization.
        /// </summary>
        private bool sizeConstraintViolated = false;
        /// <summary>
        /// NaN in a centre acts as the "not yet determined" state: tooth_Changed and
        /// ResetCenterPoints set it, restore yields it for a missing key, and transformations leave
        /// it untouched.
        /// </summary>
        public Vec3 m_Center1, m_Center2, m_BeltCenterOffset; // Connector-Center, not Tooth-Center.
        public DateTime? ConnectorViewFeatureLastInitializationTime = null;
        private bool? _ConnectorMarkedForDeleteLastStateForRefreshPurposes = null; // to affect any refreshing procedures that might otherwise pull on connectors that are marked for delete.
        /// <summary>
        /// Null means no explicit user choice, so the getter of EnableToothToToothUserConstraints
        /// falls back to the application default.
        /// </summary>
        bool? _EnableToothToToothUserConstraints = null;
        /// <summary>
        /// Requested thickness-visualization state; the public property also needs the thickness
        /// texture to exist before it reports true.
        /// </summary>
        private bool m_VisualizeConnectorThickness = false;
        /// <summary>
        /// The parts actually joined, resolved through GetToothPartToBeConnected; they change when
        /// a tooth's parts change.
        /// </summary>
        private ToothPart m_part1 = null, m_part2 = null;
        /// <summary>
        /// Owning teeth; tooth1 also stores the connector's size construction parameters.
        /// </summary>
        private Tooth m_tooth1 = null, m_tooth2 = null;
        private bool isToothToTooth = false;  // Normal connector if false.
        /// <summary>
        /// Initial profile used until a restore finds all four curve values in metadata.
        /// </summary>
        private CircularProfileCurve m_ProfileCurve = new CircularProfileCurve() { Ellipticity = 0.35, Circularity = 0.7, ExcentricX = 0, ExcentricY = 0 };
        private ConnectorSize m_SizeOnMerged = new ConnectorSize();
        /// <summary>
        /// Built lazily by UpdatePrecalculatedCacheForCurrentPartsBottomMillingCompensation and
        /// released by DeletePrecalculatedCaches or when conditions no longer hold; not serialized
        /// because it owns a native mesh.
        /// </summary>
        [NonSerialized()]
        PrecalculatedCacheForCurrentPartsBottomMillingCompensation m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;

        /// <summary>
        /// The handler is copied to a local first so a concurrent unsubscribe between the null test
        /// and the call cannot cause a null invocation.
        /// </summary>
        protected void RaiseOnConnectorPartUpdate(ConnectorPart part, bool before_otherwise_after)
        {
            var handler = OnConnectorPartUpdate;
            if (handler != null)
                handler(part, before_otherwise_after);
        }
        /// <summary>
        /// Mirrors connector state into mesh metadata under fixed keys;
        /// RestoreConnectorBackupFromMeshMetaData reads the same keys back, so key names must match
        /// in both methods.
        /// </summary>
        public void StoreConnectorBackupToMeshMetaData()
        {
            // Version 1 marks the metadata as present; restore refuses to read anything when this
            // key is missing or not positive.
            SetMeshData_Int("ConnectorPart_BackupVersion", 1);
            SetMeshData_Point("ConnectorPart_Center1", m_Center1);
            SetMeshData_Point("ConnectorPart_Center2", m_Center2);
            SetMeshData_Point("ConnectorPart_BeltCenterOffset", m_BeltCenterOffset);
            // Clearing the key when the choice is null makes restore yield null again instead of a
            // stored false.
            if (_EnableToothToToothUserConstraints != null) SetMeshData_Int("ConnectorPart_EnableToothToToothUserConstraints", _EnableToothToToothUserConstraints.Value ? 1 : 0);
            else ClearMeshData("ConnectorPart_EnableToothToToothUserConstraints");
            SetMeshData_Int("ConnectorPart_IsToothToTooth", IsToothToTooth ? 1 : 0);
            SetMeshData_Int("ConnectorPart_SizeConstraintViolated", SizeConstraintViolated ? 1 : 0);
            SetMeshData_Double("ConnectorPart_CircularProfileCurve_Ellipticity", m_ProfileCurve.Ellipticity);
            SetMeshData_Double("ConnectorPart_CircularProfileCurve_Circularity", m_ProfileCurve.Circularity);
            SetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricX", m_ProfileCurve.ExcentricX);
            SetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricY", m_ProfileCurve.ExcentricY);
            // The size values come from tooth1's construction parameters, so they are saved here
            // as the "wanted" sizes to be pushed back on restore.
            SetMeshData_Double("ConnectorPart_ConnectorAreaWanted", ConnectorArea);
            SetMeshData_Double("ConnectorPart_ConnectorWidthWanted", ConnectorWidth);
            SetMeshData_Double("ConnectorPart_ConnectorHeightWanted", ConnectorHeight);
            SetMeshData_Int("ConnectorPart_ConnectorSizeTypeWanted", (int)ConnectorSizeType);
            // GC.KeepAlive keeps this object reachable until here, so its finalizer cannot run
            // while the native mesh calls above are still using it; the same pattern appears
            // throughout the class.
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns false and changes no connector fields when no backup version is stored;
        /// otherwise reloads every value written by StoreConnectorBackupToMeshMetaData.
        /// </summary>
        public bool RestoreConnectorBackupFromMeshMetaData()
        {
            if (!IsDisposedViewerObject)
            {
                // Reconciles the delete mark with the mesh first: a marked connector whose
                // restored mesh has triangles is unmarked, while an empty marked mesh is re-marked
                // so the setter's side effects (viewer removal, no serialization) apply again.
                if ((ConnectorMarkedForDelete 
                    || _ConnectorMarkedForDeleteLastStateForRefreshPurposes == true)
                    && TriangleCount > 0
                    ) ConnectorMarkedForDelete = false;
                else if (VertexCount == 0 && (ConnectorMarkedForDelete|| _ConnectorMarkedForDeleteLastStateForRefreshPurposes == true)) ConnectorMarkedForDelete = true;
            }
            int? version = GetMeshData_Int("ConnectorPart_BackupVersion");
            // A missing version reads as 0, so only positive versions allow the restore.
            if (!((version ?? 0) > 0)) { GC.KeepAlive(this); return false; }
            // Missing centres become NaN, which later code treats as undetermined.
            this.m_Center1 = GetMeshData_Point("ConnectorPart_Center1") ?? Vec3.NaN;
            this.m_Center2 = GetMeshData_Point("ConnectorPart_Center2") ?? Vec3.NaN;
            this.m_BeltCenterOffset = GetMeshData_Point("ConnectorPart_BeltCenterOffset") ?? Vec3.NaN;
            double epsilon_ = 1.0 / (1L << 52); // 2.2204E-16
            double ellipticity, circularity, exceX, exceY;
            ellipticity = GetMeshData_Double("ConnectorPart_CircularProfileCurve_Ellipticity") ?? double.NaN;
            circularity = GetMeshData_Double("ConnectorPart_CircularProfileCurve_Circularity") ?? double.NaN;
            exceX = GetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricX") ?? double.NaN;
            exceY = GetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricY") ?? double.NaN;
            // The profile curve is replaced only when all four values exist; a partial set keeps
            // the current curve.
            if (!double.IsNaN(ellipticity)&&!double.IsNaN(circularity)&&!double.IsNaN(exceX)&&!double.IsNaN(exceY))
                this.m_ProfileCurve = new CircularProfileCurve() { Ellipticity = ellipticity, Circularity = circularity, ExcentricX = exceX, ExcentricY = exceY };
            int? _EnableToothToToothUserConstraintsInt = GetMeshData_Int("ConnectorPart_EnableToothToToothUserConstraints");
            if (!_EnableToothToToothUserConstraintsInt.HasValue) _EnableToothToToothUserConstraints = null;
            else _EnableToothToToothUserConstraints = _EnableToothToToothUserConstraintsInt.Value > 0 ? true : false;
            this.isToothToTooth = (GetMeshData_Int("ConnectorPart_IsToothToTooth") ?? 0) > 0 ? true : false;
            this.SizeConstraintViolated = (GetMeshData_Int("ConnectorPart_SizeConstraintViolated") ?? 0) > 0 ? true : false;
            double tempDouble;
            tempDouble = GetMeshData_Double("ConnectorPart_ConnectorAreaWanted") ?? double.NaN;
            // Construction parameters are written only when the stored value differs by more than
            // machine epsilon, avoiding writes to tooth1 for values that already match.
            if (!double.IsNaN(tempDouble) && !(Math.Abs(ConnectorArea - tempDouble) <= epsilon_)) ConnectorArea = tempDouble;
            tempDouble = GetMeshData_Double("ConnectorPart_ConnectorWidthWanted") ?? double.NaN;
            if (!double.IsNaN(tempDouble) && !(Math.Abs(ConnectorWidth - tempDouble) <= epsilon_)) ConnectorWidth = tempDouble;
            tempDouble = GetMeshData_Double("ConnectorPart_ConnectorHeightWanted") ?? double.NaN;
            if (!double.IsNaN(tempDouble) && !(Math.Abs(ConnectorHeight - tempDouble) <= epsilon_)) ConnectorHeight = tempDouble;
            int? tempInt = GetMeshData_Int("ConnectorPart_ConnectorSizeTypeWanted");
            // The stored size type must be a defined enum member and differ from the current value
            // before it is applied; unknown integers are ignored.
            if (tempInt != null
                && Enum.IsDefined(typeof(ConnectorSizeType), tempInt.Value)
            && ((int)ConnectorSizeType) != tempInt.Value
                )
            {
                ConnectorSizeType = (ConnectorSizeType)tempInt.Value;
            }
            GC.KeepAlive(this); return true;
        }
        /// <summary>
        /// Three modes count as preferring a direct tooth-to-tooth connection; every other mode,
        /// including Default and the "Allowed" modes, returns false.
        /// </summary>
        public static bool IsConnectToothToToothDirectlyPreferred(ConnectToothToToothDirectlyMode cpm)
        {
            switch (cpm)
            {
                case ConnectToothToToothDirectlyMode.ToothToToothDirectlyPreferred:
                case ConnectToothToToothDirectlyMode.ToothToToothDirectlyIgnoreUserConstraints:
                case ConnectToothToToothDirectlyMode.ToothToToothDirectlyIgnoreUserConstraintsAndForceMaximumWidthAndThickness:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// True only when the full-denture setting is on and either the passed mode or tooth t's
        /// own stored mode is the Default mode.
        /// </summary>
        public static bool IsToothToToothPreferredWhileModeIsDefaultAndCaseIsFullDenture(ConnectToothToToothDirectlyMode cpm, Tooth t)
        {
            if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorPreferToothToTooth &&
                (cpm == ConnectToothToToothDirectlyMode.DefaultObeyConstructionParamsAndUserConstraints || ConnectToothToToothDirectlyMode.DefaultObeyConstructionParamsAndUserConstraints == t.GetConstructionParamAsEnum(ConstructionParam.connectToothToToothDirectlyMode, ConnectToothToToothDirectlyMode.DefaultObeyConstructionParamsAndUserConstraints))) 
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Decides direct connection from tooth t1's mode only; both teeth must have a connectable
        /// part, else false.
        /// </summary>
        public static bool IsToothToToothOn(Tooth t1, Tooth t2)
        {
            if (t1 != null && t2 != null)
            {

                ConnectToothToToothDirectlyMode cpm = ConnectToothToToothDirectlyFromConstructionParametersForTooth(t1);
                ToothPart toothPartToBeConnected1 = GetToothPartToBeConnected(t1);
                ToothPart toothPartToBeConnected2 = GetToothPartToBeConnected(t2);
                if (toothPartToBeConnected1 != null && toothPartToBeConnected2 != null)
                {
                    // A prosthetic tooth on either end with the full-denture preference active
                    // forces tooth-to-tooth even when the mode itself is not a preferring one.
                    if ((toothPartToBeConnected1.PartType == ToothPartType.ProstheticTooth || toothPartToBeConnected2.PartType == ToothPartType.ProstheticTooth) && IsToothToToothPreferredWhileModeIsDefaultAndCaseIsFullDenture(cpm, t1))
                    {
                        return true;
                    }
                    else if (!IsConnectToothToToothDirectlyPreferred(cpm))
                    {
                        return false;
                    }
                    else
                        return true;
                }
                else
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Reads the mode from the tooth's construction parameter; a NaN value or the Default value
        /// falls through to the application default, and null tooth or disallowed tooth-to-tooth
        /// yields Disabled.
        /// </summary>
        public static ConnectToothToToothDirectlyMode ConnectToothToToothDirectlyFromConstructionParametersForTooth(Tooth tooth1)
        {
            if (tooth1 != null && Config.ApplicationSettings.BridgeConnectorAllowToothToTooth)
            {
                double cpmDbl = tooth1.GetConstructionParam(ConstructionParam.connectToothToToothDirectlyMode);
                if (!double.IsNaN(cpmDbl))
                {
                    // The parameter is stored as a double, so it is rounded first; a stored 2.6 is
                    // tested as 3.
                    var cpm = (int)(Math.Round(cpmDbl));
                    if (Enum.IsDefined(typeof(ConnectToothToToothDirectlyMode), cpm))
                    {
                        // An integer that is not a defined enum member throws ArgumentException
                        // with the raw value.
                        if (cpm != (int)ConnectToothToToothDirectlyMode.DefaultObeyConstructionParamsAndUserConstraints)
                        {
                            return (ConnectToothToToothDirectlyMode)cpm;
                        }
                    }
                    else throw new ArgumentException("ConnectToothToToothDirectlyMode=" + cpmDbl);
                }
                if (!Config.ApplicationSettings.BridgeConnectorAllowToothToTooth)
                {
                    return ConnectToothToToothDirectlyMode.Disabled;
                }
                // With no explicit mode, the application setting picks between the obeying and
                // ignoring variants of the Allowed mode.
                return (Config.ApplicationSettings.BridgeConnectorToothToToothObeyUserConstraintsDefault ? ConnectToothToToothDirectlyMode.ToothToToothAllowedObeyUserConstraints : ConnectToothToToothDirectlyMode.ToothToToothAllowedIgnoreUserConstraints);
            }
            return ConnectToothToToothDirectlyMode.Disabled;
        }
        /// <summary>
        /// Nothing is raised for a disposed viewer object; off the UI thread the event is routed
        /// through the static dispatcher so handlers run on the viewer's thread.
        /// </summary>
        public void RaiseOnConnectorPartUpdateEvent(bool before_otherwise_after)
        {
            if (!IsDisposedViewerObject)
            {
                // Viewer is a Windows Forms control here, so InvokeRequired tells whether the
                // caller is on another thread than the one that created it.
                if (Viewer.InvokeRequired)
                    _____RaiseOnConnectorPartUpdateEvent(this, before_otherwise_after);
                else
                    RaiseOnConnectorPartUpdate(this, before_otherwise_after);
            }
        }
        /// <summary>
        /// Pushes the maximum connection distance, maximum distance between teeth and the debug and
        /// smoothing switches from application settings into the native module while the static
        /// flag is false.
        /// </summary>
        new public static void InitToothToToothSettings()
        {
            if (!_ToothToToothSettingsInitialized)
            {
                unsafe
                {
                    Module1.InitToothToToothSettings(Config.ApplicationSettings.BridgeConnectorToothToToothMaxConnectionDistance, Config.ApplicationSettings.BridgeConnectorToothToToothMaxDistanceBetweenTeeth);
                    Module1.InitToothToToothDebugSettings(Config.ApplicationSettings.DebugBridgeConnectorToothToTooth, Config.ApplicationSettings.BridgeConnectorToothToToothDisableSmoothing);
                }
            }
        }
        /// <summary>
        /// Unregistering first means repeated calls never add the same handler twice to a tooth or
        /// part event.
        /// </summary>
        public void RegisterMeshModifiedEvents()
        {
            UnregisterMeshModifiedEvents();
            if (m_tooth1!=null) m_tooth1.OnChanged += tooth_Changed;
            if (m_tooth2!=null) m_tooth2.OnChanged += tooth_Changed;
            if (m_part1!=null) m_part1.OnToothPartMeshModified += part_MeshModified;
            if (m_part2!=null) m_part2.OnToothPartMeshModified += part_MeshModified;
            // Binds the native undo/redo handlers before subscribing the managed undo/redo
            // handler.
            this.Backup_BindUndoRedoEventHandlersToNativeObject3D(true);
            // Remove-then-add keeps at most one OnBackup_OnUndoRedoEvent subscription.
            Backup_OnUndoRedoEvent -= OnBackup_OnUndoRedoEvent;
            Backup_OnUndoRedoEvent += OnBackup_OnUndoRedoEvent;
        }
        /// <summary>
        /// Any exception during unsubscription is swallowed so that disposal and detach paths
        /// continue.
        /// </summary>
        public void UnregisterMeshModifiedEvents()
        {
            try
            {
                if (m_tooth1 != null) m_tooth1.OnChanged -= tooth_Changed;
                if (m_tooth2 != null) m_tooth2.OnChanged -= tooth_Changed;
                if (m_part1 != null) m_part1.OnToothPartMeshModified -= part_MeshModified;
                if (m_part2 != null) m_part2.OnToothPartMeshModified -= part_MeshModified;
                this.Backup_BindUndoRedoEventHandlersToNativeObject3D(false);
                Backup_OnUndoRedoEvent -= OnBackup_OnUndoRedoEvent;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// A connector appears in the part lists of both teeth, so the first connector of t1 that
        /// t2 also owns is the one joining them; returns null when either tooth is null or none is
        /// shared.
        /// </summary>
        static public ConnectorPart GetConnector(Tooth t1, Tooth t2)
        {
            if (t1 != null && t2 != null)
            {
                foreach (var p in t1.GetAllPartsByType(ToothPartType.Connector))
                {
                    ConnectorPart con = p as ConnectorPart;
                    if (con != null && t2.IsPart(con))
                    {
                        return con;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Releases the compensation cache before dropping event subscriptions; called from
        /// Dispose.
        /// </summary>
        private void DoDispose()
        {
            DeletePrecalculatedCaches();
            UnregisterMeshModifiedEvents();
        }
        /// <summary>
        /// Disposing the cache releases its native compensation mesh; the field is nulled so
        /// validity checks see no cache.
        /// </summary>
        public void DeletePrecalculatedCaches()
        {
            if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation != null)
            {
                m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.Dispose();
                m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;
            }
        }
        /// <summary>
        /// Block-out is needed when either end needs it.
        /// </summary>
        public bool DetermineIfConnectorNeedsBlockOut()
        {
            return (DetermineIfConnectorNeedsBlockOut(m_tooth1) || DetermineIfConnectorNeedsBlockOut(m_tooth2));
        }
        /// <summary>
        /// Block-out applies to provisional prereduced crowns, retentive attachment meta parts, and
        /// retention crowns on telescope or hybrid reconstructions; a tooth with no connectable
        /// part never needs it.
        /// </summary>
        public bool DetermineIfConnectorNeedsBlockOut(Tooth t)
        {
            var p = GetToothPartToBeConnected(t);
            if (p == null) { GC.KeepAlive(this); return false; }
            if (p.PartType == ToothPartType.ProvisionalPrereducedCrown || p.PartType == ToothPartType.AttachmentRetentiveMetaPart
                || ((p.PartType == ToothPartType.RetentionCrown) && (ReconstructionTypeCollection.TelescopesOrHybrid.Contains(t.ReconstructionType)))
                )
            {
                GC.KeepAlive(this);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// For block-out ends the part's occlusal axis is preferred, then the tooth's insertion
        /// axis, each only if finite and non-zero; every other case uses the tooth's occlusal axis.
        /// </summary>
        public Vec3 DetermineAxisTopForTooth(Tooth t)
        {
            var p = GetToothPartToBeConnected(t);
            if (p == null) { GC.KeepAlive(this); return t.AxisOcclusal; }
            if (DetermineIfConnectorNeedsBlockOut(t))
            {
                if (!p.AxisOcclusal.isNaN_Or_Infinity && !p.AxisOcclusal.isZeroVector) { GC.KeepAlive(this); return p.AxisOcclusal; }
                else
                    if (!t.AxisInsertion.isNaN_Or_Infinity && !t.AxisInsertion.isZeroVector) { GC.KeepAlive(this); return t.AxisInsertion; }
            }
            GC.KeepAlive(this); return t.AxisOcclusal;
        }

        /// <summary>
        /// Provisional prereduced crowns get a tangential fitting factor of 0; other parts and a
        /// missing part use the application setting.
        /// </summary>
        public double DetermineTangentialFactorForTooth(Tooth t)
        {
            double tangentialFitting = Config.ApplicationSettings.BridgeConnectorTangentialFitting;
            var p = GetToothPartToBeConnected(t);
            if (p == null) { GC.KeepAlive(this); return tangentialFitting; }
            if (p.PartType == ToothPartType.ProvisionalPrereducedCrown) return 0;
            return tangentialFitting;
        }

        /// <summary>
        /// Same rule as the tangential factor, using the tangential radius setting.
        /// </summary>
        public double DetermineTangentialRadiusForTooth(Tooth t)
        {
            double tangentialRadius = Config.ApplicationSettings.BridgeConnectorTangentialRadius;
            var p = GetToothPartToBeConnected(t);
            if (p == null) { GC.KeepAlive(this); return tangentialRadius; }
            if (p.PartType == ToothPartType.ProvisionalPrereducedCrown) return 0;
            return tangentialRadius;
        }
        /// <summary>
        /// Averages both teeth's axis tops into one unit direction for the connector.
        /// </summary>
        public Vec3 DetermineAxisTopFromTeeth()
        {
            var axisTopTooth1 = DetermineAxisTopForTooth(m_tooth1);
            var axisTopTooth2 = DetermineAxisTopForTooth(m_tooth2);
            // An invalid axis on one tooth is replaced by the other's, so a single valid axis is
            // used as is.
            if (axisTopTooth1.isNaN_Or_Infinity || axisTopTooth1.isZeroVector) axisTopTooth1 = axisTopTooth2;
            if (axisTopTooth2.isNaN_Or_Infinity || axisTopTooth2.isZeroVector) axisTopTooth2 = axisTopTooth1;
            {
                // The sum is normalized, so (0,0,1) and (0,1,0) give about (0,0.707,0.707);
                // opposite axes sum to zero and fail the check.
                var ret = (axisTopTooth1 + axisTopTooth2).GetNormalized();
                if (!ret.isNaN_Or_Infinity && !ret.isZeroVector) { GC.KeepAlive(this); return ret; }
            }
            {
                // When both axes are invalid or cancel out, +Z is used.
                var ret = new Vec3(0, 0, 1);
                GC.KeepAlive(this); return ret;
            }
        }
        #region UpdateConnectorPart
        /// <summary>
        /// DoDispose runs in try so base disposal happens even if releasing the cache or
        /// unsubscribing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                DoDispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// Any mesh change on either attached part triggers a full connector update.
        /// </summary>
        public void part_MeshModified(object sender, OnToothPartChangedEventArgs e)
        {
            UpdateConnector(null);
        }
        /// <summary>
        /// Handles changes to either tooth: first reacts to this connector being added to or
        /// removed from a tooth, then re-resolves the connectable part of the sending tooth.
        /// </summary>
        public void tooth_Changed(object sender, ChangedEventArgs e)
        {
            try
            {
                // Only events whose part is this connector and which state added or removed are
                // handled here; removal drops the cache and subscriptions, addition registers
                // them.
                if (e != null && ReferenceEquals(e.Part, this) && e.WasAdded !=null)
                {
                    if (!e.WasAdded.Value)
                    {
                        DeletePrecalculatedCaches();
                        UnregisterMeshModifiedEvents();
                    }
                    else
                        RegisterMeshModifiedEvents();
                }
            }
            catch (Exception exc)
            {
                ErrorReporting.HandleException(exc);
            }
            // With both parts set and this object alive the part is re-resolved; otherwise the
            // connector detaches itself from both teeth.
            if (m_part1 != null && m_part2 != null && !IsDisposedViewerObject)
            {
                if (ReferenceEquals(sender, m_tooth1))
                {
                    var p = GetToothPartToBeConnected(m_tooth1);
                    // A different part object means the attachment changed: the old part is
                    // unsubscribed and the new one subscribed.
                    if (!ReferenceEquals(p, m_part1))
                    {
                        m_part1.OnToothPartMeshModified -= part_MeshModified;
                        this.m_part1 = p;
                        if (p != null)
                        {
                            p.OnToothPartMeshModified += part_MeshModified;
                            // The centre on this side becomes NaN so the update recomputes it for
                            // the new part.
                            this.m_Center1 = Vec3.NaN;
                            UpdateConnector(null);
                        }
                        else
                        {
                            DeletePrecalculatedCaches();
                            UnregisterMeshModifiedEvents();
                            // With no connectable part left on the tooth, the connector removes
                            // itself from both teeth.
                            m_tooth1.RemovePart(this);
                            m_tooth2.RemovePart(this);
                        }
                    }
                }
                if (ReferenceEquals(sender, m_tooth2))
                {
                    var p = GetToothPartToBeConnected(m_tooth2);
                    if (!ReferenceEquals(p, m_part2))
                    {
                        m_part2.OnToothPartMeshModified -= part_MeshModified;
                        this.m_part2 = p;
                        if (p != null)
                        {
                            p.OnToothPartMeshModified += part_MeshModified;
                            this.m_Center2 = Vec3.NaN;
                            UpdateConnector(null);
                        }
                        else
                        {
                            DeletePrecalculatedCaches();
                            UnregisterMeshModifiedEvents();
                            m_tooth1.RemovePart(this);
                            m_tooth2.RemovePart(this);
                        }
                    }
                }
            }
            else
            {
                // Null-conditional calls are used here because a tooth may already be missing on
                // this path.
                DeletePrecalculatedCaches();
                UnregisterMeshModifiedEvents();
                m_tooth1?.RemovePart(this);
                m_tooth2?.RemovePart(this);
            }
        }
        /// <summary>
        /// Repairs missing, disposed or (when forced) outdated part references; returns NoChange
        /// when neither needed work, Parameter_Error when a part still can't be resolved,
        /// DependantObjectMissing without both teeth, otherwise Complete.
        /// </summary>
        public RetVal UpdateToothPartToBeConnectedIfMissing(bool forceToUpdateToNewObjectFromGetToothPartToBeConnected)
        {
            if (m_tooth1 != null && m_tooth2 != null)
            {
                bool nochanges = false;
                // In the forced case the part is outdated when it is no longer the object
                // GetToothPartToBeConnected returns for the tooth.
                if (m_part1 == null || m_part1.IsDisposedViewerObject || (forceToUpdateToNewObjectFromGetToothPartToBeConnected && m_part1 != GetToothPartToBeConnected(m_tooth1)))
                {
                    // Missing or disposed parts are assigned directly; for an outdated but live
                    // part the assignment is left to tooth_Changed, which sees the new object and
                    // rewires subscriptions.
                    if (m_part1 == null || m_part1.IsDisposedViewerObject) m_part1 = GetToothPartToBeConnected(m_tooth1);
                    // A synthetic change event runs the same re-resolution path as a real tooth
                    // change.
                    tooth_Changed(m_tooth1, new ChangedEventArgs(null, m_part1, default(ToothChangedReason), null));
                    if (m_part1 == null || m_part1.IsDisposedViewerObject || (forceToUpdateToNewObjectFromGetToothPartToBeConnected &&m_part1!=GetToothPartToBeConnected(m_tooth1)))
                    {
                        return RetVal.Parameter_Error;
                    }
                    // The flag records that part1 was processed, so the part2 branch does not
                    // report NoChange afterwards.
                    nochanges = true;
                }
                if (m_part2 == null || m_part2.IsDisposedViewerObject || (forceToUpdateToNewObjectFromGetToothPartToBeConnected && m_part2 != GetToothPartToBeConnected(m_tooth2)))
                {
                    if (m_part2 == null || m_part2.IsDisposedViewerObject) m_part2 = GetToothPartToBeConnected(m_tooth2);
                    tooth_Changed(m_tooth2, new ChangedEventArgs(null, m_part2, default(ToothChangedReason), null));
                    if (m_part2 == null || m_part2.IsDisposedViewerObject || (forceToUpdateToNewObjectFromGetToothPartToBeConnected && m_part2 != GetToothPartToBeConnected(m_tooth2)))
                    {
                        return RetVal.Parameter_Error;
                    }
                }
                else
                    if (!nochanges) return RetVal.NoChange;
            }
            else
                return RetVal.DependantObjectMissing;
            GC.KeepAlive(this); return RetVal.Complete;
        }
        /// <summary>
        /// Scans part types in priority order and returns the first existing part that passes the
        /// crown filters; a prosthetic tooth is the fallback when full-denture connectors are
        /// allowed.
        /// </summary>
        public static ToothPart GetToothPartToBeConnected(Tooth t)
        {
            ToothPartTypeCollection parts = new ToothPartTypeCollection(
                ToothPartType.RetentionCrown
                , ToothPartType.PrereducedCrown
                , ToothPartType.ProvisionalPrereducedCrown
                , ToothPartType.AttachmentRetentiveMetaPart
                , ToothPartType.RetainerCrown
                , ToothPartType.PrereducedRetainerCrown
                , ToothPartType.AttachmentTelescopePrimaryMetaPartEx
                , ToothPartType.AttachmentTelescopeSecondaryMetaPart
                , ToothPartType.AttachmentTelescopePrimaryMetaPart
                , ToothPartType.AttachmentBarGenericMetaPartBase
                , ToothPartType.AttachmentBarSecondaryMetaPart
                , ToothPartType.ImplantConstruction
                , ToothPartType.ImplantConstructionLabOther
            );

            // Retentive attachment meta parts are candidates only when the implant construction is
            // occlusally screwed.
            if (t.ImplantConstructionOcclusallyScrewed != true)
                parts.Remove(ToothPartType.AttachmentRetentiveMetaPart); 

            foreach (ToothPartType type in parts)
            {
                var p = t[type];
                // Non-crown parts pass at once; a retention or retainer crown is skipped when it
                // is a prereduced thimble crown under the keep-above-thimble setting (unless that
                // setting is limited to virtual gingiva and the tooth has no restoration gum) or a
                // prereduced retention under the keep-above-retention setting, so the search moves
                // to the next type.
                if (p != null
                    && (
                            (p.PartType != ToothPartType.RetentionCrown
                                && p.PartType != ToothPartType.RetainerCrown
                            )
                            ||
                            (!Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrown
                                || ((LoadToothmodelProcessor.IsPrereducedThimbleCrown(p) != true) 
                                    || (Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrownIfVirtualGingivaIsPresentOnly && t[ToothPartType.RestorationGum]==null) )
                            )
                            && (
                                !Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveRetentionCrown 
                                || LoadToothmodelProcessor.IsPrereducedRetention(p) != true
                            )
                        )
                   )
                {
                    return p;
                }
            }

            // Reached only when no listed part qualifies; the prosthetic tooth must also be
            // allowed by ProstheticToothSet.
            if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
            {
                var pPros = t[ToothPartType.ProstheticTooth];
                if (pPros != null && ProstheticToothSet.IsProstheticToothAllowedForBridgeConnectors(pPros))
                {
                    return pPros;
                }
            }
            return null;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Size values are stored as tooth1 construction parameters, so reading or writing them
        /// needs tooth1 to be set.
        /// </summary>
        public double ConnectorArea
        {
            get
            {
                GC.KeepAlive(this); return m_tooth1.GetConstructionParam(ConstructionParam.ConnectorArea);

            }
            set
            {
                m_tooth1.SetConstructionParam(ConstructionParam.ConnectorArea, value);
                GC.KeepAlive(this);
            }
        }
        public double ConnectorWidth
        {
            get
            {
                GC.KeepAlive(this); return m_tooth1.GetConstructionParam(ConstructionParam.ConnectorWidth);

            }
            set
            {
                m_tooth1.SetConstructionParam(ConstructionParam.ConnectorWidth, value);
                GC.KeepAlive(this);
            }
        }
        public double ConnectorHeight
        {
            get
            {
                GC.KeepAlive(this); return m_tooth1.GetConstructionParam(ConstructionParam.ConnectorHeight);

            }
            set
            {
                m_tooth1.SetConstructionParam(ConstructionParam.ConnectorHeight, value);
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// The stored double maps as: NaN or 0 gives AreaOnly, 2.0 gives AreaAndWidthAndHeight, any
        /// other value gives WidthAndHeightOnly; the force setting overrides the stored value.
        /// </summary>
        public ConnectorSizeType ConnectorSizeType
        {
            get
            {
                double v = m_tooth1.GetConstructionParam(ConstructionParam.ConnectorSizeType);
                // Forcing all three constraints wins over whatever tooth1 stores.
                if (Config.ApplicationSettings.BridgeConnectorForceBothAreaAndWidthAndHeight) { GC.KeepAlive(this); return ConnectorSizeType.AreaAndWidthAndHeight; }
                if (!double.IsNaN(v) && v!=0.0)
                {
                    if (v == 2.0)
                        return ConnectorSizeType.AreaAndWidthAndHeight;
                    return ConnectorSizeType.WidthAndHeightOnly;
                }
                GC.KeepAlive(this); return ConnectorSizeType.AreaOnly;
            }
            set
            {
                // Stored as the enum's numeric value, which the getter maps back.
                m_tooth1.SetConstructionParam(ConstructionParam.ConnectorSizeType, (double)value);
                GC.KeepAlive(this);
            }
        }
        public CircularProfileCurve ProfileCurve
        {
            get
            {
                return this.m_ProfileCurve;
            }
            set
            {
                this.m_ProfileCurve = value;
            }
        }
        public bool IsToothToTooth { get {return this.isToothToTooth; } set { isToothToTooth = value; } }
        /// <summary>
        /// False when tooth-to-tooth is globally disallowed; true when already tooth-to-tooth;
        /// otherwise true unless tooth1's mode is Disabled.
        /// </summary>
        public bool IsToothToToothPossible
        {
            get
            {
                if (!Config.ApplicationSettings.BridgeConnectorAllowToothToTooth) { GC.KeepAlive(this); return false; }
                if (IsToothToTooth) return true;
                return ConnectToothToToothDirectlyModeFromConstructionParams != ConnectToothToToothDirectlyMode.Disabled;
            }
        }
        public ConnectToothToToothDirectlyMode ConnectToothToToothDirectlyModeFromConstructionParams
        {
            get
            {
                var ret = ConnectToothToToothDirectlyFromConstructionParametersForTooth(m_tooth1);
                GC.KeepAlive(this); return ret;
            }
        }
        /// <summary>
        /// True when tooth1's mode is Disabled or one of the two modes that force maximum width and
        /// thickness; false for every other mode.
        /// </summary>
        public bool EnableToothToToothUserConstraintsCannotBeDisabled
        {
            get
            {
                var enableModeBat = ConnectToothToToothDirectlyModeFromConstructionParams;
                if (enableModeBat != ConnectToothToToothDirectlyMode.Disabled && enableModeBat != ConnectToothToToothDirectlyMode.ToothToToothAllowedIgnoreUserConstraintsAndForceMaximumWidthAndThickness && enableModeBat != ConnectToothToToothDirectlyMode.ToothToToothDirectlyIgnoreUserConstraintsAndForceMaximumWidthAndThickness)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// The getter returns true whenever CannotBeDisabled holds; otherwise the stored choice, or
        /// the application default when none is stored. The setter stores null as "no choice".
        /// </summary>
        public bool? EnableToothToToothUserConstraints
        {
            get
            {
                if (EnableToothToToothUserConstraintsCannotBeDisabled) return true;// can not be disabled
                if (_EnableToothToToothUserConstraints == null) { var ret = (bool?)Config.ApplicationSettings.BridgeConnectorToothToToothObeyUserConstraintsDefault; GC.KeepAlive(this); return ret; }
                GC.KeepAlive(this); return _EnableToothToToothUserConstraints;
            }
            set
            {
                _EnableToothToToothUserConstraints = value;
            }
        }
        
        /// <summary>
        /// Resets the native control points of this connector's mesh.
        /// </summary>
        public void ResetControlPoints()
        {
            unsafe
            {
                Module1.ResetMeshControlPoints(this.GetMesh());
            }
            GC.KeepAlive(this);
        }
        public void SetIsInsideConnectorProcessorControl(bool value) { _insideConnectorProcessorControl = value; }
        #endregion
        /// <summary>
        /// Convenience overload with fixed flags, used by the mesh and tooth change handlers.
        /// </summary>
        public void UpdateConnector(AsyncOperationWatchDog watchDog)
        {
            UpdateConnector(false, true, false, watchDog);
            GC.KeepAlive(this);
        }
        public ToothPart Part1 { get { return m_part1; } }
        public ToothPart Part2 { get { return m_part2; } }
        /// <summary>
        /// A new array on each call; entries are null while a part is unresolved.
        /// </summary>
        public ToothPart[] Part1And2 { get { return new ToothPart[] { Part1, Part2 }; } }
        /// <summary>
        /// Re-subscribes the transformation handler with remove-then-add to avoid duplicates, and
        /// re-registers change handlers only when both parts and this object are still alive.
        /// </summary>
        [OnDeserialized]
        new public void OnConnectorPartDeserialized(StreamingContext context)
        {
            this.OnApplyTransformationToMesh -= con_OnApplyTransformationToMesh;
            this.OnApplyTransformationToMesh += con_OnApplyTransformationToMesh;
            if (m_part1 != null && !m_part1.IsDisposedViewerObject && m_part2!=null && !m_part2.IsDisposedViewerObject && !IsDisposedViewerObject)
            {
                RegisterMeshModifiedEvents();
            }
            // Makes sure the native tooth-to-tooth settings are initialized for loaded connectors.
            InitToothToToothSettings();
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Adds the profile curve, both centres and the belt offset to the base backup, creating
        /// the dictionary if the base returns none.
        /// </summary>
        public override Dictionary<string, Object> GetMetaDataBackup()
        {
            Dictionary<string, object> backup = base.GetMetaDataBackup();
            if (backup == null)
                backup = new Dictionary<string, object>();
            backup["ProfileCurve"] = m_ProfileCurve;
            backup["Center1"] = m_Center1;
            backup["Center2"] = m_Center2;
            backup["BeltCenterOffset"] = m_BeltCenterOffset;
            GC.KeepAlive(this); return backup;
        }
        public Tooth Tooth1 { get{ return m_tooth1;} }
        public Tooth Tooth2 { get { return m_tooth2; } }
        public Tooth[] Tooth1And2 { get { return new Tooth[] { Tooth1, Tooth2 }; } }
        /// <summary>
        /// Pairs each tooth with its resolved part in tooth1, tooth2 order.
        /// </summary>
        public KeyValuePair<Tooth,ToothPart>[] ToothAndPart1And2 { get { return new KeyValuePair<Tooth, ToothPart>[] {new KeyValuePair<Tooth,ToothPart>(Tooth1,Part1), new KeyValuePair<Tooth,ToothPart>(Tooth2,Part2) }; } }
        /// <summary>
        /// The getter is true only while the flag is set and the thickness texture slot holds a
        /// texture.
        /// </summary>
        public bool VisualizeConnectorThickness { get { return m_VisualizeConnectorThickness && GetTexture((int)DentalBase.VisualizationTextureSlot.Thickness)!=null; } set
            {
                // Also runs when the value is unchanged but the texture state disagrees with it,
                // so setting true rebuilds a missing thickness texture.
                if ((m_VisualizeConnectorThickness != value) || (value != this.VisualizeConnectorThicknessHasTextureInitialized))
                {
                    m_VisualizeConnectorThickness = value;
                    // Thickness is drawn only for non-empty, non-tooth-to-tooth connectors; vertex
                    // colouring is switched off so the texture shows.
                    if (value && this.TriangleCount > 0 && !this.IsToothToTooth)
                    {
                        using (HourGlassHolder hourGlassHolder = new HourGlassHolder())
                        {
                            this.UseVertexColoring = false;
                            this.CalculateThickness(true);
                            this.RefreshTextureCoordinates();
                        }
                    }
                    else
                    {
                        // Any other case clears the texture and leaves the flag false even if true
                        // was requested.
                        this.SetTexture((int)DentalBase.VisualizationTextureSlot.Thickness, false, null);
                        m_VisualizeConnectorThickness = false;
                        // Recreate vertexColors here.
                        UpdateBadConnectorVisualization();
                    }
                }
            } }
        /// <summary>
        /// True only for a non-empty texture named "BridgeConnectorThickness" in the thickness
        /// slot.
        /// </summary>
        public bool VisualizeConnectorThicknessHasTextureInitialized
        {
            get
            {
                var texture = GetTexture((int)DentalBase.VisualizationTextureSlot.Thickness);
                if (texture == null || texture.Width==0) { }
                else if(texture.Name == "BridgeConnectorThickness")
                {
                    return true;
                }
                GC.KeepAlive(this);
                return false;
            }
        }
        public double CalculateThicknessDefaultOverrunThreshold
        {
            get
            {
                return 1.5;
            }
        }
        /// <summary>
        /// Forwards to _CalculateThickness with the given threshold and 0 as the third argument.
        /// </summary>
        public unsafe ConnectorSize CalculateThickness(bool visualizeAsTexture, double maxOverrunThreshold)
        {
            return _CalculateThickness(visualizeAsTexture, maxOverrunThreshold, 0);
        }
        public ConnectorSize CalculateThickness(bool visualizeAsTexture)
        {
            return CalculateThickness(visualizeAsTexture, CalculateThicknessDefaultOverrunThreshold);
        }
        /// <summary>
        /// Persisted in mesh metadata; a missing key reads as false.
        /// </summary>
        public bool ModifiedByUser
        {
            get
            {
                int? modifiedByUserFlag = GetMeshData_Int("ConnectorPart_ModifiedByUser");
                GC.KeepAlive(this); return (modifiedByUserFlag != null ? modifiedByUserFlag.Value != 0 : false);
            }
            set
            {
                SetMeshData_Int("ConnectorPart_ModifiedByUser", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Connector failed some sizing constraint and need to be larger for production ready object.
        /// </summary>
        public bool SizeConstraintViolated { get { return this.sizeConstraintViolated; } set { this.sizeConstraintViolated = value; } } 
        /// <summary>
        /// Values come from mesh metadata; each absent key leaves its field NaN.
        /// </summary>
        public ConnectorSize ConnectorSizeReachedOnLastCalculation
        {
            get
            {
                var sizeReached = new ConnectorSize();
                sizeReached.attachmentDistance = GetMeshData_Double("ConnectorPart_ConnectorSizeReachedDist") ?? double.NaN;
                sizeReached.minArea = GetMeshData_Double("ConnectorPart_ConnectorSizeReachedArea") ?? double.NaN;
                sizeReached.minHeight = GetMeshData_Double("ConnectorPart_ConnectorSizeReachedHeight") ?? double.NaN;
                sizeReached.minWidth = GetMeshData_Double("ConnectorPart_ConnectorSizeReachedWidth") ?? double.NaN;
                GC.KeepAlive(this);
                return sizeReached;
            }
        }
        /// <summary>
        /// Falls back to the current m_Center1 when no last-update centre is stored.
        /// </summary>
        public Vec3 Center1OfLastUpdate
        {
            get
            {
                var value = GetMeshData_Point("ConnectorPart_Center1OfLastUpdate", false);
                GC.KeepAlive(this);
                return value ?? m_Center1;
            }
        }
        public Vec3 Center2OfLastUpdate
        {
            get
            {
                var value = GetMeshData_Point("ConnectorPart_Center2OfLastUpdate", false);
                GC.KeepAlive(this);
                return value ?? m_Center2;
            }
        }
        /// <summary>
        /// Returns the zero vector when no direction of the last update is stored.
        /// </summary>
        public Vec3 ConnectorDirectionOfLastUpdate
        {
            get
            {
                var value = GetMeshData_Direction("ConnectorPart_ConnectorDirectionOfLastUpdate", false);
                GC.KeepAlive(this);
                return value ?? Vec3.Zero;
            }
        }
        /// <summary>
        /// Stored in mesh metadata; setting it recolours the mesh immediately.
        /// </summary>
        public bool IsBadConnector
        {
            get
            {
                int? badConnectorFlag = GetMeshData_Int("ConnectorPart_BadConnector");
                GC.KeepAlive(this);
                return ((badConnectorFlag ?? 0) != 0);
            }
            set
            {
                SetMeshData_Int("ConnectorPart_BadConnector", value ? 1 : 0);
                UpdateBadConnectorVisualization();
            }
        }
        /// <summary>
        /// Order matters: the base loads the mesh data first, then connector fields are restored
        /// from it, then colours use the restored flags, then listeners get the "after"
        /// notification.
        /// </summary>
        public override void Backup_OnDataLoadedToViewerObject()
        {
            base.Backup_OnDataLoadedToViewerObject();
            this.RestoreConnectorBackupFromMeshMetaData();
            UpdateBadConnectorVisualization();
            this.RaiseOnConnectorPartUpdateEvent( false);
        }
        /// <summary>
        /// Undo/redo on an empty, disposed or detached connector is ignored.
        /// </summary>
        private void OnBackup_OnUndoRedoEvent(ViewerObject obj)
        {            
            if (this.TriangleCount == 0)  return;
            if (IsDisposedViewerObject) return;
            if (!IsAddedToViewer) return;
            // Toggling off then on forces the thickness texture to be rebuilt for the restored
            // mesh.
            if (this.VisualizeConnectorThickness)
            {
                this.VisualizeConnectorThickness = false;
                this.VisualizeConnectorThickness = true;
            }
            else
                UpdateBadConnectorVisualization();
            this.RaiseOnConnectorPartUpdateEvent(false);
        }
        /// <summary>
        /// Keeps stored geometry consistent with a moved mesh: centres are points and take the full
        /// matrix, the belt offset is a direction and skips translation; NaN values stay NaN.
        /// </summary>
        private void con_OnApplyTransformationToMesh(ViewerObject objThatChanged, Matrix4 transformationMatrixThatIsAppliedToMesh)
        {
            if (!m_Center1.isNaN_Or_Infinity) m_Center1 = transformationMatrixThatIsAppliedToMesh * m_Center1;
            if (!m_Center2.isNaN_Or_Infinity) m_Center2 = transformationMatrixThatIsAppliedToMesh * m_Center2;
            if (!m_BeltCenterOffset.isNaN_Or_Infinity) m_BeltCenterOffset = transformationMatrixThatIsAppliedToMesh.MultDirMatrix(m_BeltCenterOffset);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Re-posts itself with BeginInvoke until it runs on the viewer's thread, then raises the
        /// event through the instance method; the caller returns before handlers run.
        /// </summary>
        private static void _____RaiseOnConnectorPartUpdateEvent(ConnectorPart part, bool before_otherwise_after)
        {
            if (part != null)
            {
                if (part.Viewer.InvokeRequired)
                    part.Viewer.BeginInvoke(new OnConnectorPartUpdateEvent(_____RaiseOnConnectorPartUpdateEvent), new object[] { part, before_otherwise_after });
                else
                    part.RaiseOnConnectorPartUpdateEvent(before_otherwise_after);
            }
        }
        #region Update Bad Connector Visualization
        /// <summary>
        /// Colour precedence is bad connector first, then size-constraint violation, then the
        /// normal render material; nothing changes while the thickness texture is shown.
        /// </summary>
        public void UpdateBadConnectorVisualization()
        {
            if (VisualizeConnectorThickness) { /*will not color it at this level.*/ }
            else
            {
                var oldUseVertexColoring = UseVertexColoring;
                var oldOpacity = this.Opacity;
                // The previous opacity is reapplied after each colour change.
                if (IsBadConnector)
                {
                    UseVertexColoring = true;
                    SetVertexColors(Config.ColorParams.GetColor("ConnectorProcessor.BadConnector"));
                    Opacity = oldOpacity;
                }
                else if (this.SizeConstraintViolated)
                {
                    UseVertexColoring = true;
                    SetVertexColors(Config.ColorParams.GetColor("ConnectorProcessor.SizeConstraintViolated"));
                    Opacity = oldOpacity;
                }
                else if (UseVertexColoring)
                {
                    UseVertexColoring = false;
                    RenderMaterial = Config.ColorParams.GetRenderMaterial(PartType);
                    Opacity = oldOpacity;
                }
                // Runs in every non-thickness case so opacity matches the current vertex colouring
                // state.
                this.Opacity_UpdateToVertexColoring();
            }
        }
        #endregion Update Bad Connector Visualization

        /// <summary>
        /// Returns a copy of the struct.
        /// </summary>
        public ConnectorSize GetConnectorSizeOnMerged() { return m_SizeOnMerged; }
        /// <summary>
        /// Clears both centres to NaN and, if pull-down was tracked, asks for it to be applied
        /// again; with guessCenterNow each centre is guessed on its part using the neighbour
        /// relation between the two teeth.
        /// </summary>
        public void ResetCenterPoints(bool guessCenterNow)
        {
            this.m_Center1 = Vec3.NaN;
            this.m_Center2 = Vec3.NaN;
            if (this.PullDownToGingivaDoneOnce != null)
            {
                this.PullDownToGingivaDoneOnce = false;
                this.PullDownToGingivaRequeryApplyOnNextUpdateCallEvenWhenMeshExists = true;
            }
            if (guessCenterNow)
            {
                // Passes ToothDir.Distal when the other tooth is the mesial neighbour and Mesial
                // when it is the distal neighbour; without either relation the centre stays NaN.
                if (ReferenceEquals(this.m_tooth1.MesialNeighbor, this.m_tooth2))
                    this.m_Center1 = GuessCenter(m_part1, m_tooth1, DentalData.ToothDir.Distal);
                if (ReferenceEquals(this.m_tooth1.DistalNeighbor, this.m_tooth2))
                    this.m_Center1 = GuessCenter(m_part1, m_tooth1, DentalData.ToothDir.Mesial);
                if (ReferenceEquals(this.m_tooth2.MesialNeighbor, this.m_tooth1))
                    this.m_Center2 = GuessCenter(m_part2, m_tooth2, DentalData.ToothDir.Distal);
                if (ReferenceEquals(this.m_tooth2.DistalNeighbor, this.m_tooth1))
                    this.m_Center2 = GuessCenter(m_part2, m_tooth2, DentalData.ToothDir.Mesial);
            }
        }
        /// <summary>
        /// Looked up on Tooth1; null when Tooth1 is missing or has no such part.
        /// </summary>
        public ConnectorEditInterface EditInterface
        {
            get
            {
                if (Tooth1 == null) return null;
                var p = Tooth1.GetPartByType(ToothPartType.ConnectorEditInterface) as ConnectorEditInterface;
                GC.KeepAlive(this); return p;
            }
        }
        /// <summary>
        /// A cache is valid only while both current parts are set and pass the cache's own identity
        /// and change-number check.
        /// </summary>
        public bool IsPrecalculatedCacheForCurrentPartsValid(PrecalculatedCacheForCurrentParts c)
        {
            if (c == null) return false;
            ToothPart p;
            if (m_part1 != null && (p = m_part2) != null)
            {
                var ret = c.IsPrecalculatedCacheForCurrentPartsValid(m_part1, p);
                GC.KeepAlive(this); return ret;
            }
            return false;
        }
        /// <summary>
        /// Reads the field once so a concurrent reset cannot turn the tested value null between the
        /// two checks.
        /// </summary>
        public bool IsPrecalculatedCacheForCurrentPartsValidBottomMillingCompensation() { var c = m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation; return (c != null && IsPrecalculatedCacheForCurrentPartsValid(c)); }
        /// <summary>
        /// Returns the cached bottom milling compensation, rebuilding it when forced or stale;
        /// returns null and drops any cache when compensation does not apply.
        /// </summary>
        public PrecalculatedCacheForCurrentPartsBottomMillingCompensation UpdatePrecalculatedCacheForCurrentPartsBottomMillingCompensation(bool forceUpdate, bool forceToCreateTheCacheForAdaptationPurposesIgnoringConstructionParamsOrUserSettings, AsyncOperationWatchDog watchDog)
        {
            
            var t1 = m_tooth1;
            var t2 = m_tooth2;
            var p1 = m_part1;
            var p2 = m_part2;
            ViewerObject.MultiThreadModificationLock locked1 = null;
            // Requires the feature, two live non-empty parts and a positive milling diameter, plus
            // forced creation, mandatory mode, or optional mode with an existing cache; optional
            // mode alone never creates a cache.
            if (Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomSupported && (p1 != null) && (p2 != null) && !p1.IsDisposedViewerObject && !p2.IsDisposedViewerObject && t1!=null && t2!=null
                && (p1.TriangleCount != 0) && (p2.TriangleCount != 0)
                && (forceToCreateTheCacheForAdaptationPurposesIgnoringConstructionParamsOrUserSettings || ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(t1,t2) || (ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally(t1, t2) && this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation!=null))
                && !(GetMillingCompensationOnBottomMillingDiameterParameter(t1, t2) <= 0)
                )
            {

                // A valid cache is reused unless forceUpdate is set.
                if (!forceUpdate && IsPrecalculatedCacheForCurrentPartsValidBottomMillingCompensation())
                {
                    return m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                }
                else
                {
                    // Rebuilding happens under a modification lock on this connector; locked1
                    // holds the same lock object.
                    using (var locked2 = locked1 = new ViewerObject.MultiThreadModificationLock(this, 30000))
                    {
                        {
                            // The old cache is disposed before the build, so a failed build leaves
                            // no cache.
                            if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation != null)
                            {
                                m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.Dispose();
                                m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;
                            }
                            try
                            {
                                double thickness = Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomBlockOutOffset;
                                double diameterMilling = GetMillingCompensationOnBottomMillingDiameterParameter(t1, t2);
                                // The configured offset is added to the milling diameter and
                                // clamped at 0, so an offset of 0.1 with a diameter of 1.0 gives
                                // 1.1, while a sum below 0 becomes 0.
                                var diameter = Math.Max(0, Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomMillingDiameterOffset + diameterMilling);

                                // A NaN diameter passes the earlier positive test but is caught
                                // here; null is returned without a cache.
                                if (!(double.IsNaN(diameter) || diameter <= 0))
                                {
                                    var preferMaxUndercut = (double)Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomMaxAllowedUndercut;
                                    var skipStandardSmoothingingOfInvalidNormalsBeforeUndercut = 0.0;
                                    var showDebugInfo = Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomShowDebugMesh;
                                    var partName = Name;
                                    var nullVect = Vec3.NaN;
                                    // The current connector shape is passed only when the debug
                                    // setting asks to include it.
                                    var BottomCompensationMeshOfBothTeeth = CreateBottomMillingCompensationMeshDirectWithoutUsingCache(
                                        t1,
                                        p1,
                                        t2,
                                        p2,
                                        (Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomDebugIncludeCurrentConnectorShape
                                        ? this : null),
                                        skipStandardSmoothingingOfInvalidNormalsBeforeUndercut,
                                        nullVect,
                                        diameter,
                                        thickness,
                                        preferMaxUndercut,
                                        true,
                                        true,
                                        partName,
                                        showDebugInfo
                                        , false
                                        , watchDog

                                        );
                                    // A null mesh is still cached as a success without a mesh, so
                                    // later calls reuse that result instead of rebuilding.
                                    if (BottomCompensationMeshOfBothTeeth == null)
                                    {
                                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = new PrecalculatedCacheForCurrentPartsBottomMillingCompensation(m_part1, m_part2);
                                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = (bool?)true;
                                        return m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                    }
                                    else
                                    {
                                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = new PrecalculatedCacheForCurrentPartsBottomMillingCompensation(m_part1, m_part2);
                                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.m_BottomCompensationMeshOfBothTeeth = BottomCompensationMeshOfBothTeeth;
                                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = (bool?)true;
                                        return m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                    }
                                }
                                else
                                {
                                    return null;
                                }
                            }
                            catch (Exception exc)
                            {
                                // Failures are logged as session events; the caller receives null
                                // and no cache remains.
                                ErrorReporting.AddSessionEvent("UpdatePrecalculatedCacheForCurrentPartsBottomMillingCompensation failed for " + this.Name + " exc=" + exc);
                                return null;
                            }
                        }
                    }
                }
            }
            else
            {
                if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation != null)
                {
                    // The lock is taken only when a cache exists, and the field is checked again
                    // inside it before disposal.
                    using (locked1 = new ViewerObject.MultiThreadModificationLock(this, 30000))
                    {
                        if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation != null)
                        {
                            m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.Dispose();
                        }
                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Mandatory mode: Enabled or OptionalAndChangedByUser on either tooth turns it on, and
        /// Disabled on either tooth vetoes it.
        /// </summary>
        public static bool ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(Tooth t1, Tooth t2)
        {
            if (!Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomSupported) return false;
            bool found = false, disabledFound = false;
            for (int stage = 0; stage < 2; stage++)
            {
                Tooth t;
                if (stage == 0) t = t1;
                else t = t2;
                if (t!=null)
                {
                    var mode = t.GetConstructionParamAsEnum(ConstructionParam.connectorShapeMillingCompensationOnBottomMode, ConnectorShapeMillingCompensationOnBottomMode.Undefined);
                    // An Undefined mode on a prosthetic-tooth reconstruction counts as Enabled
                    // when the prosthetic default setting is on.
                    if (mode==ConnectorShapeMillingCompensationOnBottomMode.Undefined)
                    {
                        if (Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomDefaultForProstheticTooth)
                        {
                            if (t.ReconstructionType == ReconstructionType.ProstheticTooth)
                            {
                                mode = ConnectorShapeMillingCompensationOnBottomMode.Enabled;
                            }
                        }
                    }

                    if (mode==ConnectorShapeMillingCompensationOnBottomMode.Enabled || mode==ConnectorShapeMillingCompensationOnBottomMode.OptionalAndChangedByUser)
                    {
                        found = true;
                    }
                    if (mode == ConnectorShapeMillingCompensationOnBottomMode.Disabled)
                    {
                        disabledFound = true;
                        found = false;
                    }
                }
            }
            // For example t1 Enabled with t2 Undefined on a non-prosthetic tooth gives true, while
            // t1 Enabled with t2 Disabled gives false.
            if (disabledFound) return false;
            return found;
        }
        public bool ConnectorShapeMillingCompensationOnBottomModeShallBeUsed()
        {
            var ret = ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(this.m_tooth1, this.m_tooth2);
            GC.KeepAlive(this); return ret;
        }
        /// <summary>
        /// Optional mode: starts from the mandatory result, returns false if either tooth is
        /// Disabled, and is true when any tooth is Enabled, OptionalAndChangedByUser or
        /// OptionalByDefault.
        /// </summary>
        public static bool ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally(Tooth t1, Tooth t2)
        {
            bool found = ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(t1, t2), defaultsFound=false;
            for (int stage = 0; stage < 2; stage++)
            {
                Tooth t;
                if (stage == 0) t = t1;
                else t = t2;
                if (t != null)
                {
                    var mode = t.GetConstructionParamAsEnum(ConstructionParam.connectorShapeMillingCompensationOnBottomMode, ConnectorShapeMillingCompensationOnBottomMode.Undefined);
                    // A Disabled tooth returns at once, overriding a true mandatory result.
                    if (mode == ConnectorShapeMillingCompensationOnBottomMode.Disabled)
                    {
                        return false;
                    }
                    else
                    {
                        if (mode == ConnectorShapeMillingCompensationOnBottomMode.Enabled || mode == ConnectorShapeMillingCompensationOnBottomMode.OptionalAndChangedByUser)
                        {
                            found = true;
                        }
                        if (mode == ConnectorShapeMillingCompensationOnBottomMode.OptionalByDefault)
                        {
                            defaultsFound = true;
                        }
                    }
                }
            }
            // For example t1 OptionalByDefault with t2 Undefined gives true, while two Undefined
            // teeth without the prosthetic default give false.
            if (!found && !defaultsFound) return false; // No defaults were possible
            return true;
        }
        public bool ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally()
        {
            bool ret = ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally(this.m_tooth1, this.m_tooth2);
            GC.KeepAlive(this); return ret;
        }
        /// <summary>
        /// Provisionals need a non-empty prepline; any tooth lacking both a restoration base and a
        /// prepline part also counts as impossible.
        /// </summary>
        public static bool IsMinimumDistanceToScanDataOnBottomNotPossibleAtAll(Tooth t)
        {
            if (t == null) return true; // Does not exist, so can not be considered a big problem.
            if (ReconstructionTypeCollection.Provisionals.Contains(t.ReconstructionType))
            {
                if (t[ToothPartType.ToothPrepline] == null || t[ToothPartType.ToothPrepline].TriangleCount == 0)
                    return true; // We don't know exact bottom if that scan data lacks on starting prepline.
            }
            if (t[ToothPartType.RestorationBase] == null && t[ToothPartType.ToothPrepline] == null)
                return true; // We don't have any scan data supporting this tooth, so we can't really do anything.
            return false;
        }
        #region ConnectorMarkedForDelete
        /// <summary>
        /// Getter reads the metadata flag. Setting true marks, disables serialization, removes from
        /// the viewer and clears the bad flag; setting false acts only when currently marked,
        /// reversing those steps and flagging an empty mesh as bad.
        /// </summary>
        public bool ConnectorMarkedForDelete { get { int? var = GetMeshData_Int("ConnectorPart_MarkedForDelete"); GC.KeepAlive(this); return (var ?? 0) > 0; } set { if (value) { SetMeshData_Int("ConnectorPart_MarkedForDelete", 1); SerializationDisabled = true; IsAddedToViewer = false; _ConnectorMarkedForDeleteLastStateForRefreshPurposes = true; IsBadConnector = false; } else { if ((GetMeshData_Int("ConnectorPart_MarkedForDelete") ?? 0) > 0 || (_ConnectorMarkedForDeleteLastStateForRefreshPurposes == true)) { SetMeshData_Int("ConnectorPart_MarkedForDelete", 0); SerializationDisabled = false; IsAddedToViewer = true; _ConnectorMarkedForDeleteLastStateForRefreshPurposes = false; if (VertexCount == 0) IsBadConnector = true; } } } }
        #endregion Methods : ConnectorMarkedForDelete

        /// <summary>
        /// Base for caches tied to a specific pair of parts; it stores weak references so the cache
        /// does not keep parts alive, plus change-number snapshots taken at creation.
        /// </summary>
        [Serializable]
        public abstract class PrecalculatedCacheForCurrentParts : IDisposable
        {
            public WeakReferenceT<ToothPart> cachePart1;
            public ViewerObjectChangeNumbers cachePart1ChangedNumbers;
            public WeakReferenceT<ToothPart> cachePart2;
            public ViewerObjectChangeNumbers cachePart2ChangedNumbers;
            public PrecalculatedCacheForCurrentParts(ToothPart m_part1, ToothPart m_part2)
            {
                cachePart1 = m_part1 != null ? new WeakReferenceT<ToothPart>(m_part1) : null;
                cachePart2 = m_part2 != null ? new WeakReferenceT<ToothPart>(m_part2) : null;
                cachePart1ChangedNumbers = new ViewerObjectChangeNumbers(m_part1);
                cachePart2ChangedNumbers = new ViewerObjectChangeNumbers(m_part2);
                GC.KeepAlive(this);
            }
            ~PrecalculatedCacheForCurrentParts()
            {
                Dispose(false);
            }
            /// <summary>
            /// Valid only when both weak references still point to the same part objects and each
            /// stored snapshot matches its part through the != operator; any collected or replaced
            /// part invalidates it.
            /// </summary>
            public virtual bool IsPrecalculatedCacheForCurrentPartsValid(ToothPart m_part1, ToothPart m_part2)
            {
                var cached1 = cachePart1;
                if (cached1 == null || m_part1 == null || !ReferenceEquals(cached1.Target, m_part1)) return false;
                if (cachePart1ChangedNumbers != (ViewerObject)m_part1) return false;
                var cached2 = cachePart2;
                if (cached2 == null || m_part2 == null || !ReferenceEquals(cached2.Target, m_part2)) return false;
                if (cachePart2ChangedNumbers != (ViewerObject)m_part2) return false;
                return true;
            }
            protected virtual void Dispose(bool disposing)
            {
                cachePart1 = null;
                cachePart2 = null;
            }
            /// <summary>
            /// Standard dispose pattern: the finalizer calls Dispose(false), and explicit disposal
            /// suppresses it.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Holds the compensation mesh and its success flag; both are non-serialized, so a
        /// deserialized cache has neither.
        /// </summary>
        [Serializable]
        public class PrecalculatedCacheForCurrentPartsBottomMillingCompensation : PrecalculatedCacheForCurrentParts
        {
            [NonSerialized]
            public ViewerObject m_BottomCompensationMeshOfBothTeeth;
            /// <summary>
            /// Holds a boxed bool?; null means no build result recorded.
            /// </summary>
            [NonSerialized]
            public ValueType m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess;
            public PrecalculatedCacheForCurrentPartsBottomMillingCompensation(ToothPart m_part1, ToothPart m_part2) : base(m_part1, m_part2)
            {
            }
            /// <summary>
            /// Disposes the owned mesh and clears both fields so the cache no longer reports a
            /// result.
            /// </summary>
            private void ReleaseCompensationMesh()
            {
                if (m_BottomCompensationMeshOfBothTeeth != null)
                    m_BottomCompensationMeshOfBothTeeth.Dispose();
                m_BottomCompensationMeshOfBothTeeth = null;
                m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = null;
            }
            /// <summary>
            /// Releases the mesh first, with base disposal in finally so weak references are
            /// dropped even if mesh disposal throws.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try
                {
                    ReleaseCompensationMesh();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
