/*
 * Models a bridge connector mesh that joins two teeth, holding both teeth and the tooth part on
 * each one that it attaches to. Connector state such as the center points, belt offset, profile
 * curve and wanted sizes is written into mesh metadata by StoreConnectorBackupToMeshMetaData and
 * read back by RestoreConnectorBackupFromMeshMetaData, which the backup-load hook calls before it
 * recolors and raises the update event. Bad-connector and size-violation states are shown through
 * vertex colors, while thickness is shown through texture slot 2, which takes priority over them.
 * A disposable cache, valid only while both parts keep the same identity and change numbers, holds
 * the bottom milling compensation mesh. Static helpers decide from construction parameters and
 * application settings which part of a tooth gets connected and which connection modes apply.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using DentalBaseDotNet;
using DentalBase;
using DentalConfig;
using DentalHelper;
using DentalData;
using DentalHelper.MeshAdapterOperations;

namespace DentalProcessors
{
    /// <summary>
    /// Selects which size limits apply to a connector. The ConnectorSizeType property stores it as
    /// a construction parameter of tooth 1 and maps 0, 1 and 2 onto these members.
    /// </summary>
    public enum ConnectorSizeType
    {
        AreaOnly = 0,
        WidthAndHeightOnly = 1,
        AreaAndWidthAndHeight = 2
    }

    [Serializable]
    public partial class ConnectorPart : ToothPart
    {
        /// <summary>
        /// Size limits or results of a connector. ConnectorSizeReachedOnLastCalculation fills every
        /// field from mesh metadata and leaves a field NaN when its key is missing.
        /// </summary>
        [Serializable]
        public struct ConnectorSize
        {
            public double minArea;
            public double attachmentDistance;
            public double minWidth;
            public double minHeight;	// The height is the size of the connector in occlusal direction.
        }

        /// <summary>
        /// Backing delegate for OnConnectorPartUpdate. It is not serialized, so deserialized
        /// connectors start with no subscribers.
        /// </summary>
        [NonSerialized]
        private OnConnectorPartUpdateEvent _OnConnectorPartUpdate;
        /// <summary>
        /// ResetCenterPoints only changes this flag when it already has a value: it sets it to
        /// false and asks for the pull-down to be applied again on the next update.
        /// </summary>
        public bool? PullDownToGingivaDoneOnce;
        [NonSerialized]
        public bool? PullDownToGingivaRequeryApplyOnNextUpdateCallEvenWhenMeshExists;

        /// <summary>
        /// Connector end points on part 1 and part 2 and the belt offset, in mesh coordinates. NaN
        /// means unknown. con_OnApplyTransformationToMesh moves them together with the mesh, and
        /// the backup methods copy them into mesh metadata.
        /// </summary>
        public Vec3 m_Center1 = new Vec3();
        public Vec3 m_Center2 = new Vec3();
        public Vec3 m_BeltCenterOffset = new Vec3();
        public DateTime? ConnectorViewFeatureLastInitializationTime;

        /// <summary>
        /// Keeps the last marked-for-delete state outside the mesh metadata, so the unmark path of
        /// ConnectorMarkedForDelete and RestoreConnectorBackupFromMeshMetaData still see a delete
        /// mark after the metadata changes.
        /// </summary>
        bool? _ConnectorMarkedForDeleteLastStateForRefreshPurposes;
        /// <summary>
        /// Null means no explicit choice; the EnableToothToToothUserConstraints getter then falls
        /// back to the application default.
        /// </summary>
        bool? _EnableToothToToothUserConstraints;
        
        /// <summary>
        /// Requested thickness display. The VisualizeConnectorThickness getter also requires a
        /// texture in slot 2, so this field alone does not say whether thickness is shown.
        /// </summary>
        bool m_VisualizeConnectorThickness = false;
        private bool _SizeConstraintViolated = false;

        /// <summary>
        /// The two connected parts and their teeth. tooth_Changed swaps a part when
        /// GetToothPartToBeConnected picks a different one for its tooth.
        /// </summary>
        ToothPart m_part1;
        ToothPart m_part2;
        Tooth m_tooth1;
        Tooth m_tooth2;
        bool isToothToTooth = false;
        CircularProfileCurve m_ProfileCurve = new CircularProfileCurve();
        /// <summary>
        /// Returned unchanged by GetConnectorSizeOnMerged.
        /// </summary>
        ConnectorSize m_SizeOnMerged;

        /// <summary>
        /// Bottom milling compensation cache. It is not serialized, is rebuilt or dropped by
        /// UpdatePrecalculatedCacheForCurrentPartsBottomMillingCompensation and is released by
        /// DeletePrecalculatedCaches.
        /// </summary>
        [NonSerialized]
        private PrecalculatedCacheForCurrentPartsBottomMillingCompensation m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
        [NonSerialized]
        private bool _insideConnectorProcessorControl;

        /// <summary>
        /// Static and therefore shared by all connectors. InitToothToToothSettings skips its work
        /// when this is true.
        /// </summary>
        public static bool _ToothToToothSettingsInitialized = false;

        /// <summary>
        /// Add and remove are marked Synchronized, so each runs under a lock on this instance and
        /// two concurrent subscriptions cannot lose a handler while Delegate.Combine or
        /// Delegate.Remove rebuilds the invocation list.
        /// </summary>
        public event OnConnectorPartUpdateEvent OnConnectorPartUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _OnConnectorPartUpdate = (OnConnectorPartUpdateEvent)Delegate.Combine(_OnConnectorPartUpdate, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _OnConnectorPartUpdate = (OnConnectorPartUpdateEvent)Delegate.Remove(_OnConnectorPartUpdate, value);
            }
        }

        /// <summary>
        /// Reads the delegate into a local once, so a handler removed on another thread between the
        /// null test and the call cannot make the call hit null. Handlers run on the calling
        /// thread; RaiseOnConnectorPartUpdateEvent is the entry that moves the call to the viewer
        /// thread first.
        /// </summary>
        protected void raise_OnConnectorPartUpdate(ConnectorPart part, bool before_otherwise_after)
        {
            OnConnectorPartUpdateEvent handler = _OnConnectorPartUpdate;
            if (handler != null)
            {
                handler(part, before_otherwise_after);
            }
        }

        /// <summary>
        /// Base for caches computed from the two connected parts. It holds each part through a
        /// WeakReferenceT together with a snapshot of that part's ViewerObjectChangeNumbers, taken
        /// when the cache is built.
        /// </summary>
        [Serializable]
        public abstract class PrecalculatedCacheForCurrentParts : IDisposable
        {
            public WeakReferenceT<ToothPart> cachePart1;
            public ViewerObjectChangeNumbers cachePart1ChangedNumbers;
            public WeakReferenceT<ToothPart> cachePart2;
            public ViewerObjectChangeNumbers cachePart2ChangedNumbers;

            /// <summary>
            /// A null part gives a null reference, which later makes
            /// IsPrecalculatedCacheForCurrentPartsValid return false. Change numbers are captured
            /// for both arguments either way.
            /// </summary>
            public PrecalculatedCacheForCurrentParts(ToothPart m_part1, ToothPart m_part2)
            {
                cachePart1 = (m_part1 is not null) ? new WeakReferenceT<ToothPart>(m_part1) : null;
                cachePart2 = (m_part2 is not null) ? new WeakReferenceT<ToothPart>(m_part2) : null;
                this.cachePart1ChangedNumbers = new ViewerObjectChangeNumbers(m_part1);
                this.cachePart2ChangedNumbers = new ViewerObjectChangeNumbers(m_part2);
            }

            /// <summary>
            /// Valid only when both stored references exist, their targets are the very instances
            /// passed in, and both change-number snapshots still compare equal to those parts.
            /// Every other path returns false, including a released target. For example, if m_part1
            /// was edited after the snapshot, the first comparison fails and the cache is stale
            /// even though both instances match.
            /// </summary>
            public virtual bool IsPrecalculatedCacheForCurrentPartsValid(ToothPart m_part1, ToothPart m_part2)
            {
                WeakReferenceT<ToothPart> cachePart1 = this.cachePart1;
                if (cachePart1 is not null)
                {
                    if (m_part1 is not null && object.ReferenceEquals(cachePart1.Target, m_part1))
                    {
                        if (this.cachePart1ChangedNumbers != m_part1)
                        {
                            return false;
                        }
                        WeakReferenceT<ToothPart> cachePart2 = this.cachePart2;
                        if (cachePart2 is not null)
                        {
                            if (m_part2 is not null && object.ReferenceEquals(cachePart2.Target, m_part2))
                            {
                                if (this.cachePart2ChangedNumbers != m_part2)
                                {
                                    return false;
                                }
                                return true;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }

            /// <summary>
            /// Both branches only drop the part references. The derived class disposes its mesh
            /// before it calls this.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.cachePart1 = null;
                    this.cachePart2 = null;
                }
                else
                {
                    this.cachePart1 = null;
                    this.cachePart2 = null;
                }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize((object)this);
            }
        }

        /// <summary>
        /// Adds the compensation mesh and a success marker to the base cache. Neither is
        /// serialized, so a deserialized cache carries no mesh.
        /// </summary>
        [Serializable]
        public class PrecalculatedCacheForCurrentPartsBottomMillingCompensation : PrecalculatedCacheForCurrentParts
        {
            [NonSerialized]
            public ViewerObject m_BottomCompensationMeshOfBothTeeth;
            /// <summary>
            /// Holds a boxed true after a successful update, even when no mesh was produced.
            /// Dispose resets it to null.
            /// </summary>
            [NonSerialized]
            public ValueType m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess;

            public PrecalculatedCacheForCurrentPartsBottomMillingCompensation(ToothPart m_part1, ToothPart m_part2)
                : base(m_part1, m_part2)
            {

            }

            /// <summary>
            /// For both values of disposing, it disposes and clears the mesh, clears the success
            /// marker and then calls the base Dispose in a finally block, so the part references
            /// are dropped even if the mesh dispose throws.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        ViewerObject viewerObject = this.m_BottomCompensationMeshOfBothTeeth;
                        if (viewerObject is not null)
                        {
                            viewerObject.Dispose();
                        }
                        this.m_BottomCompensationMeshOfBothTeeth = null;
                        this.m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = default;
                        return;
                    }
                    finally
                    {
                        base.Dispose(true);
                    }
                }
                try
                {
                    ViewerObject viewerObject = this.m_BottomCompensationMeshOfBothTeeth;
                    if (viewerObject is not null)
                    {
                        viewerObject.Dispose();
                    }
                    this.m_BottomCompensationMeshOfBothTeeth = null;
                    this.m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = default;
                    return;
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Runs after deserialization. Removing the transformation handler before adding it leaves
        /// exactly one subscription. Mesh-change subscriptions are only restored when both parts
        /// exist and neither they nor this connector are disposed. Last, the static tooth-to-tooth
        /// settings are pushed to Module1.
        /// </summary>
        [OnDeserialized()]
        public void OnConnectorPartDeserialized(StreamingContext context)
        {
            OnApplyTransformationToMeshEvent con_OnApplyTransformationToMesh = this.con_OnApplyTransformationToMesh;
            this.OnApplyTransformationToMesh -= con_OnApplyTransformationToMesh;
            con_OnApplyTransformationToMesh = this.con_OnApplyTransformationToMesh;
            this.OnApplyTransformationToMesh += con_OnApplyTransformationToMesh;

            ToothPart m_part2;
            ToothPart m_part1 = this.m_part1;

            if (m_part1 is not null && !m_part1.IsDisposedViewerObject)
            {
                m_part2 = this.m_part2;
                if (m_part2 is not null && !m_part2.IsDisposedViewerObject && !this.IsDisposedViewerObject)
                {
                    this.RegisterMeshModifiedEvents();
                }
            }
            InitToothToToothSettings();
        }

        /// <summary>
        /// Passes the two tooth-to-tooth distance settings and the debug and smoothing options from
        /// the application settings to Module1, unless the shared static flag is already set.
        /// </summary>
        public static void InitToothToToothSettings()
        {
            if (!_ToothToToothSettingsInitialized)
            {
                float maxDistanceBetweenTeeth = Config.ApplicationSettings.BridgeConnectorToothToToothMaxDistanceBetweenTeeth;
                float maxConnectionDistance = Config.ApplicationSettings.BridgeConnectorToothToToothMaxConnectionDistance;
                Module1.SetToothToToothDistances(maxConnectionDistance, maxDistanceBetweenTeeth);
                bool disableSmoothing = Config.ApplicationSettings.BridgeConnectorToothToToothDisableSmoothing;
                bool debug = Config.ApplicationSettings.DebugBridgeConnectorToothToTooth;
                Module1.SetToothToToothOptions(debug, disableSmoothing);
            }
        }

        /// <summary>
        /// Both the managed and the finalizer path end up releasing the cache and event
        /// subscriptions. The base Dispose runs in a finally block, so it runs even when that
        /// release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposeManaged();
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
                    this.ReleaseConnectorResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        #region  Backup / restore

        /// <summary>
        /// Extends the base metadata backup, or a new dictionary when the base returns null, with
        /// four keys. They hold the current field values themselves, so later reassignment of those
        /// fields does not change what was stored.
        /// </summary>
        public override Dictionary<string, object> GetMetaDataBackup()
        {
            Dictionary<string, object> dictionary = base.GetMetaDataBackup();
            if (dictionary is null)
            {
                dictionary = new Dictionary<string, object>();
            }
            dictionary["ProfileCurve"] = this.m_ProfileCurve;
            dictionary["Center1"] = this.m_Center1;
            dictionary["Center2"] = this.m_Center2;
            dictionary["BeltCenterOffset"] = this.m_BeltCenterOffset; 
            return dictionary;
        }

        #endregion

        public Tooth Tooth1
        {
            get
            {
                return m_tooth1;
            }
        }

        public Tooth Tooth2
        {
            get
            {
                return m_tooth2;
            }
        }

        /// <summary>
        /// Builds a new two-element array on every call, with tooth 1 first; entries may be null.
        /// </summary>
        public Tooth[] Tooth1And2
        {
            get
            {
                return new Tooth[2] { this.Tooth1, this.Tooth2 };
            }
        }

        /// <summary>
        /// Pairs each tooth with its connected part in a new array: index 0 is tooth 1 with part 1,
        /// index 1 is tooth 2 with part 2.
        /// </summary>
        public KeyValuePair<Tooth, ToothPart>[] ToothAndPart1And2
        {
            get
            {
                return new KeyValuePair<Tooth, ToothPart>[2] { new KeyValuePair<Tooth, ToothPart>(this.Tooth1, this.Part1), new KeyValuePair<Tooth, ToothPart>(this.Tooth2, this.Part2) };
            }
        }

        public ToothPart Part1
        {
            get
            {
                return m_part1;
            }
        }

        public ToothPart Part2
        {
            get
            {
                return m_part2;
            }
        }

        /// <summary>
        /// New array on every call, with part 1 first.
        /// </summary>
        public ToothPart[] Part1And2
        {
            get
            {
                return new ToothPart[2] { this.Part1, this.Part2 };
            }
        }

        public CircularProfileCurve ProfileCurve
        {
            get
            {
                return m_ProfileCurve;
            }
            set
            {
                m_ProfileCurve = value;
            }
        }

        public bool IsToothToTooth
        {
            get
            {
                return isToothToTooth;
            }
            set
            {
                isToothToTooth = value;
            }
        }

        /// <summary>
        /// Only stores the flag; this member does not read it.
        /// </summary>
        public void SetIsInsideConnectorProcessorControl(bool value)
        {
            _insideConnectorProcessorControl = value;
        }

        /// <summary>
        /// Shortcut with no watchdog-independent options: it forwards to the four-argument
        /// UpdateConnector with fixed flag values.
        /// </summary>
        public void UpdateConnector(AsyncOperationWatchDog watchDog)
        {
            this.UpdateConnector(false, true, false, watchDog);
        }

        /// <summary>
        /// The getter reports true only when the flag is set and texture slot 2 holds a texture.
        /// </summary>
        public bool VisualizeConnectorThickness
        {
            get
            {
                return m_VisualizeConnectorThickness && GetTexture(2) is not null;
            }

            set
            {
                HourGlassHolder h = null;
                // Acts when the requested value differs from the flag, or when it disagrees with
                // whether the thickness texture is set up, so setting true again repairs a lost
                // texture.
                if (m_VisualizeConnectorThickness != value || value != VisualizeConnectorThicknessHasTextureInitialized)
                {
                    m_VisualizeConnectorThickness = value;
                    // Thickness is only computed for a non-empty mesh that is not tooth-to-tooth.
                    // Otherwise the flag ends up false even if true was requested, and the texture
                    // is cleared and the bad-connector colors are reapplied.
                    if (value && TriangleCount > 0 && !this.IsToothToTooth)
                    {
                        using (h = new HourGlassHolder())
                        {
                            this.UseVertexColoring = false;
                            this.CalculateThickness(true);
                            this.RefreshTextureCoordinates();
                        }
                    }
                    else
                    {
                        this.SetTexture(2, false, null);
                        m_VisualizeConnectorThickness = false; // Just to be sure
                        this.UpdateBadConnectorVisualization();
                    }
                }
            }
        }

        /// <summary>
        /// Initialized means slot 2 holds a texture with non-zero width named
        /// "BridgeConnectorThickness"; any other texture there counts as not initialized.
        /// </summary>
        public bool VisualizeConnectorThicknessHasTextureInitialized
        {
            get
            {
                ITexture t = this.GetTexture(2);
                if (t is null || t.Width == 0 || t.Name != "BridgeConnectorThickness")
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 1.5 is max overrun by default.
        /// </summary>
        public double CalculateThicknessDefaultOverrunThreshold
        {
            get { return 1.5; }
        }

        /// <summary>
        /// Forwards to _CalculateThickness with 0 as the third argument.
        /// </summary>
        public ConnectorSize CalculateThickness(bool visualizeAsTexture, double maxOverrunThreshold)
        {
            return this._CalculateThickness(visualizeAsTexture, maxOverrunThreshold, 0L);
        }

        /// <summary>
        /// Uses the default overrun threshold of 1.5.
        /// </summary>
        public ConnectorSize CalculateThickness(bool visualizeAsTexture)
        {
            return this.CalculateThickness(visualizeAsTexture, this.CalculateThicknessDefaultOverrunThreshold);
        }

        /// <summary>
        /// Stored as 1 or 0 in mesh metadata, so it travels with the mesh data; a missing key reads
        /// as false.
        /// </summary>
        public bool ModifiedByUser
        {
            get
            {
                return this.GetMeshData_Int("ConnectorPart_ModifiedByUser").GetValueOrDefault(0) != 0;
            }

            set
            {
                this.SetMeshData_Int("ConnectorPart_ModifiedByUser", value ? 1 : 0);
            }
        }

        public bool SizeConstraintViolated
        {
            get
            {
                return this._SizeConstraintViolated;
            }
            
            set
            {
                this._SizeConstraintViolated = value;
            }
        }

        /// <summary>
        /// Reads the four size values written to mesh metadata. Each missing key gives NaN in its
        /// field.
        /// </summary>
        public ConnectorSize ConnectorSizeReachedOnLastCalculation
        {
            get
            {
                ConnectorSize result = new ConnectorSize();
                result.attachmentDistance = this.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedDist") ?? double.NaN;
                result.minArea = this.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedArea") ?? double.NaN;
                result.minHeight = this.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedHeight") ?? double.NaN;
                result.minWidth = this.GetMeshData_Double("ConnectorPart_ConnectorSizeReachedWidth") ?? double.NaN;
                return result;
            }
        }

        /// <summary>
        /// Can be NaN.
        /// </summary>
        public Vec3 Center1OfLastUpdate 
        {
            // Uses the point stored in mesh metadata when present, else the live m_Center1.
            get
            {
                return this.GetMeshData_Point("ConnectorPart_Center1OfLastUpdate", false) ?? m_Center1;
            }
        }

        /// <summary>
        ///  Can be NaN.
        /// </summary>
        public Vec3 Center2OfLastUpdate
        {
            // Same lookup as Center1OfLastUpdate, with m_Center2 as the fallback.
            get
            {
                return this.GetMeshData_Point("ConnectorPart_Center2OfLastUpdate", false) ?? m_Center2;
            }
        }

        public Vec3 ConnectorDirectionOfLastUpdate
        {
            get
            {
                // Falls back to the zero vector when no direction was stored.
                return this.GetMeshData_Direction("ConnectorPart_ConnectorDirectionOfLastUpdate", false) ?? Vec3.Zero;
            }
        }

        public bool IsBadConnector
        {
            get
            {
                // Stored as 1 or 0 in mesh metadata; a missing key reads as false.
                return this.GetMeshData_Int("ConnectorPart_BadConnector").GetValueOrDefault(0) != 0;
            }
            set
            {
                // The setter recolors right away, so setting the flag is enough to update the
                // display.
                this.SetMeshData_Int("ConnectorPart_BadConnector", (value) ? 1 : 0); 
                this.UpdateBadConnectorVisualization();
            }
        }


        /// <summary>
        /// Be aware, sometimes all must be restored manually with "RestoreConnectorBackupFromMeshMetaData".
        /// </summary>
        public override void Backup_OnDataLoadedToViewerObject()
        {
            // Order: the base restores the mesh, then the connector fields are read back from its
            // metadata, then the colors follow the restored flags, and the after-update event
            // fires last so handlers see the final state.
            base.Backup_OnDataLoadedToViewerObject();

            RestoreConnectorBackupFromMeshMetaData();

            this.UpdateBadConnectorVisualization();
            RaiseOnConnectorPartUpdateEvent(false);
        }

        /// <summary>
        /// Does nothing while thickness is shown. Otherwise the bad-connector color wins over the
        /// size-violation color, and when neither applies an existing vertex coloring is replaced
        /// by the render material of the part type.
        /// </summary>
        public void UpdateBadConnectorVisualization()
        {
            if (!this.VisualizeConnectorThickness)
            {
                bool isVertexColored = this.UseVertexColoring;
                // Opacity is read before and written back after each color or material change, so
                // the part keeps its current opacity.
                double currentOpactiyValue = this.Opacity;
                
                if (this.IsBadConnector)
                {
                    this.UseVertexColoring = true;
                    Color c = Config.ColorParams.GetColor("ConnectorProcessor.BadConnector");
                    this.SetVertexColors(c, true);
                    this.Opacity = currentOpactiyValue;
                }
                else
                {
                    if (this.SizeConstraintViolated)
                    {
                        this.UseVertexColoring = true;
                         
                        Color c = Config.ColorParams.GetColor("ConnectorProcessor.SizeConstraintViolated");
                        this.SetVertexColors(c, true);
                        this.Opacity = currentOpactiyValue;
                    }
                    else
                    {
                        // The material is reset only when vertex coloring was on, so a connector
                        // that was already fine keeps its material untouched.
                        if (this.UseVertexColoring)
                        {
                            this.UseVertexColoring = false;
                            RenderMaterial r = Config.ColorParams.GetRenderMaterial(this.PartType);
                            this.RenderMaterial = r;
                            this.Opacity = currentOpactiyValue;
                        }
                        // else: Everythings fine, no need to change anything.
                    }
                }
                this.Opacity_UpdateToVertexColoring();
            }
        }

        public ConnectorSize GetConnectorSizeOnMerged()
        {
            // Returns the stored struct as a copy.
            return m_SizeOnMerged;
        }

        /// <summary>
        /// Clears both centers to NaN. When guessCenterNow is true, each center is guessed on the
        /// side of its part that faces the other tooth. For example, if tooth 2 is the mesial
        /// neighbor of tooth 1, m_Center1 is guessed on the mesial side of part 1. If a tooth
        /// matches neither neighbor relation, its center stays NaN. Guessing reads the neighbors of
        /// both teeth, so both must be non-null.
        /// </summary>
        public void ResetCenterPoints(bool guessCenterNow)
        {
            m_Center1 = Vec3.NaN;
            m_Center2 = Vec3.NaN;
            if (this.PullDownToGingivaDoneOnce.HasValue)
            {
                // Only a connector whose pull-down flag already has a value is marked to have the
                // pull-down reapplied on the next update, even when a mesh exists.
                this.PullDownToGingivaDoneOnce = false;
                this.PullDownToGingivaRequeryApplyOnNextUpdateCallEvenWhenMeshExists = true;
            }

            if (guessCenterNow)
            {
                if (object.ReferenceEquals(this.m_tooth1.MesialNeighbor, this.m_tooth2))
                {
                    Vec3 c = this.GuessCenter(m_part1, m_tooth1, ToothDir.Mesial);
                    m_Center1 = c;
                }
                if (object.ReferenceEquals(this.m_tooth1.DistalNeighbor, this.m_tooth2))
                {
                    Vec3 distalNeighbor = this.GuessCenter(m_part1, m_tooth1, ToothDir.Distal);
                    m_Center1 = distalNeighbor;
                }
                if (object.ReferenceEquals(this.m_tooth2.MesialNeighbor, this.m_tooth1))
                {
                    Vec3 mesialNeighbor = this.GuessCenter(m_part2, m_tooth2, ToothDir.Mesial);
                    m_Center2 = mesialNeighbor;
                }
                if (object.ReferenceEquals(this.m_tooth2.DistalNeighbor, this.m_tooth1))
                {
                    Vec3 distalNeighbor = this.GuessCenter(m_part2, m_tooth2, ToothDir.Distal);
                    m_Center2 = distalNeighbor;
                }
            }
        }

        /// <summary>
        /// Returns null when no edit interface is available.
        /// </summary>
        public ConnectorEditInterface EditInterface
        {
            get
            {
                // Only tooth 1 is searched for the edit interface part.
                if (this.Tooth1 is null)
                {
                    return null;
                }
                ConnectorEditInterface e = this.Tooth1.GetPartByType(ToothPartType.ConnectorEditInterface) as ConnectorEditInterface;
                return e;
            }
        }

        /// <summary>
        /// False for a null cache or when either connected part is null; otherwise the cache
        /// compares itself against the current parts.
        /// </summary>
        public bool IsPrecalculatedCacheForCurrentPartsValid(PrecalculatedCacheForCurrentParts c)
        {
            if (c is null)
            {
                return false;
            }
            ToothPart m_part1 = this.m_part1;
            if (m_part1 is not null)
            {
                ToothPart m_part2 = this.m_part2;
                if (m_part2 is not null)
                {
                    return c.IsPrecalculatedCacheForCurrentPartsValid(m_part1, m_part2);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// True only when a bottom milling compensation cache exists and still matches both parts.
        /// </summary>
        public bool IsPrecalculatedCacheForCurrentPartsValidBottomMillingCompensation()
        {
            return this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation is not null && this.IsPrecalculatedCacheForCurrentPartsValid(this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation);
        }

        /// <summary>
        /// Returns null when the teeth are not in good state
        /// or the bottom milling compensation is not active.
        /// </summary>
        public PrecalculatedCacheForCurrentPartsBottomMillingCompensation UpdatePrecalculatedCacheForCurrentPartsBottomMillingCompensation(bool forceUpdate, bool forceToCreateTheCacheForAdaptationPurposesIgnoringConstructionParamsOrUserSettings, AsyncOperationWatchDog watchDog)
        {
            // Runs a chain of gates: the feature setting, both parts present and not disposed,
            // both teeth present, both parts non-empty, the mode check and a positive milling
            // diameter. If every gate passes, a still-valid cache is returned unless forceUpdate
            // is set; otherwise the old cache is disposed and a new one is built under the
            // modification lock. If any gate fails, the code falls through to the end, where an
            // existing cache is disposed and null is returned.
            if (Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomSupported)
            {
                ToothPart m_part2;
                ToothPart m_part1 = this.m_part1;
                if (m_part1 is not null)
                {
                    m_part2 = this.m_part2;
                    if (m_part2 is not null)
                    {
                        if (!m_part1.IsDisposedViewerObject && !m_part2.IsDisposedViewerObject)
                        {
                            if (this.m_tooth1 is not null && this.m_tooth2 is not null) /* Teeth are available */
                            {
                                if (m_part1.TriangleCount != 0 && m_part2.TriangleCount != 0) /* Parts are filled with data */
                                {
                                    // In optional mode a cache is only kept up to date when one
                                    // already exists; optional mode alone never creates one.
                                    if (forceToCreateTheCacheForAdaptationPurposesIgnoringConstructionParamsOrUserSettings || ConnectorPart.ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(this.m_tooth1, this.m_tooth2) || (ConnectorPart.ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally(this.m_tooth1, this.m_tooth2) && this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation is not null)) /* Cutting mode is active */
                                    {
                                        if (!(ConnectorPart.GetMillingCompensationOnBottomMillingDiameterParameter(this.m_tooth1, this.m_tooth2) <= 0.0)) /* Tools are available */
                                        {
                                            if (!forceUpdate && this.IsPrecalculatedCacheForCurrentPartsValidBottomMillingCompensation()) /* Last cache is still valid */
                                            {
                                                return this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                            }
                                            // need to free here too, since all other abort scenarios also free this cache:
                                            using (MultiThreadModificationLock lock1 = new MultiThreadModificationLock(this, 30000, false))
                                            {
                                                // The old cache is disposed before the new
                                                // computation, so every exit below, including a bad
                                                // diameter or an exception, leaves no stale cache
                                                // behind.
                                                PrecalculatedCacheForCurrentPartsBottomMillingCompensation m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                                if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation is not null)
                                                {
                                                    m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.Dispose();
                                                    this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;
                                                }
                                                try
                                                {
                                                    double fact_cutterwidth = Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomBlockOutOffset;
                                                    // Diameter is the tooth parameter plus the
                                                    // configured offset, clamped at 0. For example, a
                                                    // parameter of 1.0 with an offset of -0.2 gives 0.8,
                                                    // while 0.1 with -0.2 gives max(0, -0.1) = 0, which
                                                    // returns null below.
                                                    double millingDiameter = Math.Max(0.0, ConnectorPart.GetMillingCompensationOnBottomMillingDiameterParameter(this.m_tooth1, this.m_tooth2) + Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomMillingDiameterOffset);
                                                    if (!double.IsNaN(millingDiameter) && !(millingDiameter <= 0.0))
                                                    {
                                                        double maxUndercut = (float)Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomMaxAllowedUndercut;
                                                        Vec3 centerTop = Vec3.NaN;
                                                        double attachmentCenterMarginalExpansion = 0.0;
                                                        bool debugThisCreation = Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomShowDebugMesh;
                                                        string objectNameForDebugging = this.Name;
                                                        ConnectorPart optionalConnectorPartToInclude = null;
                                                        if (Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomDebugIncludeCurrentConnectorShape)
                                                        {
                                                            optionalConnectorPartToInclude = this;
                                                        }

                                                        // Builds the compensation mesh from both teeth and
                                                        // parts. The current connector shape is only
                                                        // included when the debug setting asks for it.
                                                        ViewerObject m_BottomCompensationMeshOfBothTeeth = this.CreateBottomMillingCompensationMeshDirectWithoutUsingCache(this.m_tooth1, this.m_part1, this.m_tooth2, this.m_part2, optionalConnectorPartToInclude, attachmentCenterMarginalExpansion, centerTop, millingDiameter, fact_cutterwidth, maxUndercut, true, true, objectNameForDebugging, debugThisCreation, false, watchDog);

                                                        // A null mesh is still cached with the success
                                                        // marker set, so later calls find a valid cache and
                                                        // do not recompute while the parts are unchanged.
                                                        if (m_BottomCompensationMeshOfBothTeeth is null)
                                                        {
                                                            /* No compensation mesh, keep this information */
                                                            this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = new PrecalculatedCacheForCurrentPartsBottomMillingCompensation(this.m_part1, this.m_part2);
                                                            this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = true;
                                                            m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                                            return m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                                        }
                                                        else
                                                        {
                                                            /* Calculation successful, keep this information */
                                                            this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = new PrecalculatedCacheForCurrentPartsBottomMillingCompensation(this.m_part1, this.m_part2);
                                                            this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.m_BottomCompensationMeshOfBothTeeth = m_BottomCompensationMeshOfBothTeeth;
                                                            this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.m_BottomCompensationMeshOfBothTeethLastUpdateOrTestSuccess = true;
                                                            m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                                        }
                                                        return m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                                                    }
                                                    else
                                                    {
                                                        /* Calculation failed, tool parameters are missing */
                                                        return null;
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    // Failures are only logged; the caller gets null and
                                                    // the old cache is already gone.
                                                    ErrorReporting.AddSessionEvent("UpdatePrecalculatedCacheForCurrentPartsBottomMillingCompensation failed for " + this.Name + " exc=" + exc);
                                                    return null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /* Forget information */
            {
                // Checks the field once without the lock and again inside it, so the lock is only
                // taken when there is a cache to drop.
                PrecalculatedCacheForCurrentPartsBottomMillingCompensation m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation is not null)
                {
                    using (MultiThreadModificationLock lock1 = new MultiThreadModificationLock(this, 30000, false))
                    {
                        m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
                        if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation is not null)
                        {
                            m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.Dispose();
                        }
                        this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the mode of each tooth, skipping null teeth. Default turns into ForceHard for a
        /// prosthetic tooth when the matching setting is on. ForceHard or
        /// ForceBehindContactPointsIfNeeded on any tooth enables the mode, but Disable on any tooth
        /// forces false and stops the loop. For example, t1 ForceHard and t2 Disable gives false,
        /// and t1 Default on a prosthetic tooth with t2 Default gives true when that setting is on.
        /// </summary>
        public static bool ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(Tooth t1, Tooth t2)
        {
            if (!Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomSupported)
            {
                return false;
            }

            ConnectorShapeMillingCompensationOnBottomMode m;
            bool enabledOnSome = false;
            bool disabledOnSome = false;
            for (int i = 0; i <= 1; ++i)
            {
                Tooth t = (i == 0) ? t1 : t2;
                if (t is not null)
                {
                    m = t.GetConstructionParamAsEnum<ConnectorShapeMillingCompensationOnBottomMode>(ConstructionParam.BridgeConnectorShapeMillingCompensationOnBottomMode, ConnectorShapeMillingCompensationOnBottomMode.Default);
                    if (m == ConnectorShapeMillingCompensationOnBottomMode.Default)
                    {
                        if (Config.ApplicationSettings.BridgeConnectorShapeMillingCompensationOnBottomDefaultForProstheticTooth && t.ReconstructionType == ReconstructionType.ProstheticTooth)
                        {
                            m = ConnectorShapeMillingCompensationOnBottomMode.ForceHard;
                        }
                    }
                    if (m == ConnectorShapeMillingCompensationOnBottomMode.ForceHard || m == ConnectorShapeMillingCompensationOnBottomMode.ForceBehindContactPointsIfNeeded)
                    {
                        enabledOnSome = true;
                    }
                    if (m == ConnectorShapeMillingCompensationOnBottomMode.Disable)
                    {
                        disabledOnSome = true;
                        enabledOnSome = false;
                        break;
                    }
                }
            }
            return enabledOnSome;
        }

        public bool ConnectorShapeMillingCompensationOnBottomModeShallBeUsed()
        {
            // Instance shortcut for the two connected teeth.
            return ConnectorPart.ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(this.m_tooth1, this.m_tooth2);
        }

        /// <summary>
        /// False by default.
        /// </summary>
        public static bool ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally(Tooth t1, Tooth t2)
        {
            // Disable on any tooth gives false. Otherwise the result is true when ShallBeUsed is
            // true, or when any tooth is ForceHard, ForceBehindContactPointsIfNeeded or Optional.
            // The prosthetic-tooth upgrade of Default only comes in through ShallBeUsed.
            bool enabledOnSome = ConnectorPart.ConnectorShapeMillingCompensationOnBottomModeShallBeUsed(t1, t2);
            bool optionalOnSome = false;
            for (int i = 0; i <= 1; ++i)
            {
                Tooth t = (i == 0) ? t1 : t2;
                if (t is not null)
                {
                    ConnectorShapeMillingCompensationOnBottomMode m = t.GetConstructionParamAsEnum<ConnectorShapeMillingCompensationOnBottomMode>(ConstructionParam.BridgeConnectorShapeMillingCompensationOnBottomMode, ConnectorShapeMillingCompensationOnBottomMode.Default);
                    if (m == ConnectorShapeMillingCompensationOnBottomMode.Disable)
                    {
                        return false;
                    }
                    else
                    {
                        if (m == ConnectorShapeMillingCompensationOnBottomMode.ForceHard || m == ConnectorShapeMillingCompensationOnBottomMode.ForceBehindContactPointsIfNeeded)
                        {
                            enabledOnSome = true;
                        }
                        if (m == ConnectorShapeMillingCompensationOnBottomMode.Optional)
                        {
                            optionalOnSome = true;
                        }
                    }
                }
            }
            if (!enabledOnSome && !optionalOnSome)
            {
                return false;
            }
            return true;
        }

        public bool ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally()
        {
            // Instance shortcut for the two connected teeth.
            return ConnectorPart.ConnectorShapeMillingCompensationOnBottomModeCouldBeUsedOptionally(this.m_tooth1, this.m_tooth2);
        }

        /// <summary>
        /// True for a null tooth, for a provisional tooth whose stump is missing or empty, and for
        /// any tooth that has neither a situation nor a stump part.
        /// </summary>
        public static bool IsMinimumDistanceToScanDataOnBottomNotPossibleAtAll(Tooth t)
        {
            if (t is null)
            {
                return true;
            }
            if (ReconstructionTypeCollection.Provisionals.Contains(t.ReconstructionType))
            {
                if (t[ToothPartType.Stump] is null || t[ToothPartType.Stump].TriangleCount == 0)
                {
                    return true;
                }
            }
            if (t[ToothPartType.Situation] is null && t[ToothPartType.Stump] is null)
            {
                return true;
            }
            return false;
        }

        #region  User constraints

        /// <summary>
        /// Default is false.
        /// </summary>
        public bool ConnectorMarkedForDelete
        {
            // A missing key reads as not marked; only values above 0 count as marked.
            get
            {
                int? markedForDelete = this.GetMeshData_Int("ConnectorPart_MarkedForDelete");
                return (markedForDelete.GetValueOrDefault(0) > 0);
            }

            set
            {
                // Marking removes the connector from the viewer, excludes it from serialization
                // and clears the bad flag, so a hidden connector is not shown as bad. The helper
                // field keeps the mark for later restores.
                if (value)
                {
                    this.SetMeshData_Int("ConnectorPart_MarkedForDelete", 1);
                    this.SerializationDisabled = true;
                    this.IsAddedToViewer = false;
                    this._ConnectorMarkedForDeleteLastStateForRefreshPurposes = true; // For update/restore scenario after state change.
                    this.IsBadConnector = false;
                }
                else
                {
                    int? markedForDelete = this.GetMeshData_Int("ConnectorPart_MarkedForDelete");
                    // Unmarking only acts when a mark exists in metadata or in the helper field,
                    // so setting false on an unmarked connector changes nothing. A re-added
                    // connector with no vertices is flagged bad.
                    if (markedForDelete.GetValueOrDefault(0) > 0 || this._ConnectorMarkedForDeleteLastStateForRefreshPurposes.GetValueOrDefault(false))
                    {
                        this.SetMeshData_Int("ConnectorPart_MarkedForDelete", 0);
                        this.SerializationDisabled = false;
                        this.IsAddedToViewer = true;
                        this._ConnectorMarkedForDeleteLastStateForRefreshPurposes = false;
                        if (this.VertexCount == 0)
                        {
                            this.IsBadConnector = true;
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Static helper whose signature matches OnConnectorPartUpdateEvent. From a non-UI thread
        /// it posts itself through Viewer.BeginInvoke with the same arguments and returns at once;
        /// on the UI thread it raises the event on the part.
        /// </summary>
        private static void _____RaiseOnConnectorPartUpdateEvent(ConnectorPart part, bool before_otherwise_after)
        {
            if (part != null)
            {
                if (part.Viewer.InvokeRequired)
                {
                    OnConnectorPartUpdateEvent del = _____RaiseOnConnectorPartUpdateEvent; part.Viewer.BeginInvoke(del, new object[] { part, before_otherwise_after });
                }
                else
                {
                    part.RaiseOnConnectorPartUpdateEvent(before_otherwise_after);
                }
            }
        }

        /// <summary>
        /// "InvokeRequired" is honored.
        /// </summary>
        public void RaiseOnConnectorPartUpdateEvent(bool before_otherwise_after)
        {
            // Disposed connectors raise nothing. Calls from another thread are posted to the
            // viewer thread and run later, while calls on the viewer thread invoke the handlers
            // synchronously before this method returns.
            if (!this.IsDisposedViewerObject)
            {
                if (this.Viewer.InvokeRequired)
                {
                    _____RaiseOnConnectorPartUpdateEvent(this, before_otherwise_after);
                }
                else
                {
                    this.raise_OnConnectorPartUpdate(this, before_otherwise_after);
                }
            }
        }

        /// <summary>
        /// Writes version 1 first; RestoreConnectorBackupFromMeshMetaData treats a missing or
        /// non-positive version as no backup. The wanted sizes are read from the construction
        /// parameters of tooth 1, so tooth 1 must be set.
        /// </summary>
        public void StoreConnectorBackupToMeshMetaData()
        {
            const int version = 1;
            this.SetMeshData_Int("ConnectorPart_BackupVersion", version);

            // ToothPart _Properties
            this.SetMeshData_Point("ConnectorPart_Center1", m_Center1, true);
            this.SetMeshData_Point("ConnectorPart_Center2", m_Center2, true);
            this.SetMeshData_Point("ConnectorPart_BeltCenterOffset", m_BeltCenterOffset, true);

            // ToothPart Calculation dependent
            if (this._EnableToothToToothUserConstraints.HasValue)
            {
                // A null choice is stored by removing the key, so a restore turns it back into
                // null instead of false.
                this.SetMeshData_Int("ConnectorPart_EnableToothToToothUserConstraints", (this._EnableToothToToothUserConstraints.Value) ? 1 : 0);
            }
            else
            {
                this.ClearMeshData("ConnectorPart_EnableToothToToothUserConstraints");
            }
            this.SetMeshData_Int("ConnectorPart_IsToothToTooth", (this.isToothToTooth) ? 1 : 0);
            this.SetMeshData_Int("ConnectorPart_SizeConstraintViolated", (this._SizeConstraintViolated) ? 1 : 0);

            // ToothPart Preview dependent, backup all to be safe for the next release.
            this.SetMeshData_Double("ConnectorPart_CircularProfileCurve_Ellipticity", this.m_ProfileCurve.Ellipticity);
            this.SetMeshData_Double("ConnectorPart_CircularProfileCurve_Circularity", this.m_ProfileCurve.Circularity);
            this.SetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricX", this.m_ProfileCurve.ExcentricX);
            this.SetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricY", this.m_ProfileCurve.ExcentricY);
            this.SetMeshData_Double("ConnectorPart_ConnectorAreaWanted", this.ConnectorArea);
            this.SetMeshData_Double("ConnectorPart_ConnectorWidthWanted", this.ConnectorWidth);
            this.SetMeshData_Double("ConnectorPart_ConnectorHeightWanted", this.ConnectorHeight);
            this.SetMeshData_Int("ConnectorPart_ConnectorSizeTypeWanted", ((int)this.ConnectorSizeType));
        }

        /// <summary>
        /// Returns false when no backup is stored.
        /// </summary>
        public bool RestoreConnectorBackupFromMeshMetaData()
        {
            // First reconciles the delete mark, even when no backup exists: with triangles the
            // mark is lifted, and with no vertices the mark is set again to reapply its effects.
            // Then, when a backup exists, centers and belt offset become NaN for missing keys, and
            // the profile curve is replaced only when all four of its values are present.
            if (!this.IsDisposedViewerObject)
            {
                if (this.ConnectorMarkedForDelete || (this._ConnectorMarkedForDeleteLastStateForRefreshPurposes ?? false))
                {
                    if (this.TriangleCount > 0)
                    {
                        this.ConnectorMarkedForDelete = false; // Try to revert.
                    }
                    else
                    {
                        if (this.VertexCount == 0 && ((this._ConnectorMarkedForDeleteLastStateForRefreshPurposes ?? false) || this.ConnectorMarkedForDelete))
                        {
                            this.ConnectorMarkedForDelete = true; // Update state
                        }
                    }
                }
            }

            int? version = this.GetMeshData_Int("ConnectorPart_BackupVersion");
            // Missing or non-positive version means nothing was stored, so the fields keep their
            // current values.
            if (version.GetValueOrDefault(0) <= 0)
            {
                return false;
            }

            {
                // ToothPart _Properties
                m_Center1 = this.GetMeshData_Point("ConnectorPart_Center1", true) ?? Vec3.NaN;
                m_Center2 = this.GetMeshData_Point("ConnectorPart_Center2", true) ?? Vec3.NaN;
                m_BeltCenterOffset = this.GetMeshData_Point("ConnectorPart_BeltCenterOffset", true) ?? Vec3.NaN;

                // ToothPart Calculated dependent
                double ellipticity = this.GetMeshData_Double("ConnectorPart_CircularProfileCurve_Ellipticity") ?? double.NaN;
                double circularity = this.GetMeshData_Double("ConnectorPart_CircularProfileCurve_Circularity") ?? double.NaN;
                double excentricX = this.GetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricX") ?? double.NaN;
                double excentricY = this.GetMeshData_Double("ConnectorPart_CircularProfileCurve_ExcentricY") ?? double.NaN;
                if (!double.IsNaN(ellipticity) && !double.IsNaN(circularity) && !double.IsNaN(excentricX) && !double.IsNaN(excentricY))
                {
                    this.m_ProfileCurve = new CircularProfileCurve { Ellipticity = ellipticity, Circularity = circularity, ExcentricX = excentricX, ExcentricY = excentricY };
                }

                // A missing key restores the null choice that StoreConnectorBackupToMeshMetaData
                // encodes by removing it.
                int? enableToothToToothUserConstraints = this.GetMeshData_Int("ConnectorPart_EnableToothToToothUserConstraints");
                if (enableToothToToothUserConstraints is not null)
                {
                    this._EnableToothToToothUserConstraints = (enableToothToToothUserConstraints.Value > 0);
                }
                else
                {
                    this._EnableToothToToothUserConstraints = null;
                }
                int? IsToothToTooth = this.GetMeshData_Int("ConnectorPart_IsToothToTooth");
                this.isToothToTooth = IsToothToTooth.GetValueOrDefault(0) > 0;
                int? _SizeConstraintViolated = this.GetMeshData_Int("ConnectorPart_SizeConstraintViolated");
                this._SizeConstraintViolated = (_SizeConstraintViolated.GetValueOrDefault(0) > 0);


                // ToothPart Preview dependent, restore them conditionally since someone else may already have updated "ConnectorSizeType" at the same time prior to the UI call.
                double connectorAreaWanted = this.GetMeshData_Double("ConnectorPart_ConnectorAreaWanted") ?? double.NaN;
                if (!double.IsNaN(connectorAreaWanted))
                {
                    // A size is written only when it differs from the current value by more than
                    // 2.220446049250313E-16. For example, a stored 12.0 against a current 12.0
                    // leaves the construction parameter alone, while against 10.0 it sets
                    // ConnectorArea, which writes the parameter of tooth 1.
                    if (!(Math.Abs(ConnectorArea - connectorAreaWanted) <= 2.220446049250313E-16))
                    {
                        ConnectorArea = connectorAreaWanted;
                    }
                }
                double connectorWidthWanted = this.GetMeshData_Double("ConnectorPart_ConnectorWidthWanted") ?? double.NaN;
                if (!double.IsNaN(connectorWidthWanted))
                {
                    if (!(Math.Abs(ConnectorWidth - connectorWidthWanted) <= 2.220446049250313E-16))
                    {
                        ConnectorWidth = connectorWidthWanted;
                    }
                }
                double connectorHeightWanted = this.GetMeshData_Double("ConnectorPart_ConnectorHeightWanted") ?? double.NaN;
                if (!double.IsNaN(connectorHeightWanted))
                {
                    if (!(Math.Abs(ConnectorHeight - connectorHeightWanted) <= 2.220446049250313E-16))
                    {
                        ConnectorHeight = connectorHeightWanted;
                    }
                }
                int? connectorSizeTypeWanted = this.GetMeshData_Int("ConnectorPart_ConnectorSizeTypeWanted");
                if (connectorSizeTypeWanted is not null)
                {
                    int sizeTypeWanted = connectorSizeTypeWanted.Value;
                    // Only defined enum values that differ from the current one are applied. For
                    // example, a stored 5 is ignored because ConnectorSizeType has only 0, 1 and
                    // 2.
                    if (System.Enum.IsDefined(typeof(ConnectorSizeType), sizeTypeWanted) && ((int)this.ConnectorSizeType) != sizeTypeWanted)
                    {
                        this.ConnectorSizeType = (ConnectorSizeType)sizeTypeWanted;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps the stored points in step with the mesh. Centers go through the full matrix, while
        /// the belt offset is a direction and goes through MultDirMatrix, which leaves out
        /// translation. NaN or infinite values are skipped, so unknown points stay unknown.
        /// </summary>
        private void con_OnApplyTransformationToMesh(ViewerObject objThatChanged, Matrix4 transformationMatrixThatIsAppliedToMesh)
        {
            if (!this.m_Center1.isNaN_Or_Infinity)
            {
                m_Center1 = transformationMatrixThatIsAppliedToMesh * m_Center1;
            }
            if (!this.m_Center2.isNaN_Or_Infinity)
            {
                m_Center2 = transformationMatrixThatIsAppliedToMesh * m_Center2;
            }
            if (!this.m_BeltCenterOffset.isNaN_Or_Infinity)
            {
                m_BeltCenterOffset = transformationMatrixThatIsAppliedToMesh.MultDirMatrix(m_BeltCenterOffset);
            }
        }

        /// <summary>
        /// The mode comes from tooth 1 only, and both teeth must have a connectable part. If
        /// neither part is a pontic, or the full-denture preference does not apply, a preferred
        /// mode is required. So without a preferred mode, true comes back only when a pontic part
        /// is involved and the full-denture preference holds.
        /// </summary>
        public static bool IsToothToToothOn(Tooth t1, Tooth t2)
        {
            if (t1 is not null && t2 is not null)
            {
                ConnectToothToToothDirectlyMode cpm = ConnectorPart.ConnectToothToToothDirectlyFromConstructionParametersForTooth(t1);
                ToothPart part1PartToBeConnected = ConnectorPart.GetToothPartToBeConnected(t1);
                ToothPart part2PartToBeConnected = ConnectorPart.GetToothPartToBeConnected(t2);
                if (part1PartToBeConnected is not null && part2PartToBeConnected is not null)
                {
                    if ((part1PartToBeConnected.PartType != ToothPartType.PositionZAndPontic && part2PartToBeConnected.PartType != ToothPartType.PositionZAndPontic) || !IsToothToToothPreferredWhileModeIsDefaultAndCaseIsFullDenture(cpm, t1))
                    {
                        if (!IsConnectToothToToothDirectlyPreferred(cpm))
                        {
                            return false;
                        }
                    }

                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns Unknown for a null tooth or when tooth-to-tooth is switched off. The parameter
        /// is rounded with Math.Round, so 1.6 becomes 2 and 2.5 becomes 2. A defined non-zero value
        /// is returned as the mode, an undefined value throws ArgumentException, and NaN or 0 falls
        /// through to the default chosen by the obey-user-constraints setting.
        /// </summary>
        static public ConnectToothToToothDirectlyMode ConnectToothToToothDirectlyFromConstructionParametersForTooth(Tooth tooth1)
        {
            if (tooth1 is not null && Config.ApplicationSettings.BridgeConnectorAllowToothToTooth)
            {
                double paramValue = tooth1.GetConstructionParam(ConstructionParam.ConnectToothToToothDirectlyMode, false);
                if (!double.IsNaN(paramValue))
                {
                    int roundedValue = (int)Math.Round(paramValue);
                    if (System.Enum.IsDefined(typeof(ConnectToothToToothDirectlyMode), roundedValue))
                    {
                        if (roundedValue != 0)
                        {
                            return (ConnectToothToToothDirectlyMode)roundedValue;
                        }
                    }
                    else
                    {
                        throw new System.ArgumentException("ConnectToothToToothDirectlyMode=" + paramValue);
                    }
                }

                // Feature deactivated?
                if (!Config.ApplicationSettings.BridgeConnectorAllowToothToTooth)
                {
                    return ConnectToothToToothDirectlyMode.Unknown;
                }
                ConnectToothToToothDirectlyMode _ConnectToothToToothDirectlyModeAddValue;
                if (!Config.ApplicationSettings.BridgeConnectorToothToToothObeyUserConstraintsDefault)
                {
                    _ConnectToothToToothDirectlyModeAddValue = ConnectToothToToothDirectlyMode.ToothToToothPossibleWithUserConstraintsDeactivated;
                }
                else
                {
                    _ConnectToothToToothDirectlyModeAddValue = ConnectToothToToothDirectlyMode.ToothToToothPossibleWithUserConstraintsActive;
                }
                return _ConnectToothToToothDirectlyModeAddValue;
            }
            return ConnectToothToToothDirectlyMode.Unknown;
        }

        /// <summary>
        /// Tests also IsToothToTooth;
        /// </summary>
        public bool IsToothToToothPossible
        {
            // Off when the feature setting is off. A connector already built tooth-to-tooth counts
            // as possible; otherwise any mode other than Unknown from the tooth 1 parameters does.
            get
            {
                if (!Config.ApplicationSettings.BridgeConnectorAllowToothToTooth)
                {
                    return false;
                }

                if (this.IsToothToTooth)
                {
                    return true;
                }
                else
                {
                    return !(this.ConnectToothToToothDirectlyModeFromConstructionParams == ConnectToothToToothDirectlyMode.Unknown);
                }
            }
        }

        /// <summary>
        /// Returns 'Unknown' when not possible / not activated.
        /// </summary>
        public ConnectToothToToothDirectlyMode ConnectToothToToothDirectlyModeFromConstructionParams
        {
            get
            {
                // Uses tooth 1 only; tooth 2's parameters are not read.
                return ConnectorPart.ConnectToothToToothDirectlyFromConstructionParametersForTooth(this.m_tooth1);
            }
        }

        public bool EnableToothToToothUserConstraintsCannotBeDisabled
        {
            get
            {
                // Unknown also counts as cannot-be-disabled, so a connector without a usable mode
                // always reports user constraints as enabled.
                switch (ConnectToothToToothDirectlyModeFromConstructionParams)
                {
                    case ConnectToothToToothDirectlyMode.Unknown:
                    case ConnectToothToToothDirectlyMode.ToothToToothPossibleWithUserConstraintsForced:
                    case ConnectToothToToothDirectlyMode.ToothToToothForceOnAndEnableToothToToothConnectorThroughThickness:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// The getter ignores the stored choice when constraints cannot be disabled and returns
        /// true. Otherwise it returns the stored choice, or the application default when that is
        /// null. The setter stores the raw value, which the getter may then override.
        /// </summary>
        public bool? EnableToothToToothUserConstraints
        {
            get
            {
                if (this.EnableToothToToothUserConstraintsCannotBeDisabled)
                {
                    return true;
                }
                else
                {
                    if (this._EnableToothToToothUserConstraints is null)
                    {
                        return Config.ApplicationSettings.BridgeConnectorToothToToothObeyUserConstraintsDefault;
                    }
                    else
                    {
                        return this._EnableToothToToothUserConstraints;
                    }
                }
            }
            set
            {
                this._EnableToothToToothUserConstraints = value;
            }
        }

        public void ResetControlPoints()
        {
            unsafe
            {
                // Hands the raw native mesh pointer from GetMesh to Module1; the mesh must stay
                // alive during the call.
                IMesh* mesh = (IMesh*)this.GetMesh();
                Module1.ResetControlPoints(mesh);
            }
        }

        private void OnBackup_OnUndoRedoEvent(ViewerObject obj)
        {
            // Only non-empty, live connectors that are in the viewer react. Turning the thickness
            // display off and on rebuilds the texture for the mesh restored by undo or redo;
            // otherwise only the colors are refreshed.
            if (this.TriangleCount != 0 && !this.IsDisposedViewerObject && this.IsAddedToViewer)
            {
                if (this.VisualizeConnectorThickness)
                {
                    this.VisualizeConnectorThickness = false;
                    this.VisualizeConnectorThickness = true;
                }
                else
                {
                    this.UpdateBadConnectorVisualization();
                }
                this.RaiseOnConnectorPartUpdateEvent(false);
            }
        }

        public void RegisterMeshModifiedEvents()
        {
            // Unregisters first, so repeated calls from deserialization or tooth changes never
            // leave duplicate handlers. Removing a new delegate instance works because delegates
            // are equal when target and method match.
            this.UnregisterMeshModifiedEvents();

            Tooth m_tooth1 = this.m_tooth1;
            if (m_tooth1 is not null)
            {
                m_tooth1.OnChanged += new ToothPartChangedEventHandler(this.tooth_Changed);
            }
            Tooth m_tooth2 = this.m_tooth2;
            if (m_tooth2 is not null)
            {
                m_tooth2.OnChanged += new ToothPartChangedEventHandler(this.tooth_Changed);
            }

            ToothPart m_part1 = this.m_part1;
            if (m_part1 is not null)
            {
                m_part1.OnToothPartMeshModified += this.part_MeshModified;
            }
            ToothPart m_part2 = this.m_part2;
            if (m_part2 is not null)
            {
                m_part2.OnToothPartMeshModified += this.part_MeshModified;
            }

            // The undo handler is removed before it is added, for the same reason of avoiding a
            // double subscription.
            this.Backup_BindUndoRedoEventHandlersToNativeObject3D(true);
            this.Backup_OnUndoRedoEvent -= OnBackup_OnUndoRedoEvent;
            this.Backup_OnUndoRedoEvent += OnBackup_OnUndoRedoEvent;
        }

        public void UnregisterMeshModifiedEvents()
        {
            // Any exception during unsubscription is swallowed, so the dispose and tooth-change
            // paths that call this keep running.
            try
            {
                Tooth m_tooth1 = this.m_tooth1;
                if (m_tooth1 is not null)
                {
                    m_tooth1.OnChanged -= new ToothPartChangedEventHandler(this.tooth_Changed);
                }
                Tooth m_tooth2 = this.m_tooth2;
                if (m_tooth2 is not null)
                {
                    m_tooth2.OnChanged -= new ToothPartChangedEventHandler(this.tooth_Changed);
                }

                ToothPart m_part1 = this.m_part1;
                if (m_part1 is not null)
                {
                    m_part1.OnToothPartMeshModified -= this.part_MeshModified;
                }
                ToothPart m_part2 = this.m_part2;
                if (m_part2 is not null)
                {
                    m_part2.OnToothPartMeshModified -= this.part_MeshModified;
                }
                this.Backup_BindUndoRedoEventHandlersToNativeObject3D(false);
                this.Backup_OnUndoRedoEvent -= OnBackup_OnUndoRedoEvent;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Scans the connector parts of t1 and returns the first one that t2 also owns; null when
        /// either tooth is null or no shared connector exists.
        /// </summary>
        public static ConnectorPart GetConnector(Tooth t1, Tooth t2)
        {
            if (t1 is not null && t2 is not null)
            {
                foreach (ToothPart part in t1.GetAllPartsByType(ToothPartType.Connector))
                {
                    ConnectorPart connectorPart = part as ConnectorPart;
                    if (connectorPart is not null)
                    {
                        if (connectorPart is not null && t2.IsPart(connectorPart))
                        {
                            return connectorPart;
                        }
                    }
                }
            }
            return null;
        }

        public void DeletePrecalculatedCaches()
        {
            // Disposes and drops the compensation cache, if any; the next update call then
            // rebuilds it.
            PrecalculatedCacheForCurrentPartsBottomMillingCompensation m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation;
            if (m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation is not null)
            {
                m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation.Dispose();
                this.m_PrecalculatedCacheForCurrentPartsBottomMillingCompensation = null;
            }
        }

        public bool DetermineIfConnectorNeedsBlockOut()
        {
            // Block-out is needed when either tooth needs it.
            return (this.DetermineIfConnectorNeedsBlockOut(this.m_tooth1) || this.DetermineIfConnectorNeedsBlockOut(this.m_tooth2));
        }

        /// <summary>
        /// Block-out applies when the connected part is a jaw part, or a Transformed part on a
        /// tooth whose reconstruction type is a telescope or hybrid. A tooth without a connectable
        /// part never needs it.
        /// </summary>
        public bool DetermineIfConnectorNeedsBlockOut(Tooth t)
        {
            ToothPart toothPart = GetToothPartToBeConnected(t);
            if (toothPart is null)
            {
                return false;
            }
            if (toothPart.PartType != ToothPartType.LowerJaw && toothPart.PartType != ToothPartType.UpperJaw && (toothPart.PartType != ToothPartType.Transformed || !ReconstructionTypeCollection.TelescopesOrHybrid.Contains(t.ReconstructionType)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For a tooth that needs block-out, the occlusal axis of the connected part is used when
        /// it is finite and non-zero, then the insertion axis of the tooth. Every other case falls
        /// back to the tooth's occlusal axis.
        /// </summary>
        public Vec3 DetermineAxisTopForTooth(Tooth t)
        {
            ToothPart toothPart = GetToothPartToBeConnected(t);
            if (toothPart is null)
            {
                return t.AxisOcclusal;
            }

            if (this.DetermineIfConnectorNeedsBlockOut(t))
            {
                if (!toothPart.AxisOcclusal.isNaN_Or_Infinity && !toothPart.AxisOcclusal.isZeroVector)
                {
                    return toothPart.AxisOcclusal;
                }
                else
                {
                    if (!t.AxisInsertion.isNaN_Or_Infinity)
                    {
                        if (!t.AxisInsertion.isZeroVector)
                        {
                            return t.AxisInsertion;
                        }
                    }
                }
            }
            return t.AxisOcclusal;
        }

        /// <summary>
        /// Lower-jaw parts get 0. Any other part, or none, gets the configured tangential fitting,
        /// which is read through a float cast.
        /// </summary>
        public double DetermineTangentialFactorForTooth(Tooth t)
        {
            double result = (float)Config.ApplicationSettings.BridgeConnectorTangentialFitting;

            ToothPart toothPart = GetToothPartToBeConnected(t);
            if (toothPart is null)
            {
                return result;
            }

            if (toothPart.PartType == ToothPartType.LowerJaw)
            {
                return 0.0;
            }
            return result;
        }

        /// <summary>
        /// Same rule as the tangential factor: 0 for a lower-jaw part, otherwise the configured
        /// radius read through a float cast.
        /// </summary>
        public double DetermineTangentialRadiusForTooth(Tooth t)
        {
            double result = (float)Config.ApplicationSettings.BridgeConnectorTangentialRadius;

            ToothPart toothPart = GetToothPartToBeConnected(t);
            if (toothPart is null)
            {
                return result;
            }

            if (toothPart.PartType == ToothPartType.LowerJaw)
            {
                return 0.0;
            }
            return result;
        }

        /// <summary>
        /// Searches the listed part types in order and returns the first present part, so
        /// Transformed wins over TelescopeOuter, and so on. UpperJaw is only considered for
        /// occlusally screwed implant constructions.
        /// </summary>
        public static ToothPart GetToothPartToBeConnected(Tooth t)
        {
            ToothPartTypeCollection partTypes = new ToothPartTypeCollection(new ToothPartType[]{
                ToothPartType.Transformed,
                ToothPartType.TelescopeOuter,
                ToothPartType.LowerJaw,
                ToothPartType.UpperJaw,
                ToothPartType.PreReducedThimbleCrown,
                ToothPartType.PreReducedRetention,
                ToothPartType.TempCrownModel,
                ToothPartType.MillingHelper,
                ToothPartType.Original,
                ToothPartType.CopingBridge,
                ToothPartType.CopingBridgeArtificial,
                ToothPartType.VestibularWax,
                ToothPartType.LingualWax
            });
            if (!t.ImplantConstructionOcclusallyScrewed.GetValueOrDefault(false))
            {
                partTypes.Remove(ToothPartType.UpperJaw); // Implant construction: do not connect to occlusal side
            }
            foreach (ToothPartType tp in partTypes)
            {
                ToothPart m_part = t[tp];
                if (m_part is not null)
                {
                    // Transformed and PreReducedThimbleCrown parts are skipped, and the search
                    // goes on to the next type, when they are a pre-reduced thimble crown under
                    // the keep-on-anatomic-shape setting, or a pre-reduced retention under the
                    // matching retention setting.
                    if (!(m_part.PartType == ToothPartType.Transformed || m_part.PartType == ToothPartType.PreReducedThimbleCrown))
                    {
                        return m_part;
                    }
                    else
                    {
                        // Is this a Thimble (hybrid) crown:
                        if (Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrown && (LoadToothmodelProcessor.IsPrereducedThimbleCrown(m_part) ?? false)
                            && (!Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveThimbleCrownIfVirtualGingivaIsPresentOnly || t[ToothPartType.VirtualGingiva] is not null))
                        {
                            continue;
                        }
                        else
                        {
                            if (!(Config.ApplicationSettings.BridgeConnectorKeepOnAnatomicShapeAboveRetentionCrown && (LoadToothmodelProcessor.IsPrereducedRetention(m_part) ?? false)))
                            {
                                return m_part;
                            }
                        }
                    }
                }
            }

            // The pontic part is only a fallback, used when no listed type matched, total
            // prosthesis connectors are allowed and the prosthetic tooth set accepts that part.
            if (Config.ApplicationSettings.TotalProsthesisBridgeConnectorsAllowed)
            {
                ToothPart ponticPart = t[ToothPartType.PositionZAndPontic];
                if (ponticPart is not null)
                {
                    if (ProstheticToothSet.IsProstheticToothAllowedForBridgeConnectors(ponticPart))
                    {
                        return ponticPart;
                    }
                }
            }
            return null;
        }
    }
}
