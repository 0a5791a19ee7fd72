/*
 * Implements disposal, viewer event wiring and part lookups for an abutment edit interface that is
 * itself a ToothPart. Disposal and removal from a tooth both detach the viewer handlers through
 * RegisterGUIEvents; disposal also frees the temporary helper parts. The lookup methods read parts
 * from the owning Tooth in fixed fallback orders. GetScrewChannel and
 * GetPreparationOrMinThicknessPart first ask GetBottomPart whether the bottom is a preparation
 * margin, and GetBottomPart reads UseEmergenceEditInterface. After deserialization the handlers
 * are re-attached only when editing can actually happen.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalProcessors;

namespace DentalProcessors
{
    [Serializable]
    public partial class AbutmentEditInterfaceBase : ToothPart
    {
        public bool m_DontAskUserOnLevelChange = false;
        protected ToothPart m_MinThicknessTempObject = null;
        protected bool m_MaxAbutmentHeightIsUsed = false;
        protected ToothPart m_TemporaryMaxAbutmentShapePartForNonPremillCases = null;
        /// <summary>
        /// Not serialized, so it is null after deserialization;
        /// HasOrHadEmergenceProfileEditInterfaceOnLastReinitialization then depends only on
        /// UseEmergenceEditInterface.
        /// </summary>
        [NonSerialized] protected EmergenceProfileEditInterface m_CurrentEmergenceProfileEditInterfaceOnLastReinitialization;
        /// <summary>
        /// Null means undecided; GetBottomPart treats null like true, but
        /// HasOrHadEmergenceProfileEditInterfaceOnLastReinitialization treats it like false.
        /// </summary>
        protected bool? m_UseEmergenceEditInterface = null;
        protected ToothPart _VisualizeDistanceOnThisObject = null;
        protected bool m_IsInitializedWithMaxShapeCollider = false;

        /// <summary>
        /// Both branches release resources first and call base.Dispose in a finally block, so the
        /// base cleanup still runs if releasing throws.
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
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            ReleaseResources();
        }

        /// <summary>
        /// Each temporary part is disposed and its field set to null, so a second call does not
        /// dispose the same part again. The viewer handlers are then detached.
        /// </summary>
        private void ReleaseResources()
        {
            _VisualizeDistanceOnThisObject = null;
            ToothPart tooth;
            if ((tooth = m_TemporaryMaxAbutmentShapePartForNonPremillCases) != null)
            {
                tooth.Dispose();
                m_TemporaryMaxAbutmentShapePartForNonPremillCases = null;
            }
            tooth = m_MinThicknessTempObject;
            if (tooth != null)
            {
                tooth.Dispose();
                m_MinThicknessTempObject = null;
            }

            RegisterGUIEvents(false);
        }
        /// <summary>
        /// Every handler is removed before any is added, so calling this with true repeatedly never
        /// subscribes a handler twice; false only removes them. Nothing happens at all when there
        /// is no Viewer.
        /// </summary>
        public virtual void RegisterGUIEvents(bool onOff)
        {
            var viewer = Viewer;
            if (viewer != null)
            {
                ClearActiveControlPointID();

                viewer.OnMouseDownObject -= _mouseDownObjectEvent;
                viewer.OnMouseUpObject -= _mouseUpObjectEvent;
                viewer.OnMouseMoveOverObject -= _mouseMoveObjectEvent;
                viewer.OnFinishedFrame -= OnFinishedFrameEvent;
                this.OnMouseDownObject -= _mouseDownObjectEvent;
                this.OnMouseUpObject -= _mouseUpObjectEvent;
                this.OnMouseMoveOverObject -= _mouseMoveObjectEvent;
                viewer.OnViewerKeyDown -= this.OnViewerKeyDown;
                viewer.MouseMove -= OnViewerMouseMove;
                viewer.MouseDown -= OnViewerMouseDown;
                viewer.MouseUp -= OnViewerMouseUp;
                viewer.MouseDoubleClick -= OnViewerMouseDoubleClick;
                this.OnRenderEffectChanged -= OnRenderEffectChangedEvent;

                if (onOff)
                {
                    this.OnRenderEffectChanged += OnRenderEffectChangedEvent;
                    this.OnMouseDownObject += _mouseDownObjectEvent;
                    viewer.OnMouseDownObject += _mouseDownObjectEvent;
                    this.OnMouseUpObject += _mouseUpObjectEvent;
                    this.OnMouseMoveOverObject += _mouseMoveObjectEvent;
                    viewer.OnFinishedFrame += OnFinishedFrameEvent;
                    viewer.OnViewerKeyDown += this.OnViewerKeyDown;
                    viewer.MouseMove += OnViewerMouseMove;
                    viewer.MouseDown += OnViewerMouseDown;
                    viewer.MouseUp += OnViewerMouseUp;
                    viewer.MouseDoubleClick += OnViewerMouseDoubleClick;
                }
                // Keeps this object reachable until the event wiring above has finished.
                GC.KeepAlive(this);
            }
        }
        public virtual int GetInterfaceTypeFlagsOnConstruction()
        {
            return 0;
        }

        public void _mouseUpObjectEvent(ViewerMouseEventArgs argsMayBeNull)
        {
        }

        public void _mouseMoveObjectEvent(ViewerMouseEventArgs argsMayBeNull)
        {
        }

        public ToothPart VisualizeDistanceOnThisObject
        {
            get
            {
                return this._VisualizeDistanceOnThisObject;
            }
        }

        /// <summary>
        /// Returns null when there is no tooth or the bottom part is a preparation margin. When
        /// angled screw channels are allowed, the channel at the bottom of the implant is
        /// preferred; otherwise TPT_ScrewChannel comes first and the bottom channel is the
        /// fallback. Example: a tooth holding both kinds returns the bottom channel with the
        /// setting on and TPT_ScrewChannel with it off.
        /// </summary>
        public virtual ToothPart GetScrewChannel()
        {
            ToothPart screwChannel = null;
            var tooth = Tooth;
            if (tooth == null) { return screwChannel; }

            if (GetBottomPart()?.PartType == ToothPartType.TPT_PreparationMargin)
            {
                GC.KeepAlive(this);
                return null;
            }

            if (ApplicationSettings.ImplantLibraryAllowScrewChannelAngles)
            {
                if (screwChannel == null) { screwChannel = tooth[ToothPartType.TPT_ScrewChannelAtBottomOfImplant]; }
            }
            if (screwChannel == null)
            {
                screwChannel = tooth[ToothPartType.TPT_ScrewChannel];
                if (screwChannel == null) { screwChannel = tooth[ToothPartType.TPT_ScrewChannelAtBottomOfImplant]; }
            }
            GC.KeepAlive(this);
            return screwChannel;
        }

        /// <summary>
        /// Fallback order: emergence profile (skipped only when UseEmergenceEditInterface is
        /// false), emergence, screw channel, original tooth. Returns null when there is no tooth or
        /// none of these parts exists.
        /// </summary>
        public virtual ToothPart GetBottomPart()
        {
            ToothPart bottomPart = null;

            var tooth = Tooth;
            if (tooth == null) { return bottomPart; }

            if (bottomPart == null)
            {
                if (UseEmergenceEditInterface ?? true) { bottomPart = tooth[ToothPartType.TPT_EmergenceProfile]; }
                if (bottomPart == null)
                {
                    bottomPart = tooth[ToothPartType.TPT_Emergence];
                    if (bottomPart == null)
                    {
                        bottomPart = tooth[ToothPartType.TPT_ScrewChannel];
                        if (bottomPart == null) bottomPart = tooth[ToothPartType.TPT_OriginalTooth];
                    }
                }
            }
            GC.KeepAlive(this);
            return bottomPart;
        }

        /// <summary>
        /// For a preparation-margin bottom, a minimum-thickness marker is built, using the
        /// substructure variant first when a substructure mesh exists. If no marker results, or the
        /// bottom is not a preparation margin, the screw channel is used.
        /// </summary>
        public virtual ToothPart GetPreparationOrMinThicknessPart()
        {
            var tooth = Tooth;
            if (tooth == null) { return null; }

            ToothPart retval = null;

            var bottomPart = GetBottomPart();

            if (bottomPart?.PartType == ToothPartType.TPT_PreparationMargin)
            {
                if (tooth[ToothPartType.TPT_SubstructureMesh] != null)
                {
                    retval = MinThicknessMarkerMaker.GetMarkerForSubstructure(tooth, null, null);
                    if (retval == null) { retval = MinThicknessMarkerMaker.GetMarker(tooth, (ToothProcessorException)null); }
                }
                else
                {
                    retval = MinThicknessMarkerMaker.GetMarker(tooth, (ToothProcessorException)null);
                }
            }

            if (retval == null)
            {
                retval = tooth[ToothPartType.TPT_ScrewChannel];
                if (retval == null)
                {
                    // The preparation margin is a valid fallback only when there is no bottom part
                    // or the bottom is itself a preparation margin. Any other bottom part leaves
                    // the result null.
                    if (bottomPart == null || bottomPart.PartType == ToothPartType.TPT_PreparationMargin) { retval = tooth[ToothPartType.TPT_PreparationMargin]; }
                }
            }

            GC.KeepAlive(this);
            return retval;
        }

        /// <summary>
        /// Returns Vec3.NaN when there is no tooth. Otherwise it starts with the tooth's insertion
        /// axis.
        /// </summary>
        public virtual Vec3 GetAxisO()
        {
            var tooth = Tooth;
            if (tooth == null) { return Vec3.NaN; }

            var axisAsRetval = tooth.AxisInsertion;
            var tp = tooth[ToothPartType.TPT_PreparationMargin];
            if (tp == null)
            {
                axisAsRetval = tooth.AxisInsertion;
            }
            else
            {
                // Only teeth with a preparation margin look further. The occlusal axis of the
                // emergence part, or else of the screw channel, replaces the insertion axis only
                // when that axis is finite; the margin's own axis is never used.
                tp = tooth[ToothPartType.TPT_Emergence];
                if (tp == null)
                {
                    tp = tooth[ToothPartType.TPT_ScrewChannel];
                }

                if (tp != null)
                {
                    var axisO = tp.AxisOcclusal;
                    if (axisO.isNaN_Or_Infinity == false) axisAsRetval = tp.AxisOcclusal;
                }
            }

            GC.KeepAlive(this);
            return axisAsRetval;
        }

        public bool? UseEmergenceEditInterface
        {
            get
            {
                return this.m_UseEmergenceEditInterface;
            }
        }

        /// <summary>
        /// True once an emergence profile edit interface was recorded at the last reinitialization,
        /// or when the flag is explicitly true.
        /// </summary>
        public bool HasOrHadEmergenceProfileEditInterfaceOnLastReinitialization
        {
            get
            {
                var retval = (m_CurrentEmergenceProfileEditInterfaceOnLastReinitialization != null) || this.UseEmergenceEditInterface == true;
                GC.KeepAlive(this);
                return retval;
            }
        }
        
        /// <summary>
        /// Runs after the object graph is deserialized.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // Without an abutment edit object, only a session warning is recorded and no handlers
            // are attached.
            if (this.GetAbutmentEditObject() == null)
            {
                // PartType is cast through int to ToothPartType so the enum name, not a raw
                // number, appears in the message.
                DentalConfig.ErrorReporting.AddSessionEvent("WarningAbutmentEditInterfaceBaseDeserializedWithoutObject3D" + "(ToothNumber=" + this.ToothNumberString + ", PartType=" + ((ToothPartType)((int)(this.PartType))).ToString() + ")");
            }
            else
            {
                // Handlers are attached only when editing is enabled, at least one tooth exists
                // and the viewer object is not disposed. In every other case passing false leaves
                // them detached.
                RegisterGUIEvents(IsEditEnabled && Teeth.Count > 0 && IsDisposedViewerObject == false);
            }
        }

        public void UpdateVisuals()
        {
            // The parameterless form forwards to the overload with 0.
            UpdateVisuals(0);
        }

        public override RetVal Backup_StoreData(bool removeRedoStepsAfterCurrentBackupID)
        {
            // If currently we have backed up graphical edits, continue to do so.
            // We don't want mixing, since there is no undo info available
            // for what was stored before.
            if (CurrentMeshWasCreatedFastForInteractivity && this.Backup_FindBackupID() < 0)
                UpdateVisuals();

            return base.Backup_StoreData(removeRedoStepsAfterCurrentBackupID);
        }
        public override RetVal Backup_RestoreData(int backupID)
        {
            return base.Backup_RestoreData(backupID);
        }
        /// <summary>
        /// Editing is disabled and the handlers are detached before the base removal runs. This way
        /// no viewer input reaches a part that has left its tooth.
        /// </summary>
        protected override void OnRemovedFromTooth(Tooth tooth)
        {
            IsEditEnabled = false;
            RegisterGUIEvents(false);
            base.OnRemovedFromTooth(tooth);
        }
    }
}
